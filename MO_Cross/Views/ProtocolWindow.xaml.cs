/*
 * Shows protocol text in a window and saves it as a text file named from a file ID and the current
 * date and time in the configured protocols folder, then opens Explorer with that file selected.
 * The two-argument constructor fills the text box and stores the ID used for the name; the
 * parameterless one leaves the ID empty. Folder settings are updated and persisted through a
 * separate public method.
 */
using Avalonia.Controls;
using System.Diagnostics;
using System.IO;
using DateTime = System.DateTime;

namespace MO_Cross.Views;

public partial class ProtocolWindow : Window
{
    public ProtocolWindow()
    {
        InitializeComponent();
    }

    public ProtocolWindow(string protocol, string fileID)
    {
        InitializeComponent();
        tbProtocol.Text = protocol;
        FileId = fileID;
    }

    string stringToPrint;
    int counter;
    int curPage;
    private string FileId = "";

    private void ToPrint()
    {
        // Takes a snapshot of the text box contents as they are at call time.
        stringToPrint = tbProtocol.Text;
    }

    private void btnPrint_Click(object sender, System.EventArgs e)
    {
    }

    private void btnSave_Click(object sender, System.EventArgs e)
    {
        // Asterisks in the ID become underscores, and so do dots, dashes and slashes in the
        // culture-dependent short date; colons in the long time become dots, so the name stays
        // valid.
        string filePath = Properties.Settings.Default.ProtokolsFolder + $"{Path.DirectorySeparatorChar}" + $"{FileId.Replace("*", "_")}_{DateTime.Now.ToShortDateString().Replace(".", "_").Replace("-", "_").Replace("/", "_")}__{DateTime.Now.ToLongTimeString().Replace(".", "_").Replace("-", "_").Replace(":", ".")}.txt";
        // Creates the file if it is missing; a second save with the same name appends to it.
        System.IO.File.AppendAllText(filePath, tbProtocol.Text);
        // The "/select," argument makes Explorer open the folder with the new file highlighted.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select, " + filePath)
        {
            UseShellExecute = true
        });
    }

    private void toolStripSplitButton2_ButtonClick(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// A non-empty folder argument is created if missing and replaces its setting, while a null or
    /// empty one keeps the stored value; both settings are then saved together.
    /// </summary>
    public void ReportsFolderAndProtokolsFolderSettings(string folder, string folder2)
    {
        if (!string.IsNullOrEmpty(folder))
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        Properties.Settings.Default.ReportsFolder = !string.IsNullOrEmpty(folder) ? folder : Properties.Settings.Default.ReportsFolder;

        if (!string.IsNullOrEmpty(folder2))
        {
            if (!Directory.Exists(folder2))
            {
                Directory.CreateDirectory(folder2);
            }
        }
        Properties.Settings.Default.ProtokolsFolder = !string.IsNullOrEmpty(folder2) ? folder2 : Properties.Settings.Default.ProtokolsFolder;

        Properties.Settings.Default.Save();
    }

    private void toolStripSplitButton2_MouseHover(object sender, System.EventArgs e)
    {
    }

    private void toolStripSplitButton2_MouseLeave(object sender, System.EventArgs e)
    {
    }

    private void toolStripSeparator1_MouseHover(object sender, System.EventArgs e)
    {
    }

    private void btnPrint_MouseHover(object sender, System.EventArgs e)
    {
    }

    private void btnPrint_MouseLeave(object sender, System.EventArgs e)
    {
    }

    private void btnSave_MouseHover(object sender, System.EventArgs e)
    {
    }

    private void btnSave_MouseLeave(object sender, System.EventArgs e)
    {
    }
}
