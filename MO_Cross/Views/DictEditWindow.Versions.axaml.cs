/*
 * Handles version checks, dictionary selection, file import and Excel export for the dictionary
 * editing window. Choosing an item in cmbDict turns its caption into a key in the dict field. It
 * then resets the toolbar for that key, reloads the grid through FillDictAsync and compares the
 * stored version date with one read from a configured site, offering to raise btnAutoLoadData's
 * click. Import picks a file filter by key and passes the path to BindData on the UI thread.
 * Export reads the full table from PgSQLWorker and writes it with ExcelWorker on a background
 * task. The dict and cmbYearNow fields are set by the selection handler and read by the other
 * handlers.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Microsoft.Win32;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using NPOI.SS.Formula.Functions;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Avalonia.Controls.ColumnDefinition;
using static System.Net.Mime.MediaTypeNames;

namespace MO_Cross.Views;
    public partial class DictEditWindow : Window
    {
        /// <summary>
        /// Acts only for the keys okved, oktmo and kbk; for any other key it reads the stored
        /// versions and returns without prompting.
        /// </summary>
        public async void CheckDictVersions(string dict)
        {
            // Reads the stored version dates once for all three branches; each date is later
            // parsed with the exact pattern yyyy-MM-dd, and a value in any other shape throws
            // FormatException.
            DictVersions dictVersions = PgSQLWorker.GetDictVersions(0);
            
            if (dict == "okved")
            {
                var nw = new NetWorker();
                // A null result from the site lookup skips the comparison and the prompt entirely.
                string lastDate = nw.getLastDictDateFromSite(Properties.Settings.Default.OKVEDUrl);

                if (lastDate != null)
                {
                    DateTime dt = DateTime.ParseExact(dictVersions.OKVED.ToString(), "yyyy-MM-dd", null);
                    // The site date for OKVED and OKTMO must match dd.MM.yyyy exactly; KBK below
                    // uses ddMMyyyy without separators.
                    DateTime dtLast = DateTime.ParseExact(lastDate.ToString(), "dd.MM.yyyy", null);

                    // Strict comparison: when the site date equals the stored date, no prompt is
                    // shown.
                    if (dt < dtLast)
                    {
                        var res = await MessageBoxManager
                            .GetMessageBoxStandard("Внимание!", "Вышла новая версия справочника ОКВЕД от: " + dtLast.ToString("dd.MM.yyyy") + "\r\n" + "Загрузить?", ButtonEnum.YesNo,
                            MsBox.Avalonia.Enums.Icon.Question, windowStartupLocation: WindowStartupLocation.CenterScreen)
                            .ShowAsync();

                        if (res == MsBox.Avalonia.Enums.ButtonResult.Yes)
                        {

                            // Raising Click runs the auto-load handlers as if the user had pressed
                            // the button, even though the selection handler leaves btnAutoLoadData
                            // hidden.
                            this.btnAutoLoadData.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        }
                    }
                }
            }



            if (dict == "oktmo")
            {
                var nw = new NetWorker();
                string lastDate = nw.getLastDictDateFromSite(Properties.Settings.Default.OKTMOUrl);

                if (lastDate != null)
                {
                    DateTime dt = DateTime.ParseExact(dictVersions.OKTMO.ToString(), "yyyy-MM-dd", null);
                    DateTime dtLast = DateTime.ParseExact(lastDate.ToString(), "dd.MM.yyyy", null);

                    if (dt < dtLast)
                    {
                        var res = await MessageBoxManager
                            .GetMessageBoxStandard("Внимание!", "Вышла новая версия справочника ОКТМО от: " + dtLast.ToString("dd.MM.yyyy") + "\r\n" + "Загрузить?", ButtonEnum.YesNo,
                            MsBox.Avalonia.Enums.Icon.Question, windowStartupLocation: WindowStartupLocation.CenterScreen)
                            .ShowAsync();

                        if (res == MsBox.Avalonia.Enums.ButtonResult.Yes)
                        {
                            this.btnAutoLoadData.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        }
                    }
                }
            }

            if (dict == "kbk")
            {
                var nw = new NetWorker();
                string lastDate = nw.getLastDictDateFromSite(Properties.Settings.Default.KBKUrl);

                if (lastDate != null)
                {
                    DateTime dt = DateTime.ParseExact(dictVersions.KBK.ToString(), "yyyy-MM-dd", null);
                    // KBK dates from the site carry no separators, so the pattern is ddMMyyyy,
                    // unlike the other two branches.
                    DateTime dtLast = DateTime.ParseExact(lastDate.ToString(), "ddMMyyyy", null);

                    if (dt < dtLast)
                    {
                        var res = await MessageBoxManager
                            .GetMessageBoxStandard("Внимание!", "Вышла новая версия справочника КБК от: " + dtLast.ToString("dd.MM.yyyy") + "\r\n" + "Загрузить?", ButtonEnum.YesNo,
                            MsBox.Avalonia.Enums.Icon.Question, windowStartupLocation: WindowStartupLocation.CenterScreen)
                            .ShowAsync();

                        if (res == MsBox.Avalonia.Enums.ButtonResult.Yes)
                        {
                            this.btnAutoLoadData.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Maps the chosen caption to a dict key, resets and reshows controls for that key, reloads
        /// data, then checks the version and fills the version label.
        /// </summary>
        private async void cmbDict_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Keeps the selected index in the shared view model.
            MainView.mvm.selectedDictEdit = this.cmbDict.SelectedIndex;
            // Captions are compared with fixed strings; a caption that matches none leaves dict at
            // its previous value.
            if ((this.cmbDict.SelectedItem as ComboBoxItem).Content.ToString() == "КБК")
            {
                dict = "kbk";
            }
            if ((this.cmbDict.SelectedItem as ComboBoxItem).Content.ToString() == "ОКТМО")
            {
                dict = "oktmo";
            }
            if ((this.cmbDict.SelectedItem as ComboBoxItem).Content.ToString() == "ОКВЭД")
            {
                dict = "okved";
            }
            if ((this.cmbDict.SelectedItem as ComboBoxItem).Content.ToString() == "ОКВЭД (для отчётов)")
            {
                dict = "okved_list";
            }
            if ((this.cmbDict.SelectedItem as ComboBoxItem).Content.ToString() == "Нормы отчислений доходов в федеральный бюджет")
            {
                dict = "fed_budget";
            }
            if ((this.cmbDict.SelectedItem as ComboBoxItem).Content.ToString() == "Нормы отчислений доходов в региональный и местный бюджеты")
            {
                dict = "reg_budget";
            }

            // Every optional control is hidden first, so the blocks below only need to turn on
            // what the new key uses.
            MainView.mvm.DictEditWindowTag = "";
            this.btnUndefFill.IsVisible = false;
            this.btnAutoLoadData.IsVisible = false;
            this.btnLoadFromFile.IsVisible = false;
            this.dlProgressBar.IsVisible = false;
            this.lblYear.IsVisible = false;
            this.cmbYear.IsVisible = false;
            this.btnAdd.IsVisible = false;
            this.btnDelete.IsVisible = false;
            this.btnEdit.IsVisible = false;
            this.btnExport.IsVisible = false;
            this.btnAutoFill.IsVisible = false;
            // Captures the year caption that a later import passes to BindData.
            this.cmbYearNow = (this.cmbYear.SelectedItem as ComboBoxItem).Content.ToString();

            this.textBoxFilterValue.Text = "";
            this.downloadProgressLabel.Content = string.Format("");

            // Visibility table: file import for kbk, oktmo and okved; year selector for kbk and
            // both budget lists; editing, export and import for both budget lists and okved_list.
            if (dict == "kbk" || dict == "oktmo" || dict == "okved")
            {
                this.btnLoadFromFile.IsVisible = true;
            }
            if (dict == "kbk" || dict == "fed_budget" || dict == "reg_budget")
            {
                this.lblYear.IsVisible = true;
                this.cmbYear.IsVisible = true;
            }
            if (dict == "fed_budget" || dict == "reg_budget" || dict == "okved_list")
            {
                this.btnAdd.IsVisible = true;
                this.btnDelete.IsVisible = true;
                this.btnEdit.IsVisible = true;
                this.btnExport.IsVisible = true;
                this.btnLoadFromFile.IsVisible = true;
                // Only the two budget-norm lists have auto-fill windows.
                this.btnAutoFill.IsVisible = dict != "okved_list";
            }

            // Awaited so the grid reload finishes before the version check starts.
            await this.FillDictAsync();
            try
            {
                // CheckDictVersions is async void, so this catch sees only exceptions thrown
                // before its first await, such as a failed date parse; later ones are not
                // delivered here.
                CheckDictVersions(dict);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            
            this.dictVersionLabel.Content = "";
            // Versions are read again here; only kbk, oktmo and okved get a label text, so the
            // other keys leave it empty.
            var dictVersions = PgSQLWorker.GetDictVersions(0);

            if (dict == "kbk")
            {
                DateTime dt = DateTime.ParseExact(dictVersions.KBK.ToString(), "yyyy-MM-dd", null);
                this.dictVersionLabel.Content = "от " + dt.ToString("dd.MM.yyyy");
            }
            if (dict == "oktmo")
            {
                DateTime dt = DateTime.ParseExact(dictVersions.OKTMO.ToString(), "yyyy-MM-dd", null);
                this.dictVersionLabel.Content = "от " + dt.ToString("dd.MM.yyyy");
            }
            if (dict == "okved")
            {
                DateTime dt = DateTime.ParseExact(dictVersions.OKVED.ToString(), "yyyy-MM-dd", null);
                this.dictVersionLabel.Content = "от " + dt.ToString("dd.MM.yyyy");
            }
        }

        /// <summary>
        /// Opens a file picker whose filter depends on dict, then loads the chosen file through
        /// BindData.
        /// </summary>
        private async void btnLoadFromFile_Click(object? sender, RoutedEventArgs e)
        {


            // Refreshes cmbYearNow from the year selector before the file is chosen.
            Dispatcher.UIThread.Invoke(() => this.cmbYearNow = (this.cmbYear.SelectedItem as ComboBoxItem).Content.ToString());

            var fileDialog = new FilePickerOpenOptions();

            // Filter mapping: csv for okved and oktmo, txt for kbk, xlsx for the three editable
            // lists; any other key returns before a dialog opens.
            if (dict == "okved")
            {
                fileDialog.FileTypeFilter = [new FilePickerFileType("Файл справочника") { Patterns = ["*.csv"] }];
            }
            else if (dict=="oktmo")
            {
                fileDialog.FileTypeFilter = [new FilePickerFileType("Файл справочника") { Patterns = ["*.csv"] }];
            }
            else if (dict == "kbk")
            {
                fileDialog.FileTypeFilter = [new FilePickerFileType("Файл справочника") { Patterns = ["*.txt"] }];
            }
            else if (dict == "fed_budget" || dict == "reg_budget" || dict == "okved_list")
            {
                fileDialog.FileTypeFilter = [new FilePickerFileType("Файл справочника") { Patterns = ["*.xlsx"] }];
            }
            else
            {
                return;
            }

            // A cancelled picker gives an empty list.
            var excelPath = (await StorageProvider.OpenFilePickerAsync(fileDialog)).Select(f => f.Path.LocalPath).ToArray();

            if (excelPath != null)
            {
                // A cancelled picker leaves the array empty, FirstOrDefault gives null, and
                // nothing further happens.
                if (!String.IsNullOrEmpty(excelPath.FirstOrDefault()))
                {
                    // The path is stored in the hidden label, and BindData reads it back from
                    // there.
                    this.fileNameLabel.Content = excelPath.FirstOrDefault();
                    this.fileNameLabel.IsVisible = false;
                    this.btnLoadFromFile.IsEnabled = false;
                    // The task body only marshals BindData back to the UI thread, so loading runs
                    // there while the long-running thread waits in Invoke.
                    var task = new Task(() =>
                    {
                        Dispatcher.UIThread.Invoke(
                        () => {
                              this.BindData(this.fileNameLabel.Content.ToString(), cmbYearNow);
                              });
                        

                    },TaskCreationOptions.LongRunning);
                    // The continuation re-enables the import button once the task finishes,
                    // whether or not BindData threw.
                    task.GetAwaiter().OnCompleted(() =>
                    {
                        this.btnLoadFromFile.IsEnabled = true;
                    });
                    // Started after the continuation is attached and not awaited, so the handler
                    // returns at once.
                    task.Start();


                }
            }
        }

        /// <summary>
        /// Saves the full table for the current key and year to an xlsx file chosen by the user,
        /// then offers to open it.
        /// </summary>
        private async void btnExport_Click(object? sender, RoutedEventArgs e)
        {
            string documentsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The default folder under Documents is created if it does not yet exist, so the
            // picker can start there.
            var excelPath = Path.Combine(documentsDirectory, $"ПК Муниципальное образование{Path.DirectorySeparatorChar}Dicts{Path.DirectorySeparatorChar}");
            if (!Directory.Exists(excelPath))
            {
                Directory.CreateDirectory(excelPath);
            }

            var fileDialog = new FilePickerSaveOptions();
            fileDialog.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(excelPath);
            // The suggested name joins dict, the year caption and today's short date, with dots,
            // dashes and slashes turned into underscores so the name has no path or date
            // separators.
            fileDialog.SuggestedFileName = dict+"_"+((this.cmbYear.SelectedItem as ComboBoxItem).Content) +"_"+ DateTime.Now.ToShortDateString().Replace(".", "_").Replace("-", "_").Replace("/", "_") + ".xlsx";
            fileDialog.FileTypeChoices = [new FilePickerFileType("Excel files (*.xlsx)") { Patterns = ["*.xlsx"] }];
           

            // A cancelled save dialog gives null and ends the export.
            var excelPathY = (await StorageProvider.SaveFilePickerAsync(fileDialog))?.Path.LocalPath;
            if (excelPathY is null)
                return;
            excelPath = excelPathY;

            var dt = new DataTable();

            // okved_list is read under the key okved_list_full with year 0; other keys use the
            // year caption, and Convert.ToInt32 throws outside the try if it is not numeric.
            if (dict == "okved_list")
            {
                dt = PgSQLWorker.GetFullDictData("okved_list_full", 0);
            }
            else
            {
                dt = PgSQLWorker.GetFullDictData(dict, Convert.ToInt32((this.cmbYear.SelectedItem as ComboBoxItem).Content));

            }

            // The task is awaited inside this try, so an exception in its body, such as a file that
            // cannot be written, is caught here.
            try
            {
                this.btnExport.IsEnabled = false;
                // Writes the workbook off the UI thread, then shows the result prompt on the UI
                // thread.
                Task task = new Task(() =>
                {
                    ExcelWorker.SaveDataSetAsExcel(dt, excelPath);
                    var result = false;
                    // Invoke returns once the async lambda reaches its first await, so the task
                    // can finish while the dialog is still open.
                    Dispatcher.UIThread.Invoke(async () =>
                    {
                        var res = await MessageBoxManager
                            .GetMessageBoxStandard("Внимание", "Справочник успешно выгружен! \n Открыть файл?", ButtonEnum.OkCancel,
                            MsBox.Avalonia.Enums.Icon.Info, windowStartupLocation: WindowStartupLocation.CenterScreen)
                            .ShowAsync();
                        result = res == MsBox.Avalonia.Enums.ButtonResult.Ok;

                        if (result)
                        {
                            // UseShellExecute makes the system open the file with the application
                            // associated with xlsx.
                            Process.Start(new ProcessStartInfo(excelPath)
                            {
                                UseShellExecute = true
                            });
                        }
                    });
                },TaskCreationOptions.LongRunning);
                // Re-enables the export button when the task ends, on success or failure.
                task.GetAwaiter().OnCompleted(() => { this.btnExport.IsEnabled = true; });
                task.Start();
                // Awaiting rethrows any exception from the task body, such as a failed write, into
                // the catch below.
                await task;

            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                // The error box is shown without being awaited, so the handler ends while it is
                // still open.
                MessageBoxManager
                    .GetMessageBoxStandard("Внимание", "Ошибка при выгрузке справочника: \n " + ex.Message, ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen)
                    .ShowAsync();
            }
            
            
        }
}
