/*
 * Code-behind for a dictionary editing window. It opens child windows for adding or editing rows
 * and for auto-filling, and it follows file downloads made through a single WebClient, showing
 * their progress. When a download finishes without an error, it stores the dictionary's version
 * and reloads the grid. State is passed through the shared MainView.mvm view model: it is the
 * DataContext, it carries the row-edit mode, and it carries a tag that can preselect a dictionary
 * when the window loads.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Data;
using NPOI.XSSF.UserModel;
using Avalonia.Media;
using MO_Cross.ViewModels;
using MsBox.Avalonia;
using System.Net;
using System.Net.Security;
using MsBox.Avalonia.Enums;
using System.ComponentModel;
using NPOI.Util;
using MO_Cross.Properties;

namespace MO_Cross.Views
{
    public partial class DictEditWindow : Window
    {
        /// <summary>
        /// Each Show handler replaces this instance with a new window, so the field only refers to
        /// the one opened most recently.
        /// </summary>
        RowEditWindow rowEditWindow = new RowEditWindow();

        AutoFillWindow autoFillWindow = new AutoFillWindow();
        AutoFillOKTMOWindow autoFillOKTMOWindow = new AutoFillOKTMOWindow();

        DataSet ds;
        string dict = "";
        int editType;
        public string cmbYearNow = "";

        public DataTable tblFilter = new DataTable();

        /// <summary>
        /// One client serves every download, and its completion and progress handlers are attached
        /// once in the constructor.
        /// </summary>
        WebClient webClient = new WebClient();
        // The dictionary and the site's date of the file being downloaded; stored as the
        // dictionary's version once the download has finished without an error.
        (string dict, string version) downloadVersion;
        public DictEditWindow()
        {
            InitializeComponent();
            DataContext = MainView.mvm;

            // Request bodies are sent without first waiting for a 100-Continue reply from the
            // server.
            System.Net.ServicePointManager.Expect100Continue = false;

            // The callback is added to a static, process-wide delegate, so it applies to every
            // request in the process. It accepts a certificate only when there are no SSL policy
            // errors.
            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            downloadProgressLabel.Content = string.Empty;
            btnAutoLoadData.IsVisible = false;
            btnLoadFromFile.IsVisible = false;

            dlProgressBar.IsVisible = false;
            btnExport.IsVisible = false;
            btnAutoFill.IsVisible = false;

            //year
            cmbYear.SelectedIndex = cmbYear.Items.Count - 1;
            // The year combo box starts on its last item, and that item's text is kept here, or an
            // empty string if its content is null.
            cmbYearNow = ((ComboBoxItem)cmbYear.SelectedItem).Content?.ToString()?? "";

            //dlog
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Mode 0 is stored in the shared view model before the new row window is shown, while
            // the edit path stores 1.
            MainView.mvm.ModTypeEditWindow = 0;
            rowEditWindow = new RowEditWindow();
            rowEditWindow.Show();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Edit mode is never entered unless at least one grid row is selected.
            if (dgvDict.SelectedItems.Count < 1)
            {
                return;
            }
            MainView.mvm.ModTypeEditWindow = 1;
            rowEditWindow = new RowEditWindow();
            rowEditWindow.Show();
        }

        private void btnAutoFill_Click(object sender, RoutedEventArgs e)
        {
            // Only dictionary indices 4 and 5 have an auto-fill window, and any other selection
            // does nothing.
            if (cmbDict.SelectedIndex == 4)
            {
                autoFillWindow = new AutoFillWindow();
                autoFillWindow.Show();
            }
            if (cmbDict.SelectedIndex == 5)
            {
                autoFillOKTMOWindow = new AutoFillOKTMOWindow();
                autoFillOKTMOWindow.Show();
            }
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            dlProgressBar.Value = e.ProgressPercentage;
        }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            // On failure the progress bar is hidden and downloadVersion is not written. The
            // message box is not awaited, so the handler returns at once.
            if (e.Error != null)
            {
                dlProgressBar.IsVisible = false;
                MessageBoxManager.GetMessageBoxStandard("Информационное сообщение", "Ошибка загрузки справочника: " + e.Error.Message,
                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                return;
            }
            // The version is stored only after an error-free download, using the pair captured
            // when that download started.
            Workers.PgSQLWorker.UpdateDictVersions(downloadVersion.dict, downloadVersion.version, 0);
            MessageBoxManager.GetMessageBoxStandard(
                        "Информационное сообщение",
                        "Скачивание cправочника " + ((ComboBoxItem)cmbDict.SelectedItem).Content + " завершено!",
                        ButtonEnum.Ok,
                        MsBox.Avalonia.Enums.Icon.Info,
                        windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            dlProgressBar.IsVisible = false;
            downloadProgressLabel.Content = string.Format("Справочник " + ((ComboBoxItem)cmbDict.SelectedItem).Content + " обновлён!");
            // The grid is rebound only when a file name is shown in the label.
            if (!string.IsNullOrEmpty(fileNameLabel.Content?.ToString()))
            {
                BindData(fileNameLabel.Content?.ToString());
            }
        }

        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            btnUndefFill.IsVisible = false;
            btnAutoLoadData.IsVisible = false;
            btnAutoFill.IsVisible = false;

            // Raising Click directly runs btnUndefFill's handlers even though the button was just
            // hidden. The dictionary index is set first so that those handlers see the chosen
            // dictionary.
            if (MainView.mvm.DictEditWindowTag?.ToString() == "kbkFill")
            {
                cmbDict.SelectedIndex = 0;
                btnUndefFill.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            if (MainView.mvm.DictEditWindowTag?.ToString() == "oktmoFill")
            {
                cmbDict.SelectedIndex = 1;
                btnUndefFill.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }

    }
}
