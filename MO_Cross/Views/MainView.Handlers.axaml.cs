/*
 * Event handlers and helpers behind the main view's report screen: they build report queue
 * entries, load the dictionary lists and the KBK list through PgSQLWorker, keep filter values
 * across report switches, and turn the filter controls into a Report that runs on the thread pool.
 * Each entry of mvm.ReportFilters is a ListBoxItem whose Grid holds a caption Label at child 0 and
 * the input control at child 1, and every filter lookup matches on that caption text. Changing the
 * selected report saves the current values into _reportFiltersValues, calls SetFilters, then
 * restores values by caption. The KBK picker copies checked rows from dgv_kbkList_Data into
 * dgv_kbkFilter_Data, and that grid becomes either the include list or the ignore list of the
 * report.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System.Linq;
using Avalonia.Media;
using MO_Cross.Services;
using Avalonia.Collections;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;
using System.Threading;
using System;
using DynamicData;
using Avalonia.Threading;
using MO_Cross.Entity;
using MO_Cross.Workers;
using System.Collections.Generic;
using Avalonia.Controls.Primitives;
using MO_Cross.Update;
using MO_Cross.Properties;
using System.IO;
using System.Diagnostics;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using Npgsql;
using System.Collections.ObjectModel;
using System.Data;
using Avalonia.Input;

namespace MO_Cross.Views
{

    public partial class MainView : UserControl
    {
       
        /// <summary>
        /// Builds the queue entry's button that opens a finished report with the shell's default
        /// program; reportOutputPath is captured by the click handler, so each button keeps the
        /// path it was created with.
        /// </summary>
        private Avalonia.Controls.Button CreateButton(string reportOutputPath = "")
        {
            // Create the Open button
        var openButton = new Button
        {
            Content = "Открыть",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = Brushes.WhiteSmoke,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0)
        };

        // Attach click event to the Open button
        openButton.Click += (sender, e) =>
        {
            // If the file does not exist yet or the path is empty, Process.Start throws; the error
            // is only logged, and the button stays usable for a later click.
            try
            {
                // Open the file
                Process.Start(new ProcessStartInfo(reportOutputPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            
        };
        return openButton;
        }
        
        /// <summary>
        /// The bar starts indeterminate, so it shows activity without a real percentage; Value only
        /// matters once AnimateProgressBarAsync sets it in its finally block.
        /// </summary>
        private Avalonia.Controls.ProgressBar CreateProgressBar()
        {
            var progressBar = new Avalonia.Controls.ProgressBar
            {
                Minimum = 0,
                Value = 0,
                Maximum = 100,
                Foreground = Brushes.LightGreen,
                Background = Brushes.WhiteSmoke,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                MinWidth = 10,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0),
                ShowProgressText = false,
                IsIndeterminate = true,
            };
            return progressBar;
        }

        /// <summary>
        /// Runs until the token is cancelled and never reports real progress: each pass waits 101 ×
        /// 50 ms (about 5 s) and then resets Value to 0. Cancellation is the only way out, and it
        /// leaves the bar determinate and full.
        /// </summary>
        private async Task AnimateProgressBarAsync(ProgressBar progressBar, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    for (int i = 0; i <= 100; i++)
                    {
                        // The check before each delay lets a cancellation that arrives between
                        // delays end the loop at once, instead of after the next 50 ms wait.
                        cancellationToken.ThrowIfCancellationRequested();
                        await Task.Delay(50, cancellationToken);
                    }
                    progressBar.Value = 0;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal end of the loop, so it is swallowed here; the finally
                // block still runs and marks the bar as finished.
                return;
            }
            finally
            {
                // Turning indeterminate off before setting Value to 100 makes the bar show as
                // completely filled.
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
            }
        }

        /// <summary>
        /// _cancellationTokenSource and _progressTask are shared by all queue entries. Calling this
        /// cancels the token held by the previous bar, which ends that bar's loop, and then stores
        /// a fresh source for the new bar.
        /// </summary>
        private void StartProgressBarAnimation(ProgressBar progressBar)
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            _progressTask = AnimateProgressBarAsync(progressBar, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Builds one queue row: the report's full name, an animated bar and an open button bound
        /// to report.outputPath, laid out by CreateGrid in that order.
        /// </summary>
        private ListBoxItem AddReportToQueue(Report report)
        {
            var reportLabel = CreateLabel(report.reportFullname);
            var progressBar = CreateProgressBar();
            var button = CreateButton(report.outputPath);
            var grid = CreateGrid(reportLabel, progressBar, button);
            StartProgressBarAnimation(progressBar);
            return CreateListBoxItem(grid);
        }

        /// <summary>
        /// Builds a queue-style row of two text labels; the empty third label fills the slot that
        /// holds the button in AddReportToQueue, so CreateGrid still gets three controls.
        /// </summary>
        private ListBoxItem AddReportToQueueLB(string text1, string text2)
        {
            var label1 = CreateLabel(text1);
            var label2 = CreateLabel(text2);
            var labelEmpty = CreateLabel("");
            var grid = CreateGrid(label1, label2, labelEmpty);
            
            return CreateListBoxItem(grid);
        }


        private async Task LoadDictAsync()
        {
            await Task.Run(() =>
            {
                // The lists are bound to combo boxes, so they change on the UI thread only.
                Dispatcher.UIThread.Invoke(LoadDict);
            });
        }

        /// <summary>
        /// Each of the four lists is loaded in its own try block, so a failing query empties and
        /// breaks only that list and the others still load. The message boxes are started without
        /// being awaited, so loading goes on while one is open.
        /// </summary>
        private void LoadDict()
        {
            try
            {
                mvm.KBK_dict_string_Data.Clear();
                // The placeholder is the only item shown until the query returns; after AddRange,
                // index 0 is overwritten with an empty string, which gives the combo box a blank
                // first choice ahead of the real values.
                mvm.KBK_dict_string_Data.Add("...Идёт загрузка КБК...");
                mvm.KBK_dict_string_Data.AddRange(GetDictinary("KBKFilter"));
                mvm.KBK_dict_string_Data[0] = "";
            }
            catch (Exception e)
            {
                MessageBoxManager.GetMessageBoxStandard("Ошибка получения справочника КБК!", e.Message, ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                Services.Logger.Error(e);
            }
            try
            {
                mvm.OKTMO_dict_string_Data.Clear();
                mvm.OKTMO_dict_string_Data.Add("...Идёт загрузка ОКТМО...");
                mvm.OKTMO_dict_string_Data.AddRange(GetDictinary("OKTMO"));
                mvm.OKTMO_dict_string_Data[0] = "";
            }
            catch (Exception e)
            {
                MessageBoxManager.GetMessageBoxStandard("Ошибка получения справочника OKTMO!", e.Message, ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                Services.Logger.Error(e);
            }
            try
            {
                mvm.OKVED_dict_string_Data.Clear();
                mvm.OKVED_dict_string_Data.Add("...Идёт загрузка ОКВЭД...");
                mvm.OKVED_dict_string_Data.AddRange(GetDictinary("OKVED"));
                mvm.OKVED_dict_string_Data[0] = "";
            }
            catch (Exception e)
            {
                MessageBoxManager.GetMessageBoxStandard("Ошибка получения справочника ОКВЭД!", e.Message, ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                Services.Logger.Error(e);
            }
            try
            {
                mvm.OKVEDList_dict_string_Data.Clear();
                // This list gets its blank first entry directly, without a loading placeholder.
                mvm.OKVEDList_dict_string_Data.Add("");
                mvm.OKVEDList_dict_string_Data.AddRange(GetDictinary("OKVEDList"));
            }
            catch (Exception e)
            {
                MessageBoxManager.GetMessageBoxStandard("Ошибка получения справочника ОКВЭД!", e.Message, ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                Services.Logger.Error(e);
            }
        }

        /// <summary>
        /// Returns the first column of every row of the named dictionary table, converted to
        /// strings, passing a fixed 2024 as the second argument; an empty table gives an empty
        /// list.
        /// </summary>
        private List<string> GetDictinary(string name)
        {
            return PgSQLWorker.GetDictData(name, 2024).AsEnumerable().Select(x => x[0].ToString()).ToList();
        }

        /// <summary>
        /// Items with no Tag do nothing, so only tree items carrying a Tag switch the report.
        /// </summary>
        private void trReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (null == trReports.SelectedItem || null == ((HeaderedItemsControl)trReports.SelectedItem).Tag)
            {
                return;
            }

            // The values are read from the controls now in mvm.ReportFilters, before SetFilters
            // runs, and are keyed by caption; LoadFilterValues puts them back afterwards, so a
            // filter with the same caption in the next report keeps its value.
            SaveFilterValues();

            // The selected item's Header is a StackPanel whose second child is the Label with the
            // report title; lblReportName and _reportFullName both read it.
            lblReportName.Content = ((Label)((StackPanel)((HeaderedItemsControl)trReports.SelectedItem).Header).Children[1]).Content;
            _reportTag = ((HeaderedItemsControl)trReports.SelectedItem).Tag.ToString();
            _reportName = ((HeaderedItemsControl)trReports.SelectedItem).Name.ToString();
            _reportFullName = ((Label)((StackPanel)((HeaderedItemsControl)trReports.SelectedItem).Header).Children[1]).Content.ToString();
            SetFilters();
            // Chosen KBK codes are cleared on every report change, and ResetFilter then clears the
            // search box and both KBK check boxes.
            mvm.dgv_kbkFilter_Data.Clear();
            
            ResetFilter();
            
            LoadFilterValues();
        }

        /// <summary>
        /// FillReportFilterChoise runs before the null check, so it saves the year and month
        /// settings even when no report is selected.
        /// </summary>
        private void btnRunReport_Click(object sender, EventArgs e)
        {
            btnRunReport.IsEnabled = false;
            var report = FillReportFilterChoise();
            
            if (null == trReports.SelectedItem)
            {
                btnRunReport.IsEnabled = true;
                return;
            }
            // The queue row is added on the UI thread before the report starts, so its progress
            // bar is already animating while RunReportAsync works on the thread pool; this handler
            // does not re-enable the button on that path.
            mvm.ReportsQueue.Add(AddReportToQueue(report));
            Task.Run(async () =>
            {
                await RunReportAsync(report);
            });
        }

        /// <summary>
        /// Returns the current value of the first filter whose caption equals name: the selected
        /// item's text for a ComboBox (null when nothing is selected), the Text of a TextBox, and
        /// "" for other control types or when no caption matches.
        /// </summary>
        private string GetFilterValueByName(string name)
        {
            foreach (ListBoxItem reportFilter in mvm.ReportFilters)
            {
                var reportFilterName = ((Label)((Grid)reportFilter.Content).Children[0]).Content?.ToString();
                if (reportFilterName != null)
                {
                    Control filterControl = ((Grid)reportFilter.Content).Children[1];
                    string value = "";
                    if (filterControl is ComboBox)
                    {
                        value = ((ComboBox)((Grid)reportFilter.Content).Children[1]).SelectedItem?.ToString();
                    }
                    else if (filterControl is TextBox)
                    {
                        value = ((TextBox)((Grid)reportFilter.Content).Children[1]).Text;
                    }
                    if (name == reportFilterName)
                    {
                        return value;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same lookup as GetFilterValueByName but returns the ComboBox SelectedIndex (-1 when
        /// nothing is selected); a matching non-ComboBox filter, or no match at all, gives 0.
        /// </summary>
        private int GetFilterSelectedIndexByName(string name)
        {
            foreach (ListBoxItem reportFilter in mvm.ReportFilters)
            {
                var reportFilterName = ((Label)((Grid)reportFilter.Content).Children[0]).Content?.ToString();
                if (reportFilterName != null)
                {
                    Control filterControl = ((Grid)reportFilter.Content).Children[1];
                    int value = 0;
                    if (filterControl is ComboBox)
                    {
                        value = ((ComboBox)((Grid)reportFilter.Content).Children[1]).SelectedIndex;
                    }
                    if (name == reportFilterName)
                    {
                        return value;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// TextBox filters are stored as their text and ComboBox filters as their selected index in
        /// string form, for example "3" for the fourth month in the list; other control types are
        /// not stored. Entries already in the dictionary are overwritten, and entries for captions
        /// that are no longer shown are kept.
        /// </summary>
        private void SaveFilterValues()
        {
            foreach (ListBoxItem reportFilter in mvm.ReportFilters)
            {       
                var reportFilterName = ((Label)((Grid)reportFilter.Content).Children[0]).Content?.ToString();
                var filterControl = ((Grid)reportFilter.Content).Children[1];
                if (filterControl is TextBox)
                {
                    if (_reportFiltersValues.ContainsKey(reportFilterName))
                    {
                        _reportFiltersValues[reportFilterName] = GetFilterValueByName(reportFilterName);
                    }
                    else
                    {
                        _reportFiltersValues.Add(reportFilterName, GetFilterValueByName(reportFilterName));
                    }
                }
                else if (filterControl is ComboBox)
                {
                    if (_reportFiltersValues.ContainsKey(reportFilterName))
                    {
                        _reportFiltersValues[reportFilterName] = GetFilterSelectedIndexByName(reportFilterName).ToString();
                    }
                    else
                    {
                        _reportFiltersValues.Add(reportFilterName, GetFilterSelectedIndexByName(reportFilterName).ToString());
                    }
                    
                }  
            }
          }
        
        /// <summary>
        /// Nothing is restored when nothing has been saved or the new report has no filters.
        /// </summary>
        private void LoadFilterValues()
        {
            if ((_reportFiltersValues.Count == 0) || (mvm.ReportFilters.Count == 0)) { return; }
            {
                foreach (ListBoxItem reportFilter in mvm.ReportFilters)
                {
                    var reportFilterName = ((Label)((Grid)reportFilter.Content).Children[0]).Content?.ToString();
                    var filterControl = ((Grid)reportFilter.Content).Children[1];

                    if (filterControl is TextBox textBox)
                    {
                        if (_reportFiltersValues.ContainsKey(reportFilterName))
                        {
                            textBox.Text = _reportFiltersValues[reportFilterName];
                        }
                    }
                    else if (filterControl is ComboBox comboBox)
                    {
                        if (_reportFiltersValues.ContainsKey(reportFilterName))
                        {
                            // Stored ComboBox values are indexes, not texts, so this depends on
                            // the new combo listing its items in the same order as the one the
                            // value was saved from; "-1" clears the selection.
                            comboBox.SelectedIndex = Convert.ToInt32(_reportFiltersValues[reportFilterName]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads every known filter by caption; a caption the current report does not show yields
        /// "", so each report only fills the parameters its filters provide.
        /// </summary>
        private Report FillReportFilterChoise()
        {
            var years = GetFilterValueByName("Год");
            var months = GetFilterValueByName("Месяц");
            var kbk = GetFilterValueByName("КБК");
            var kbks = GetFilterValueByName("Список налогов");
            var kbke = GetFilterValueByName("Код элемента доходов КБК(12-13зн.КБК)");
            var oktmo = GetFilterValueByName("ОКТМО");
            var np = GetFilterValueByName("Код Н/П");
            var npStatus = GetFilterValueByName("Статус Н/П");
            var pt = GetFilterValueByName("Вид платежа");
            var mu = GetFilterValueByName("Ед. измерения");
            var rf = GetFilterValueByName("Вид форма");
            var okved = GetFilterValueByName("ОКВЭД");
            var okveds = GetFilterValueByName("Список ОКВЭД");
            var isSeparator = GetFilterValueByName("Разделитель чисел");
            var isInteger = GetFilterValueByName("Целое число");
            var isNull = GetFilterValueByName("Нулевые строки");
            var budget = GetFilterValueByName("Бюджеты");
            var isKBKGroup = GetFilterValueByName("Группировка по группе доходов(8 знаков КБК)");

            var inn = GetFilterValueByName("ИНН");
            // Three report names are written in the older xls format; all others use xlsx.
            var extension = "xlsx";
            if (_reportName == "mo_Din_mes_oktmo" || _reportName == "mo_din_kv_oktmo" || _reportName == "mo_din_nedoimka")
            {
                extension = "xls";
            }

            // The file name is the report name plus the current time in the culture's default
            // format, with spaces turned into underscores and colons removed, so two runs within
            // the same second get the same path.
            var outputPath = System.IO.Path.Combine(Properties.Settings.Default.ReportsFolder, $"{_reportName}_{DateTime.Now.ToString().Replace(" ", "_").Replace(":", "")}.{extension}");
            
            var report = new Report { ID = rand.Next(), reportName = _reportName, reportFullname = _reportFullName, outputPath = outputPath, reportParam = new ReportParam()};
            report.reportParam.KBKFilterList = GetKBKFilterList();
            report.reportParam.year = years.ToString();
            Properties.Settings.Default.ReportYear = years.ToString();
            // Month captions map to "1".."12" and "За весь год" maps to "", meaning no month; any
            // other text leaves month as ReportParam set it.
            if (months.ToString() == "Январь") { report.reportParam.month = "1"; }
            else if (months.ToString() == "Февраль") { report.reportParam.month = "2"; }
            else if (months.ToString() == "Март") { report.reportParam.month = "3"; }
            else if (months.ToString() == "Апрель") { report.reportParam.month = "4"; }
            else if (months.ToString() == "Май") { report.reportParam.month = "5"; }
            else if (months.ToString() == "Июнь") { report.reportParam.month = "6"; }
            else if (months.ToString() == "Июль") { report.reportParam.month = "7"; }
            else if (months.ToString() == "Август") { report.reportParam.month = "8"; }
            else if (months.ToString() == "Сентябрь") { report.reportParam.month = "9"; }
            else if (months.ToString() == "Октябрь") { report.reportParam.month = "10"; }
            else if (months.ToString() == "Ноябрь") { report.reportParam.month = "11"; }
            else if (months.ToString() == "Декабрь") { report.reportParam.month = "12"; }
            else if (months.ToString() == "За весь год") { report.reportParam.month = ""; }

            Properties.Settings.Default.ReportMonth = months.ToString();
            report.reportParam.KBK = kbk?.ToString();
            report.reportParam.KBKList = kbks.ToString();
            report.reportParam.KBKElementCode = kbke.ToString();
            report.reportParam.OKTMO = oktmo?.ToString();
            report.reportParam.npCode = np.ToString();
            report.reportParam.npStatus = npStatus.ToString();
            report.reportParam.paymentType = pt.ToString();
            report.reportParam.measureUnit = mu.ToString();
            // Reports tagged "dynamic" keep the default reportForm; for others an unrecognised
            // caption also leaves the default.
            if (_reportTag != "dynamic")
            {
                if (rf.ToString() == "ОКТМО") { report.reportParam.reportForm = ReportForm.OKTMO; }
                else if (rf.ToString() == "КБК") { report.reportParam.reportForm = ReportForm.KBK; }
                else if (rf.ToString() == "ОКВЭД") { report.reportParam.reportForm = ReportForm.OKVED; }
                else if (rf.ToString() == "КБК+ОКТМО"){ report.reportParam.reportForm = ReportForm.KBK_OKTMO;}
                else if (rf.ToString() == "ОКТМО+КБК") { report.reportParam.reportForm = ReportForm.OKTMO_KBK; }
                else if (rf.ToString() == "КБК+ОКВЭД") { report.reportParam.reportForm = ReportForm.KBK_OKVED; }
                else if (rf.ToString() == "ОКВЭД+КБК") { report.reportParam.reportForm = ReportForm.OKVED_KBK; }
                else if (rf.ToString() == "ОКВЭД+ОКТМО") { report.reportParam.reportForm = ReportForm.OKVED_OKTMO; }
                else if (rf.ToString() == "ОКТМО+ОКВЭД") { report.reportParam.reportForm = ReportForm.OKTMO_OKVED; }
            }
            report.reportParam.OKVED = okved?.ToString();
            report.reportParam.OKVEDList = okveds?.ToString();
            report.reportParam.isSeparator = isSeparator.ToString();
            report.reportParam.isInteger = isInteger.ToString();
            report.reportParam.isNull = isNull.ToString();
            report.reportParam.budget = budget.ToString();
            report.reportParam.INN = inn.ToString();
            report.reportParam.isKBKGroup = isKBKGroup.ToString();
            
            // The single tree entry rmo_anom4x becomes one of two report names chosen by payment
            // type: "02-Налог" gives rmo_anom41 and "03-Пени и штрафы" gives rmo_anom42; any other
            // type keeps the original name.
            if (report.reportName == "rmo_anom4x")
            {
                if (report.reportParam.paymentType == "02-Налог") 
                {
                    report.reportName = "rmo_anom41";
                }
                if (report.reportParam.paymentType == "03-Пени и штрафы")
                {
                    report.reportName = "rmo_anom42";
                }
            }
            
            // The chosen KBK codes go to exactly one of the two lists: the include list when the
            // ignore check box is off, the ignore list when it is on; the other list stays empty.
            report.reportParam.KBKFilterList = new List<string>();
            var selectedKBKFilter =  mvm.dgv_kbkFilter_Data;

            if (false == mvm.IgnoreKBKCheckBox_IsChecked)
            {
                foreach (KBKFilter item in selectedKBKFilter)
                {
                    report.reportParam.KBKFilterList.Add(item.kod);
                }
            }
            
            report.reportParam.IgnoreKBKFilterList = new List<string>();
            if (mvm.IgnoreKBKCheckBox_IsChecked)
            {
                foreach (KBKFilter item in selectedKBKFilter)
                {
                    report.reportParam.IgnoreKBKFilterList.Add(item.kod);
                }
            }
            // Saves the ReportYear and ReportMonth values set above so they survive a restart.
            Settings.Default.Save();
            return report;
        }
        
        public static List<string> GetKBKFilterList()
        {
            return KBKFilterList;
        }
        
        private void btnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearAllFilters();
        }

        /// <summary>
        /// Runs SetFilters, reloads the KBK list, and only after that resets the search state, so
        /// the grid is pointed back at the freshly loaded full list.
        /// </summary>
        private async void ClearAllFilters()
        {
            SetFilters();
            await FillFilterKBKListAsync();
            ResetFilter();
        }

        /// <summary>
        /// Each checked row is unchecked and then copied, so the new filter row also starts
        /// unchecked. Walking backwards appends rows in reverse list order, and rows already in the
        /// filter grid are not checked, so adding the same code again makes a second row.
        /// </summary>
        private void addkbk_Click(object sender, RoutedEventArgs e)
        {
            for (int i = mvm.dgv_kbkList_Data.Count - 1; i >= 0; i--)
            {
                if (mvm.dgv_kbkList_Data[i].isSelected == true)
                {
                    mvm.dgv_kbkList_Data[i].isSelected = false;
                    mvm.dgv_kbkFilter_Data.Add( new KBKFilter(){isSelected = mvm.dgv_kbkList_Data[i].isSelected, 
                        kod = mvm.dgv_kbkList_Data[i].kod, 
                        naim = mvm.dgv_kbkList_Data[i].naim,
                        year = mvm.dgv_kbkList_Data[i].year});
                }
            }
        }

        private void deletekbk_Click(object sender, RoutedEventArgs e)
        {
            // Removing by index from the end keeps the lower indexes that are still to be visited
            // valid; a forward loop would skip the row that follows each removed one.
            for (int i = mvm.dgv_kbkFilter_Data.Count - 1; i >= 0; i--)
            {
                if (mvm.dgv_kbkFilter_Data[i].isSelected == true)
                {
                    mvm.dgv_kbkFilter_Data.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The query and the list updates both run inside the UI-thread call, so the UI waits for
        /// the database; the new rows are added in one AddRange after the loop, with year left
        /// unset.
        /// </summary>
        private void FillFilterKBKList()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                mvm.dgv_kbkList_Data.Clear();
                mvm.dgv_kbkFilter_Data.Clear();
                DataTable dt = PgSQLWorker.GetFullDictData("kbk_exists", 0);
                List<KBKFilter> list = new List<KBKFilter>();
                foreach (DataRow m in dt.Rows)
                {
                    list.Add(new KBKFilter { kod = m["kod"].ToString(), naim = m["naim"].ToString() });
                }

                mvm.dgv_kbkList_Data.AddRange(list);
            });
        }
        
        private async Task FillFilterKBKListAsync()
        {
            await Task.Run(FillFilterKBKList);
        }
        
        /// <summary>
        /// A leading digit searches codes, anything else searches names, using case-sensitive
        /// substring matching. For example, "182" keeps every row whose kod contains "182".
        /// </summary>
        private void tb_search_kbk_TextChanging(object sender, TextChangingEventArgs e)
        {

            try
            {
                if (tb_search_kbk.Text.Length > 0)
                {
                    IEnumerable<KBKFilter> kbkList;
                    if (char.IsDigit(tb_search_kbk.Text[0]))
                    {
                        kbkList = mvm.dgv_kbkList_Data.Where(i => i.kod.Contains(tb_search_kbk.Text));
                    }
                    else
                    {
                        kbkList = mvm.dgv_kbkList_Data.Where(i => i.naim.Contains(tb_search_kbk.Text));
                    }

                    // The filtered collection is a snapshot holding the same KBKFilter objects, so
                    // checking a row in the filtered view sets isSelected on the matching row of
                    // dgv_kbkList_Data, and addkbk_Click, which reads the full list, sees it.
                    mvm.dgv_kbkList_Data_Filtered = new ObservableCollection<KBKFilter>(kbkList);
                    dgv_kbkList.ItemsSource = mvm.dgv_kbkList_Data_Filtered;
                }
                else
                {
                    // An empty search box shows the full list again; ResetFilter also unchecks the
                    // select-all and ignore check boxes.
                    ResetFilter();
                }    
               
            }
            catch(Exception ex)
            {
                Services.Logger.Error(ex);
            }
            
        }
        
        /// <summary>
        /// Shared by report switching, clearing and empty searches: it points the grid back at the
        /// full list and clears the search text and both check boxes, so the ignore mode has to be
        /// set again after any of these.
        /// </summary>
        private void ResetFilter()
        {
            tb_search_kbk.Text = string.Empty;
            dgv_kbkList.ItemsSource = mvm.dgv_kbkList_Data;
            mvm.SelectAllKBKCheckBox_IsChecked = false;
            mvm.IgnoreKBKCheckBox_IsChecked = false;
        }

        private void toolStripSplitButton1_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the folder does not exist; otherwise the shell opens the folder.
            if (false == Directory.Exists(Properties.Settings.Default.ReportsFolder)) { return; }
            Process.Start(new ProcessStartInfo(Properties.Settings.Default.ReportsFolder) { UseShellExecute = true });            
        }

        private async void toolStripSplitButton2_Click(object sender, RoutedEventArgs e)
        {
            // The Window is never shown; it is created only to reach a StorageProvider for the
            // folder picker.
            var topLevel = new Window();
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = $"Выберите каталог с отчётами",
                AllowMultiple = false
            });
            // A cancelled picker returns null or no folders, and the current folder setting is
            // kept.
            if (folders is null || folders.Count is 0)
                return;
            
            var filepath = folders.FirstOrDefault().Path.LocalPath;
            if(!string.IsNullOrEmpty(filepath))
            {
                ReportsFolderPathLabel.Content = $"Путь к папке с отчётами: " + filepath;
                // The label shows the new path, and the path is passed on with an empty string as
                // the second argument.
                ReportsFolderAndProtokolsFolderSettings(filepath, "");
            }    
        }
    }
}
