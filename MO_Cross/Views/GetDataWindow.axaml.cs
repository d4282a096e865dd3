/*
 * Lets the user browse a folder and see its subfolders and any files ending in .txt, .xml, .xls,
 * .npe, .npl or .npg. It shows metadata for a picked file and parses the selected files on a
 * BackgroundWorker. currentFolderPath is set by DisplayFolderList and the folder-change button,
 * and navigation, file taps and the worker all join list names to it. Window_Loaded attaches the
 * worker handlers and builds the first listing. The worker sets parseError, which the completion
 * handler reads to pick its message. exportProtocol builds plain-text protocol files from table
 * rows and organization data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using MO_Cross.Properties;
using MO_Cross.Registration;
using MO_Cross.Services;
using MO_Cross.Workers;
using MsBox.Avalonia;
using Newtonsoft.Json;

namespace MO_Cross.Views;

public partial class GetDataWindow : Window
{
    /// <summary>
    /// Full path of the listed folder; names in both list boxes are relative to it, so Path.Combine
    /// with this field rebuilds full paths.
    /// </summary>
    private string currentFolderPath;
    /// <summary>
    /// Reset to false at the start of each load and set to true when any parser reports failure;
    /// the completion handler reads it after the worker ends.
    /// </summary>
    private bool parseError;
    /// <summary>
    /// A single worker per window; its handlers are attached in Window_Loaded, and IsBusy is
    /// checked before a new run is started.
    /// </summary>
    private BackgroundWorker backgroundWorker_FileLoader = new BackgroundWorker();

    public GetDataWindow()
    {
        InitializeComponent();
        // Binds to the view model exposed statically by MainView, so this window works on the same
        // data as the main view.
        DataContext = MainView.mvm;
    }

    /// <summary>
    /// Empties both lists and the detail boxes; DisplayFolderList calls it before refilling, so
    /// entries from the previous folder do not remain.
    /// </summary>
    protected void ClearAllFields()
    {
        listBoxFolders.Items.Clear();
        listBoxFiles.Items.Clear();
        txtBoxFileName.Text = "";
        txtBoxCreationTime.Text = "";
        txtBoxLastAccessTime.Text = "";
        txtBoxLastWriteTime.Text = "";
        txtBoxFileSize.Text = "";
    }

    /// <summary>
    /// Dates keep only the long date form, with no time, and the size is the raw byte count, e.g.
    /// 2048 becomes "2048 bytes". If the file has vanished, reading Length throws, and the caller's
    /// catch shows the error.
    /// </summary>
    protected void DisplayFileInfo(string fileFullName)
    {
        var fileInfo = new FileInfo(fileFullName);

        txtBoxFileName.Text = fileInfo.Name;
        txtBoxCreationTime.Text = fileInfo.CreationTime.ToLongDateString();
        txtBoxLastAccessTime.Text = fileInfo.LastAccessTime.ToLongDateString();
        txtBoxLastWriteTime.Text = fileInfo.LastWriteTime.ToLongDateString();
        txtBoxFileSize.Text = fileInfo.Length.ToString() + " bytes";
    }

    /// <summary>
    /// Throws before clearing anything when the folder is missing, so the old listing stays visible
    /// and currentFolderPath keeps its value.
    /// </summary>
    protected void DisplayFolderList(string folderFullName)
    {
        var directoryInfo = new DirectoryInfo(folderFullName);

        if (!directoryInfo.Exists)
            throw new DirectoryNotFoundException("Folder not found: " + folderFullName);

        ClearAllFields();
        // Stores the normalized full path, which the later Path.Combine calls and the Up button
        // depend on.
        currentFolderPath = directoryInfo.FullName;

        foreach (var subFolder in directoryInfo.GetDirectories())
            listBoxFolders.Items.Add(subFolder.Name);

        // Only the six extensions the loader can dispatch are listed; the name is lowercased
        // first, so REPORT.XML is accepted too. Other files are skipped without notice.
        foreach (var file in directoryInfo.GetFiles())
            if (file.Name.ToLower().EndsWith(".txt") || file.Name.ToLower().EndsWith(".xml") ||
                file.Name.ToLower().EndsWith(".xls") || file.Name.ToLower().EndsWith(".npe") ||
                file.Name.ToLower().EndsWith(".npl") || file.Name.ToLower().EndsWith(".npg"))
                listBoxFiles.Items.Add(file.Name);
    }

    private void listBoxFolders_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void listBoxFolders_DoubleTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // A double tap with no selection leaves SelectedItem null, so the handler returns
            // without navigating.
            if (string.IsNullOrEmpty(listBoxFolders.SelectedItem?.ToString()))
                return;

            string tmpFolderName = listBoxFolders.SelectedItem.ToString();
            // Subfolder names are relative, so they are joined to the current folder, e.g.
            // "C:\Data" and "In" give "C:\Data\In".
            string tmpNewFolderFullName = Path.Combine(currentFolderPath, tmpFolderName);
            DisplayFolderList(tmpNewFolderFullName);
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            // The message box is started without awaiting, so the handler returns while the box is
            // still open.
            MessageBoxManager.GetMessageBoxStandard("", ex.Message).ShowAsync();
        }
    }

    private void Window_Loaded(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Handlers are attached in this event, and the first Display call below runs only after
        // they are in place.
        backgroundWorker_FileLoader.DoWork += backgroundWorker_FileLoader_DoWork;
        backgroundWorker_FileLoader.RunWorkerCompleted += backgroundWorker_FileLoader_RunWorkerCompleted;

        // Starts from the last folder saved by the folder picker and falls back to the process
        // working directory when that folder no longer exists.
        if (Directory.Exists(Settings.Default.lastTAXPath))
            txtBoxInput.Text = Settings.Default.lastTAXPath;
        else
            txtBoxInput.Text = Environment.CurrentDirectory;

        Display();
    }

    /// <summary>
    /// Treats the text box as a folder, which is listed, or as a file, whose parent folder is
    /// listed with that file preselected. Anything else raises FileNotFoundException, which is
    /// logged and shown.
    /// </summary>
    private void Display()
    {
        try
        {
            string tmpPath = txtBoxInput.Text;
            var directoryInfo = new DirectoryInfo(tmpPath);
            if (directoryInfo.Exists)
            {
                DisplayFolderList(directoryInfo.FullName);
                return;
            }

            var fileInfo = new FileInfo(tmpPath);
            if (fileInfo.Exists)
            {
                DisplayFolderList(fileInfo.Directory.FullName);
                // IndexOf gives -1 when the file's extension is not one of the six listed, and a
                // SelectedIndex of -1 leaves no file selected.
                int tmpSelectedIndex = listBoxFiles.Items.IndexOf(fileInfo.Name);
                listBoxFiles.SelectedIndex = tmpSelectedIndex;
                return;
            }

            throw new FileNotFoundException("There is no file or folder with this name: " + txtBoxInput.Text);
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            MessageBoxManager.GetMessageBoxStandard("", ex.Message).ShowAsync();
        }
    }

    /// <summary>
    /// Only a non-empty result updates the text box, the listing and the saved lastTAXPath setting.
    /// </summary>
    private async void buttonChangeFolder_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        string tmpCurrentPath = txtBoxInput.Text;
        string tmpNewPath = await buttonChangeFolderOFD(tmpCurrentPath);

        if (!string.IsNullOrEmpty(tmpNewPath))
        {
            txtBoxInput.Text = tmpNewPath;
            // Set here directly; when the path is a folder, Display then lists it and stores the
            // normalized form again.
            currentFolderPath = tmpNewPath;
            Display();

            Settings.Default.lastTAXPath = tmpNewPath;
            Settings.Default.Save();
        }
    }

    /// <summary>
    /// Opens the platform folder picker through a fresh Window instance that is not shown.
    /// Cancelling gives an empty result list, and returning path then makes the caller redisplay
    /// and save the current folder.
    /// </summary>
    private async Task<string> buttonChangeFolderOFD(string path)
    {
        var dialog = new FolderPickerOpenOptions();
        var parent = new Window();
        // An empty path gives no suggested start; otherwise TryGetFolderFromPathAsync may still
        // return null for a path it cannot resolve.
        dialog.SuggestedStartLocation = path == "" ? null : await parent.StorageProvider.TryGetFolderFromPathAsync(path);

        var result = (await parent.StorageProvider.OpenFolderPickerAsync(dialog)).FirstOrDefault()?.Path.LocalPath;
        return result ?? path;
    }

    private void buttonUp_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // DirectoryName of the current folder is its parent, e.g. C:\Data\In gives C:\Data; at
            // a root it is null, DirectoryInfo then throws, and the catch shows the error.
            string tmpCurrentPath = new FileInfo(currentFolderPath).DirectoryName;
            DisplayFolderList(tmpCurrentPath);
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            MessageBoxManager.GetMessageBoxStandard("", ex.Message).ShowAsync();
        }
    }

    /// <summary>
    /// One selected file shows its metadata. Several show their names joined by ", " with the date
    /// and size boxes blanked. With none selected the boxes stay as they were.
    /// </summary>
    private void listBoxFiles_Tapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (listBoxFiles.SelectedItems.Count == 1)
            {
                if (string.IsNullOrEmpty(listBoxFiles.SelectedItem?.ToString()))
                    return;

                string tmpFileName = listBoxFiles.SelectedItem.ToString();
                string tmpNewFolderFullName = Path.Combine(currentFolderPath, tmpFileName);
                DisplayFileInfo(tmpNewFolderFullName);
            }
            else if (listBoxFiles.SelectedItems.Count > 1)
            {
                txtBoxFileName.Text = "";
                txtBoxCreationTime.Text = "";
                txtBoxLastAccessTime.Text = "";
                txtBoxLastWriteTime.Text = "";
                txtBoxFileSize.Text = "";

                foreach (string item in listBoxFiles.SelectedItems)
                    txtBoxFileName.Text += item.ToString() + ", ";

                // Drops the trailing ", " after the last name, e.g. "a.txt, b.xml, " becomes
                // "a.txt, b.xml".
                txtBoxFileName.Text = txtBoxFileName.Text.Substring(0, txtBoxFileName.Text.Length - 2);
            }
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            MessageBoxManager.GetMessageBoxStandard("", ex.Message).ShowAsync();
        }
    }

    private void buttonLoad_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A click during a run only hides the progress bar and restores the caption; the worker
        // keeps running and its completion handler still fires.
        if (backgroundWorker_FileLoader.IsBusy)
        {
            progressBar1.IsVisible = false;
            buttonLoad.Content = "Загрузить";
            return;
        }

        if (listBoxFiles.SelectedItems.Count == 0)
        {
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Выберите файлы для загрузки!").ShowAsync();
            return;
        }

        // Saves the text box contents as TAXPath before loading; this setting is separate from
        // lastTAXPath, which the folder picker maintains.
        Settings.Default.TAXPath = txtBoxInput.Text;
        Settings.Default.Save();

        progressBar1.Value = 0;
        progressBar1.IsVisible = true;
        buttonLoad.Content = "...ИДЁТ ЗАГРУЗКА...";
        // The button stays disabled until RunWorkerCompleted enables it again.
        buttonLoad.IsEnabled = false;

        backgroundWorker_FileLoader.RunWorkerAsync();
    }

    /// <summary>
    /// Runs off the UI thread. It copies the selected names, reads every file once to count lines
    /// for the progress maximum, then sends each file to a parser chosen by extension. Exceptions
    /// thrown here reach RunWorkerCompleted as e.Error.
    /// </summary>
    private void backgroundWorker_FileLoader_DoWork(object sender, DoWorkEventArgs e)
    {
        string path = "";
        List<string> pathList = new List<string>();
        path = currentFolderPath;

        // SelectedItems belongs to a UI control, so it is copied into pathList on the UI thread;
        // Invoke blocks until the copy is done.
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            foreach (string item in listBoxFiles.SelectedItems)
            {
                pathList.Add(item);
            }
        });

        int tmpLength = 0;

        // The maximum is the total line count of all selected files, e.g. files of 120 and 80
        // lines give 200. Only the .txt parser receives the progress bar, so only it can advance
        // it.
        foreach (string pathName in pathList)
        {
            string[] list = File.ReadAllLines(Path.Combine(path, pathName));
            tmpLength += list.Length;
        }

        SetProgressBarMaximum(progressBar1, tmpLength);
        // Reset before parsing so that a failure from an earlier run does not carry over.
        parseError = false;
        foreach (string pathName in pathList)
        {
            if (Path.Combine(path, pathName).ToLower().EndsWith(".txt"))
            {
                FileWorker.ParseBcKls(Path.Combine(path, pathName), progressBar1);
            }
            else if (Path.Combine(path, pathName).ToLower().EndsWith(".xml"))
            {
                if (!XmlFileWorker.ParseENP(Path.Combine(path, pathName)))
                    parseError = true;
            }
            else if (Path.Combine(path, pathName).ToLower().EndsWith(".xls"))
            {
                // .Result blocks the worker until the async parser finishes, so files are handled
                // one after another. A false result marks the run as failed, but the loop goes on
                // with the remaining files.
                if (!ExcelWorker.ParseENPAsync(Path.Combine(path, pathName)).Result)
                    parseError = true;
            }
            else if (Path.Combine(path, pathName).ToLower().EndsWith(".npe"))
            {
                if (!ExcelWorker.ParseNPE(Path.Combine(path, pathName)).Result)
                    parseError = true;
            }
            else if (Path.Combine(path, pathName).ToLower().EndsWith(".npl"))
            {
                if (!ExcelWorker.ParseNPL(Path.Combine(path, pathName)).Result)
                    parseError = true;
            }
            else if (Path.Combine(path, pathName).ToLower().EndsWith(".npg"))
            {
                if (!ExcelWorker.ParseNPG(Path.Combine(path, pathName)).Result)
                    parseError = true;
            }
        }
    }

    /// <summary>
    /// Runs after DoWork ends and re-enables the button. It then shows the exception text, a
    /// generic parse-error message when parseError is set, or a completion message.
    /// </summary>
    private void backgroundWorker_FileLoader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        buttonLoad.Content = "Загрузить";
        buttonLoad.IsEnabled = true;
        if (e.Error != null)
        {
            Services.Logger.Error(e.Error);
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", e.Error.Message).ShowAsync();
        }
        else if (parseError)
            MessageBoxManager.GetMessageBoxStandard("Ошибка!", "Ошибка при разборе файла(ов)!").ShowAsync();
        else
            MessageBoxManager.GetMessageBoxStandard("", "Загрузка файла(ов) завершена!").ShowAsync();
    }

    /// <summary>
    /// Progress bar properties must be set on the UI thread, so the worker routes this assignment
    /// through the dispatcher.
    /// </summary>
    private static void SetProgressBarMaximum(ProgressBar progressBar, int maximum)
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() => { progressBar.Maximum = maximum; });
    }

    /// <summary>
    /// Writes one text protocol per table row into Settings.ProtokolsFolder, or a relative
    /// Protocols folder when that setting is empty. A row is skipped when a file whose name
    /// contains the row's identifier already exists.
    /// </summary>
    private void exportProtocol()
    {
        string tmpFolderPath = Settings.Default.ProtokolsFolder;

        if (string.IsNullOrEmpty(tmpFolderPath))
            tmpFolderPath = "Protocols";

        if (!string.IsNullOrEmpty(tmpFolderPath) && !Directory.Exists(tmpFolderPath))
            Directory.CreateDirectory(tmpFolderPath);

        // Organization details arrive as JSON; an empty string keeps a default Organization, whose
        // default values then fill the recipient lines.
        string jsonString = PgSQLWorker.LoadOrganization();
        Organization organization = new Organization();

        if (!string.IsNullOrEmpty(jsonString))
            organization = JsonConvert.DeserializeObject<Organization>(jsonString);

        DataTable dataGridTable = null;
        foreach (DataRow row in dataGridTable.Rows)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(tmpFolderPath);

            bool protokolIsExist = false;
            foreach (var item in directoryInfo.GetFiles())
            {
                // Asterisks in the identifier become "_" here and in the file name written below,
                // so this check finds protocols written earlier.
                if (Path.GetFileNameWithoutExtension(item.FullName)
                    .Contains(row["Идентификатор файла"].ToString().Replace("*", "_")))
                {
                    protokolIsExist = true;
                    break;
                }
            }

            if (!protokolIsExist)
            {
                // Most values come straight from the row, while the file-size and
                // documents-with-errors lines are fixed at 0.
                string tmpText =
                    $@"              ПРОТОКОЛ ФОРМАТНО-ЛОГИЧЕСКОГО КОНТРОЛЯ

Протокол № 1 от {DateTime.Today.Date.ToString("dd.MM.yyyy")}

ОТПРАВИТЕЛЬ: {row["Имя отправителя"]}

ФИО ответственного лица      : {row["ФИО отправителя"]}
Должность ответственного лица: {row["Должность отправителя"]}
Телефон ответственного лица  : {row["Телефон отправителя"]}

ПОЛУЧАТЕЛЬ: {organization.Naimenovanie}

ФИО ответственного лица      : {organization.FIOKontLica}
Телефон ответственного лица  : {organization.TelefonKontLica}

Пользователь: {UsersSettings.Default.LastLogin}

Имя файла                       : {row["Путь к файлу"]}
Идентификатор файла             : {row["Идентификатор файла"]}
Тип информации                  : {row["Тип информации"]}
Поступил на форматный контроль  : {row["Дата загрузки"]}
Размер принимаемого файла (байт): 0

Количество документов, заявленное отправителем           : {row["Количество документов"]}
Количество обработанных документов при форматном контроле: {row["Количество документов"]}
Количество документов без ошибок                         : {row["Количество документов"]}
Количество документов с ошибками                         : 0
Количество обработанных групп при форматном контроле     : {row["Количество обработанных групп при форматном контроле"]}
Количество групп, прошедших форматный контроль           : {row["Количество групп, прошедших форматный контроль"]}
Количество групп, не прошедших форматный контроль        : {row["Количество групп, не прошедших форматный контроль"]}
Количество групп, готовых к приему                       : {row["Количество групп, готовых к приему"]}
Всего начислено налога                                   : {row["Всего начислено налога"]}
Всего поступило налога                                   : {row["Всего поступило налога"]}

                                 ОШИБОК В ДОКУМЕНТАХ НЕТ

                                 ДОКУМЕНТОВ С ПРЕДУПРЕЖДЕНИЯМИ НЕТ

Ответственное лицо получателя       ________________    _______________________
                                      (подпись)                 (ФИО)

Ответственное лицо отправителя      ________________    _______________________
                                      (подпись)                 (ФИО)




Поставлен в очередь на загрузку: {row["Дата загрузки"]}

                          ПРОТОКОЛ ЗАГРУЗКИ ДОКУМЕНТОВ

Начало загрузки файла: {row["Дата загрузки"]}
Количество загруженных документов: {row["Количество документов"]}
Количество ошибочных документов: 0

                        ОШИБКИ ДОКУМЕНТОВ ПРИ ЗАГРУЗКЕ:
                   ОШИБОК ПРИ ЗАГРУЗКЕ ДОКУМЕНТОВ НЕ ПРОИЗОШЛО

Загрузка файла закончена в {row["Дата окончания загрузки"]}




";
                // The name is identifier_date__time.txt. Dots, dashes and slashes in the date become "_",
                // and colons in the time become "." because they are not allowed in file names.
                // The exact text depends on the current culture.
                File.AppendAllText(
                    tmpFolderPath + Path.DirectorySeparatorChar + row["Идентификатор файла"].ToString()
                        .Replace("*", "_")
                    + "_" + DateTime.Now.ToShortDateString().Replace(".", "_").Replace("-", "_").Replace("/", "_") + "__" +
                    DateTime.Now.ToLongTimeString().Replace(".", "_").Replace("-", "_").Replace(":", ".") + ".txt",
                    tmpText);
            }

        }
    }

    /// <summary>
    /// Opens the PDF in the Инструкции folder under the current directory with the system's default
    /// viewer. UseShellExecute is needed to open a document rather than run a program. Nothing
    /// happens when the file is absent.
    /// </summary>
    private void ManualButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        string tmpPath =
            Path.Combine(Directory.GetCurrentDirectory(), "Инструкции", "Перечень принимаемых документов.pdf");

        if (File.Exists(tmpPath))
            Process.Start(new ProcessStartInfo(tmpPath) { UseShellExecute = true });
    }
}
