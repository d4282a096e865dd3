using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Data;
using MO_Cross.Models;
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
        RowEditWindow rowEditWindow = new RowEditWindow();

        AutoFillWindow autoFillWindow = new AutoFillWindow();
        AutoFillOKTMOWindow autoFillOKTMOWindow = new AutoFillOKTMOWindow();

        DataSet ds;
        string dict = "";
        int editType;
        public string cmbYearNow = "";

        public DataTable tblFilter = new DataTable();

        WebClient webClient = new WebClient();
        public DictEditWindow()
        {
            InitializeComponent();
            DataContext = MainView.mvm;

            // This setting is process-wide, so it affects every request made with
            // ServicePointManager, not just this window's downloads.
            System.Net.ServicePointManager.Expect100Continue = false;

            // The handler is static and added again with each new window. It accepts a certificate
            // only when there are no policy errors.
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
            // The last year in the list is selected by default. A null item content gives an empty
            // string.
            cmbYearNow = ((ComboBoxItem)cmbYear.SelectedItem).Content?.ToString()?? "";

            //dlog
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // The mode goes into the shared view model before the new row window is created, so it
            // is already set when that window opens.
            MainView.mvm.ModTypeEditWindow = 0;
            rowEditWindow = new RowEditWindow();
            rowEditWindow.Show();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected there is nothing to edit, so no window opens.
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
            // Only tables 4 and 5 have auto-fill windows. For any other table the button is
            // hidden.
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
            MessageBoxManager.GetMessageBoxStandard(
                        "Информационное сообщение",
                        "Скачивание cправочника " + ((ComboBoxItem)cmbDict.SelectedItem).Content + " завершено!",
                        ButtonEnum.Ok,
                        MsBox.Avalonia.Enums.Icon.Info,
                        WindowStartupLocation.CenterScreen).ShowAsync();
            dlProgressBar.IsVisible = false;
            downloadProgressLabel.Content = string.Format("Справочник " + ((ComboBoxItem)cmbDict.SelectedItem).Content + " обновлён!");
            // The grid is reloaded only when a file name has been shown.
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

            if (MainView.mvm.DictEditWindowTag?.ToString() == "kbkFill")
            {
                // The table is selected before the click is raised. The selection handler sets
                // dict before its first await, so dict is ready when the hidden button's click
                // handler runs.
                cmbDict.SelectedIndex = 0;
                btnUndefFill.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            if (MainView.mvm.DictEditWindowTag?.ToString() == "oktmoFill")
            {
                cmbDict.SelectedIndex = 1;
                btnUndefFill.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }

        private async void cmbDict_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Buttons are reset before the -1 check, so clearing the selection leaves the default
            // layout.
            btnAutoFill.IsVisible = false;
            btnEdit.IsVisible = true;
            btnAdd.IsVisible = true;
            btnDelete.IsVisible = true;
            btnExport.IsVisible = false;
            btnAutoLoadData.IsVisible = false;
            btnLoadFromFile.IsVisible = false;

            if (cmbDict.SelectedIndex == -1)
            {
                return;
            }

            // These indices must match the order of the items in cmbDict. An unknown index gives
            // an empty name.
            dict = cmbDict.SelectedIndex switch
            {
                0 => "fo_kbk",
                1 => "fo_oktmo",
                2 => "settings",
                3 => "check_logic",
                4 => "km",
                5 => "otmo",
                _ => ""
            };

            if (cmbDict.SelectedIndex == 0)
            {
                comboBox1.Items.Clear();
                // Years run from 2022 up to the current year. Past years get a tinted background,
                // so in 2024 the list is 2022 and 2023 tinted, then 2024 plain.
                for (DateTime year = new DateTime(2022, 1, 1); year.Year <= DateTime.Now.Year; year = year.AddYears(1))
                {
                    comboBox1.Items.Add(year.Year == DateTime.Now.Year
                        ? new ComboBoxItem { Content = year.Year }
                        : new ComboBoxItem { Content = year.Year, Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(255, 176, 224, 230)) });
                }
                var pr = new DictProcessor();
                var table = (await pr.GetDict("fillversion", "")).Tables[0];
                if (table.Rows.Count != 0)
                {
                    comboBox1.SelectedItem = table.Rows[0]["fillversion_kbk"].ToString();
                }
                dictVersionLabel.Content = "Версия справочника : " + comboBox1.SelectedItem;
            }
            else if (cmbDict.SelectedItem is ComboBoxItem { Content: "Муниципальные образования" })
            {
                comboBox1.Items.Clear();
                // The list holds next, current and previous year, newest first.
                comboBox1.Items.Add(new ComboBoxItem { Content = (DateTime.Now.Year + 1).ToString() });
                comboBox1.Items.Add(new ComboBoxItem { Content = DateTime.Now.Year.ToString() });
                comboBox1.Items.Add(new ComboBoxItem { Content = (DateTime.Now.Year - 1).ToString() });

                var pr = new DictProcessor();
                var table = (await pr.GetDict("fillversion", "")).Tables[0];
                if (table.Rows.Count != 0)
                {
                    comboBox1.SelectedItem = table.Rows[0]["fillversion_oktmo"].ToString();
                }
                dictVersionLabel.Content = "Версия справочника : " + comboBox1.SelectedItem;
            }
            else
            {
                dictVersionLabel.Content = "";
            }

            if (cmbDict.SelectedIndex == 4)
            {
                comboBox1.IsVisible = false;
                dictVersionLabel.IsVisible = true;
                btnAutoFill.IsVisible = true;
            }
            else
            {
                comboBox1.IsVisible = true;
                dictVersionLabel.IsVisible = false;
                btnUndefFill.IsVisible = false;
                btnExport.IsVisible = false;
            }

            if (cmbDict.SelectedIndex == 5)
            {
                // This is set after the else branch, which does not touch btnAutoFill, so tables 4
                // and 5 both keep auto-fill visible.
                btnAutoFill.IsVisible = true;
            }
        }
    }
}
