/*
 * Event handlers for the reports window. They load reference lists into the shared MainView.mvm
 * collections, keep filter inputs by label when the user switches reports, and turn the current
 * filter rows into a Report. That Report is queued, generated on a background task by the worker
 * chosen by _reportTag, and then opened with the system's default program. Choosing KBK codes
 * moves items from the full KBK grid into a filter grid, with a text search over the full list.
 * The reports and protocols folders are stored in Properties.Settings, and the chosen year and
 * month are saved there on each run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MO_Cross.Entity;
using MO_Cross.Workers.Report;
using MO_Cross.Workers;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using DynamicData;
using Avalonia.Controls.Primitives;
using System.Runtime.InteropServices;
using MO_Cross.Services;

namespace MO_Cross.Views;

public partial class ReportsWindow : Window
{
    /// <summary>
    /// Fills the four lookup collections that filter ComboBoxes bind to. Each one is in its own try
    /// block, so a failure on one list shows a message and is logged while the others still load.
    /// </summary>
    private void LoadDict()
    {
        try
        {
            // Clear, placeholder, load, then overwrite index 0. While the query runs the list
            // shows a loading text, and once it is done the first entry is an empty choice ahead
            // of the loaded values.
            MainView.mvm.KBK_dict_string_Data.Clear();

            // If GetDictinary throws, the overwrite below is skipped, so this loading text stays
            // as the first entry.
            MainView.mvm.KBK_dict_string_Data.Add("...Идёт загрузка КБК...");

            MainView.mvm.KBK_dict_string_Data.AddRange(GetDictinary("KBKFilter"));

            MainView.mvm.KBK_dict_string_Data[0] = "";
        }
        catch (Exception ex)
        {
            // The message box task is discarded rather than awaited, so the next dictionary starts
            // loading without waiting for the user to close the box.
            _ = MsBox.Avalonia.MessageBoxManager
                        .GetMessageBoxStandard("Ошибка получения справочника КБК!", ex.Message, MsBox.Avalonia.Enums.ButtonEnum.Ok, icon: MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            
            Services.Logger.Error(ex);
        };

        try
        {
            MainView.mvm.OKTMO_dict_string_Data.Clear();

            MainView.mvm.OKTMO_dict_string_Data.Add("...Идёт загрузка ОКТМО...");

            MainView.mvm.OKTMO_dict_string_Data.AddRange(GetDictinary("OKTMO"));

            MainView.mvm.OKTMO_dict_string_Data[0] = "";
        }
        catch (Exception ex)
        {
            _ = MsBox.Avalonia.MessageBoxManager
                        .GetMessageBoxStandard("Ошибка получения справочника OKTMO!", ex.Message, MsBox.Avalonia.Enums.ButtonEnum.Ok, icon: MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            
            Services.Logger.Error(ex);
        };
            
        try
        {
            MainView.mvm.OKVED_dict_string_Data.Clear();

            MainView.mvm.OKVED_dict_string_Data.Add("...Идёт загрузка ОКВЭД...");

            MainView.mvm.OKVED_dict_string_Data.AddRange(GetDictinary("OKVED"));

            MainView.mvm.OKVED_dict_string_Data[0] = "";
        }
        catch (Exception ex)
        {
            _ = MsBox.Avalonia.MessageBoxManager
                        .GetMessageBoxStandard("Ошибка получения справочника ОКВЭД!", ex.Message, MsBox.Avalonia.Enums.ButtonEnum.Ok, icon: MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            
            Services.Logger.Error(ex);
        };
        
        // This list gets its empty first entry added directly instead of going through the
        // placeholder step.
        try
        {
            MainView.mvm.OKVEDList_dict_string_Data.Clear();
            
            MainView.mvm.OKVEDList_dict_string_Data.Add("");

            MainView.mvm.OKVEDList_dict_string_Data.AddRange(GetDictinary("OKVEDList"));
        }
        catch (Exception ex)
        {
            _ = MsBox.Avalonia.MessageBoxManager
                        .GetMessageBoxStandard("Ошибка получения справочника ОКВЭД!", ex.Message, MsBox.Avalonia.Enums.ButtonEnum.Ok, icon: MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();

            Services.Logger.Error(ex);
        };
    }

    /// <summary>
    /// Returns the first column of every row that PgSQLWorker.GetDictData gives for this dictionary
    /// name, as strings. The second argument is always 2024 here, whatever year is chosen in the
    /// filters. A DBNull cell becomes an empty string.
    /// </summary>
    private List<string> GetDictinary(string name)
    {
        return PgSQLWorker.GetDictData(name, 2024).AsEnumerable().Select(x => x[0].ToString()).ToList();
    }

    /// <summary>
    /// Runs when a tree node is picked. Nodes without a Tag are ignored and leave the current
    /// report in place. The current inputs are saved before SetFilters rebuilds ReportFilters, and
    /// then loaded back by label. A filter with the same label therefore keeps its value across
    /// reports.
    /// </summary>
    private void trReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (trReports.SelectedItem == null || ((HeaderedItemsControl)trReports.SelectedItem).Tag == null)
        {
            return;
        }

        SaveFilterValues();

        lblReportName.Content = ((HeaderedItemsControl)trReports.SelectedItem).Header.ToString();

        _reportTag = ((HeaderedItemsControl)trReports.SelectedItem).Tag.ToString();

        // The node's Name becomes _reportName, which later sets the output file name, the file
        // extension and the report name sent to the worker.
        _reportName = ((TreeViewItem)trReports.SelectedItem).Name.ToString();

        _reportFullName = ((HeaderedItemsControl)trReports.SelectedItem).Header.ToString();

        SetFilters();

        // Each report switch empties the chosen KBK codes, so they never carry over to another
        // report.
        MainView.mvm.dgv_kbkFilter_Data.Clear();

        // Clears the search box and points the KBK grid back at the full list.
        ResetFilter();

        LoadFilterValues();
    }

    /// <summary>
    /// Closing is cancelled and the window is only hidden. The instance, with its saved filter
    /// values and registered reports, stays alive for the next time it is shown.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        e.Cancel = true;
        IsVisible = false;
    }

    private void btnRunReport_Click(object sender, EventArgs e)
    {
        // The button stays disabled until the completion callback below runs, so only one run from
        // this window can be in progress.
        btnRunReport.IsEnabled = false;

        // The Report is built, and the year and month settings are saved, even when no report is
        // selected and the method returns just below.
        Report report = FillReportFilterChoise();

        if (trReports.SelectedItem == null)
        {
            btnRunReport.IsEnabled = true;
            return;
        }

        // The report is shown in the shared queue before generation starts.
        MainView.mvm.ReportsQueue.Add(AddReportToQueue(report));

        // A cold task with LongRunning. It gets its own thread, and the worker's async call is
        // blocked on with Wait there.
        Task task = new Task(() =>
        {
            try
            {
                // The report is registered under its random ID before generation. If this Add
                // throws, the exception is logged and no worker runs, but the completion callback
                // still fires.
                _reports.Add(report.ID, report);

                // The tag values are distinct, so at most one branch runs. A tag not listed here
                // generates nothing, and only the open step below runs.
                if (_reportTag == "oktmo")
                {
                    // Wait keeps this thread until generation ends, so the callback only fires
                    // after the worker returns. A worker exception arrives wrapped in an
                    // AggregateException and is logged below.
                    ReportWorker.GenerateReportAsync(report).Wait();
                }

                if (_reportTag == "dynamic")
                {
                    DynamicReportWorker.GenerateReportAsync(report).Wait();
                }

                if (_reportTag == "okved")
                {
                    OKVEDReportWorker.GenerateReportAsync(report).Wait();
                }

                if (_reportTag == "budget")
                {
                    BudgetReportWorker.GenerateReportAsync(report).Wait();
                }

                if (_reportTag == "system")
                {
                    SystemReportWorker.GenerateReportAsync(report).Wait();
                }

                if (_reportTag == "debt")
                {
                    DebtReportWorker.GenerateReportAsync(report).Wait();
                }

                if (_reportTag == "enp")
                {
                    EnpReportWorker.GenerateReportAsync(report).Wait();
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }, TaskCreationOptions.LongRunning);

        // The awaiter callback resumes on the captured context, which is the UI thread when this
        // runs from the click, so re-enabling the button here is allowed. It runs whether
        // generation succeeded or failed.
        task.GetAwaiter().OnCompleted(() =>
        {
            try
            {
                // UseShellExecute opens the file with the program the OS links to its extension.
                // If no file was written, Process.Start throws and the error is only logged.
                ProcessStartInfo psi = new ProcessStartInfo(report.outputPath)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }

            // This sleep runs on the UI thread and blocks it for 100 ms before the shared token
            // source is cancelled. The ?. skips the cancel when no source is set.
            Thread.Sleep(100);
            _cancellationTokenSource?.Cancel();

            btnRunReport.IsEnabled = true;
        });

        // The task was made with new Task and does not run until Start is called. Without this
        // call the button would stay disabled for good.
        task.Start();
    }

    /// <summary>
    /// Each filter row is a ListBoxItem whose Grid holds the caption Label at child 0 and the input
    /// at child 1. Returns the selected item's text for a ComboBox or the text of a TextBox, from
    /// the first row whose caption equals name. Returns "" when no row matches, and null when the
    /// matching combo has no selection.
    /// </summary>
    private string GetFilterValueByName(string name)
    {
        foreach (ListBoxItem item in MainView.mvm.ReportFilters)
        {
            // Rows with a null caption are skipped and can never match.
            string chk = ((Label)((Grid)item.Content).Children[0]).Content?.ToString();

            if (chk != null)
            {
                Control con = ((Grid)item.Content).Children[1];

                string res = "";

                if (con is ComboBox)
                {
                    res = ((ComboBox)((Grid)item.Content).Children[1]).SelectedItem?.ToString();
                }
                else if (con is TextBox)
                {
                    res = ((TextBox)((Grid)item.Content).Children[1]).Text;
                }

                // The value is read for every row, but it is only returned once the caption
                // matches.
                if (name == chk)
                {
                    return res;
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Same row layout as GetFilterValueByName, but it returns the ComboBox SelectedIndex: -1 when
    /// nothing is selected, 0 for a TextBox row, and 0 when no caption matches.
    /// </summary>
    private int GetFilterSelectedIndexByName(string name)
    {
        foreach (ListBoxItem item in MainView.mvm.ReportFilters)
        {
            string chk = ((Label)((Grid)item.Content).Children[0]).Content?.ToString();

            if (chk != null)
            {
                Control con = ((Grid)item.Content).Children[1];

                int res = 0;

                if (con is ComboBox)
                {
                    res = ((ComboBox)((Grid)item.Content).Children[1]).SelectedIndex;
                }

                if (name == chk)
                {
                    return res;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Copies the current inputs into _reportFiltersValues, keyed by caption. TextBoxes are stored
    /// as text and ComboBoxes as their index in string form, so "3" means the fourth item. Other
    /// control types are not stored.
    /// </summary>
    private void SaveFilterValues()
    {
        foreach (ListBoxItem item in MainView.mvm.ReportFilters)
        {
            string chk = ((Label)((Grid)item.Content).Children[0]).Content?.ToString();
            Control con = ((Grid)item.Content).Children[1];

            if (con is TextBox)
            {
                if (_reportFiltersValues.ContainsKey(chk))
                {
                    _reportFiltersValues[chk] = GetFilterValueByName(chk);
                }
                else
                {
                    _reportFiltersValues.Add(chk, GetFilterValueByName(chk));
                }
            }
            else if (con is ComboBox)
            {
                if (_reportFiltersValues.ContainsKey(chk))
                {
                    _reportFiltersValues[chk] = GetFilterSelectedIndexByName(chk).ToString();
                }
                else
                {
                    _reportFiltersValues.Add(chk, GetFilterSelectedIndexByName(chk).ToString());
                }
            }
        }
    }

    /// <summary>
    /// Undoes SaveFilterValues on the rebuilt rows. Only captions that were saved earlier are
    /// touched, and the rest keep the values SetFilters gave them.
    /// </summary>
    private void LoadFilterValues()
    {
        if (_reportFiltersValues.Count == 0 || MainView.mvm.ReportFilters.Count == 0)
        {
            return;
        }

        foreach (ListBoxItem item in MainView.mvm.ReportFilters)
        {
            string chk = ((Label)((Grid)item.Content).Children[0]).Content?.ToString();
            Control con = ((Grid)item.Content).Children[1];

            if (con is TextBox)
            {
                if (_reportFiltersValues.ContainsKey(chk))
                {
                    ((TextBox)((Grid)item.Content).Children[1]).Text = _reportFiltersValues[chk];
                }
            }
            else if (con is ComboBox)
            {
                // The stored string goes back to an int index. It is an index, not the item text,
                // so the same caption with a different item list selects whatever item sits at
                // that position.
                if (_reportFiltersValues.ContainsKey(chk))
                {
                    ((ComboBox)((Grid)item.Content).Children[1]).SelectedIndex = Convert.ToInt32(_reportFiltersValues[chk]);
                }
            }
        }
    }

    /// <summary>
    /// Reads every known filter by its caption text. A caption missing from the current report
    /// gives "", so one method serves all report types. The captions must match the Label texts
    /// that SetFilters creates exactly.
    /// </summary>
    private Report FillReportFilterChoise()
    {
        var year = GetFilterValueByName("Год");
        var month = GetFilterValueByName("Месяц");
        var KBK = GetFilterValueByName("КБК");
        var KBKList = GetFilterValueByName("Список налогов");
        var KBKElementCode = GetFilterValueByName("Код элемента доходов КБК(12-13зн.КБК)");
        var OKTMO = GetFilterValueByName("ОКТМО");
        var npCode = GetFilterValueByName("Код Н/П");
        var npStatus = GetFilterValueByName("Статус Н/П");
        var PaymentType = GetFilterValueByName("Вид платежа");
        var MeasureUnit = GetFilterValueByName("Ед. измерения");
        var reportForm = GetFilterValueByName("Вид форма");
        var OKVED = GetFilterValueByName("ОКВЭД");
        var OKVEDList = GetFilterValueByName("Список ОКВЭД");
        var isSeparator = GetFilterValueByName("Разделитель чисел");
        var isInteger = GetFilterValueByName("Целое число");
        var isNull = GetFilterValueByName("Нулевые строки");
        var budget = GetFilterValueByName("Бюджеты");
        var isKBKGroup = GetFilterValueByName("Группировка по группе доходов(8 знаков КБК)");
        var INN = GetFilterValueByName("ИНН");

        // Three report names get the legacy xls extension, and all others get xlsx.
        string fileExtension = "xlsx";

        if (_reportName == "mo_Din_mes_oktmo" || _reportName == "mo_din_kv_oktmo" || _reportName == "mo_din_nedoimka")
        {
            fileExtension = "xls";
        }

        string reportsfolder = Properties.Settings.Default.ReportsFolder;

        // The name is the report name plus DateTime.Now in the current culture's format, with
        // spaces turned into underscores and colons removed. For example "… 14:05:09" becomes
        // "…_140509".
        string filename = Path.Combine(reportsfolder, $"{_reportName}_{DateTime.Now.ToString().Replace(" ", "_").Replace(":", "")}.{fileExtension}");

        Report rpt = new Report()
        {
            ID = rand.Next(),
            reportName = _reportName,
            reportFullname = _reportFullName,
            outputPath = filename,
            reportParam = new ReportParam()
        };

        rpt.reportParam.KBKFilterList = GetKBKFilterList();

        rpt.reportParam.year = year.ToString();

        // The year and month are also written into settings, which are saved at the end of this
        // method.
        Properties.Settings.Default.ReportYear = year.ToString();

        // Month names map to "1" to "12", and "За весь год" maps to "", meaning the whole year.
        // Any other text, including "", leaves month at its ReportParam default.
        if (month.ToString().Equals("Январь"))
        {
            rpt.reportParam.month = "1";
        }
        else if (month.ToString().Equals("Февраль"))
        {
            rpt.reportParam.month = "2";
        }
        else if (month.ToString().Equals("Март"))
        {
            rpt.reportParam.month = "3";
        }
        else if (month.ToString().Equals("Апрель"))
        {
            rpt.reportParam.month = "4";
        }
        else if (month.ToString().Equals("Май"))
        {
            rpt.reportParam.month = "5";
        }
        else if (month.ToString().Equals("Июнь"))
        {
            rpt.reportParam.month = "6";
        }
        else if (month.ToString().Equals("Июль"))
        {
            rpt.reportParam.month = "7";
        }
        else if (month.ToString().Equals("Август"))
        {
            rpt.reportParam.month = "8";
        }
        else if (month.ToString().Equals("Сентябрь"))
        {
            rpt.reportParam.month = "9";
        }
        else if (month.ToString().Equals("Октябрь"))
        {
            rpt.reportParam.month = "10";
        }
        else if (month.ToString().Equals("Ноябрь"))
        {
            rpt.reportParam.month = "11";
        }
        else if (month.ToString().Equals("Декабрь"))
        {
            rpt.reportParam.month = "12";
        }
        else if (month.ToString().Equals("За весь год"))
        {
            rpt.reportParam.month = "";
        }

        Properties.Settings.Default.ReportMonth = month.ToString();

        // KBK, OKTMO, OKVED and OKVEDList keep null when the combo has no selection. The other
        // fields call ToString directly.
        rpt.reportParam.KBK = KBK != null ? KBK.ToString() : null;

        rpt.reportParam.KBKList = KBKList.ToString();

        rpt.reportParam.KBKElementCode = KBKElementCode.ToString();

        rpt.reportParam.OKTMO = OKTMO != null ? OKTMO.ToString() : null;

        rpt.reportParam.npCode = npCode.ToString();

        rpt.reportParam.npStatus = npStatus.ToString();

        rpt.reportParam.paymentType = PaymentType.ToString();

        rpt.reportParam.measureUnit = MeasureUnit.ToString();

        // Dynamic reports get no reportForm. For the others, the caption text maps to a ReportForm
        // member, and text that matches none leaves the default.
        if (_reportTag != "dynamic")
        {
            if (reportForm.ToString().Equals("ОКТМО"))
            {
                rpt.reportParam.reportForm = ReportForm.OKTMO;
            }
            else if (reportForm.ToString().Equals("КБК"))
            {
                rpt.reportParam.reportForm = ReportForm.KBK;
            }
            else if (reportForm.ToString().Equals("ОКВЭД"))
            {
                rpt.reportParam.reportForm = ReportForm.OKVED;
            }
            else if (reportForm.ToString().Equals("КБК+ОКТМО"))
            {
                rpt.reportParam.reportForm = ReportForm.KBK_OKTMO;
            }
            else if (reportForm.ToString().Equals("ОКТМО+КБК"))
            {
                rpt.reportParam.reportForm = ReportForm.OKTMO_KBK;
            }
            else if (reportForm.ToString().Equals("КБК+ОКВЭД"))
            {
                rpt.reportParam.reportForm = ReportForm.KBK_OKVED;
            }
            else if (reportForm.ToString().Equals("ОКВЭД+КБК"))
            {
                rpt.reportParam.reportForm = ReportForm.OKVED_KBK;
            }
            else if (reportForm.ToString().Equals("ОКВЭД+ОКТМО"))
            {
                rpt.reportParam.reportForm = ReportForm.OKVED_OKTMO;
            }
            else if (reportForm.ToString().Equals("ОКТМО+ОКВЭД"))
            {
                rpt.reportParam.reportForm = ReportForm.OKTMO_OKVED;
            }
        }

        rpt.reportParam.OKVED = OKVED != null ? OKVED.ToString() : null;

        rpt.reportParam.OKVEDList = OKVEDList != null ? OKVEDList.ToString() : null;

        rpt.reportParam.isSeparator = isSeparator.ToString();

        rpt.reportParam.isInteger = isInteger.ToString();

        rpt.reportParam.isNull = isNull.ToString();

        rpt.reportParam.budget = budget.ToString();

        rpt.reportParam.INN = INN.ToString();

        rpt.reportParam.isKBKGroup = isKBKGroup.ToString();



        // Payment type "02-Налог" turns the generic name into rmo_anom41 and "03-Пени и штрафы"
        // into rmo_anom42. Any other payment type keeps rmo_anom4x. Only the Report is renamed;
        // _reportName and the file name keep the generic name.
        if (rpt.reportName == "rmo_anom4x") //меняет rmo_anom4x на нужный отчёт в зависимости от вида платежа
        {
            if (rpt.reportParam.paymentType == "02-Налог")
            {
                rpt.reportName = "rmo_anom41";
            }

            if (rpt.reportParam.paymentType == "03-Пени и штрафы")
            {
                rpt.reportName = "rmo_anom42";
            }
        }

        // The final KBK filter is the codes in the chosen-codes grid, in grid order, and it
        // replaces the list set above. The ignore list is always sent empty.
        rpt.reportParam.KBKFilterList = new List<string>();

        foreach (KBKFilter item in MainView.mvm.dgv_kbkFilter_Data)
        {
            rpt.reportParam.KBKFilterList.Add(item.kod);
        }

        rpt.reportParam.IgnoreKBKFilterList = new List<string>();

        Properties.Settings.Default.Save();

        return rpt;
    }

    /// <summary>
    /// Returns the static KBKFilterList itself, so every caller shares one list instance.
    /// </summary>
    public static List<string> GetKBKFilterList()
    {
        return KBKFilterList;
    }

    private void btnClearFilter_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ClearAllFilters();
    }

    /// <summary>
    /// async void, so the click handler returns right away. The order matters. SetFilters rebuilds
    /// the rows, then the KBK list is reloaded from the database, which also empties the chosen
    /// codes. ResetFilter then points the grid at the newly filled full list.
    /// </summary>
    private async void ClearAllFilters()
    {
        SetFilters();

        await FillFilterKBKListAsync();

        ResetFilter();
    }

    /// <summary>
    /// Copies every selected entry from the full list into the chosen codes and clears its
    /// isSelected flag. Items stay in the full list, so adding the same code twice makes a
    /// duplicate. Walking backwards appends the picks in reverse list order.
    /// </summary>
    private void addkbk_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        for (var i = MainView.mvm.dgv_kbkList_Data.Count - 1; i >= 0; i--)
        {
            // The filtered grid holds these same KBKFilter objects, so ticks made while a search
            // is active are seen here.
            if (MainView.mvm.dgv_kbkList_Data[i].isSelected)
            {
                MainView.mvm.dgv_kbkList_Data[i].isSelected = false;

                MainView.mvm.dgv_kbkFilter_Data.Add(MainView.mvm.dgv_kbkList_Data[i]);
            }
        }
    }

    /// <summary>
    /// Walks from the end so that RemoveAt does not shift entries not yet checked.
    /// </summary>
    private void deletekbk_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        for (var i = MainView.mvm.dgv_kbkFilter_Data.Count - 1; i >= 0; i--)
        {
            if (MainView.mvm.dgv_kbkFilter_Data[i].isSelected)
            {
                MainView.mvm.dgv_kbkFilter_Data.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The query and both collection updates all run inside Dispatcher.UIThread.Invoke, because the
    /// bound collections must be changed on the UI thread. The calling thread waits until it
    /// finishes. The local KBKFilterList hides the static field of the same name and is a separate
    /// list.
    /// </summary>
    private void FillFilterKBKList()
    {
        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            MainView.mvm.dgv_kbkList_Data.Clear();

            MainView.mvm.dgv_kbkFilter_Data.Clear();

            List<KBKFilter> KBKFilterList = new List<KBKFilter>();

            DataTable dt = PgSQLWorker.GetFullDictData("kbk_exists", 0);

            foreach (DataRow row in dt.Rows)
            {
                KBKFilterList.Add(new KBKFilter
                {
                    kod = row["kod"].ToString(),
                    naim = row["naim"].ToString()
                });
            }

            MainView.mvm.dgv_kbkList_Data.AddRange(KBKFilterList);
        });
    }

    /// <summary>
    /// Runs FillFilterKBKList on a pool thread so that ClearAllFilters can await it.
    /// </summary>
    private async Task FillFilterKBKListAsync()
    {
        await Task.Run(FillFilterKBKList);
    }

    /// <summary>
    /// If the text starts with a digit, it matches codes by substring, so "182" finds every code
    /// containing 182. Otherwise it matches names by a case-sensitive substring. Empty text
    /// restores the full list.
    /// </summary>
    private void tb_search_kbk_TextChanging(object sender, TextChangingEventArgs e) 
    {
        try 
        {
            if (tb_search_kbk.Text.Length > 0) 
            {
                IEnumerable<KBKFilter> result;

                if (Char.IsDigit(tb_search_kbk.Text[0])) 
                {
                    result = MainView.mvm.dgv_kbkList_Data.Where(i => i.kod.Contains(tb_search_kbk.Text));
                }
                else 
                {
                    result = MainView.mvm.dgv_kbkList_Data.Where(i => i.naim.Contains(tb_search_kbk.Text));
                }

                // The filtered view is a new snapshot, so later changes to the full list only show
                // after the text changes again. Exceptions, such as a null code or name, are
                // logged and the grid keeps its previous source.
                MainView.mvm.dgv_kbkList_Data_Filtered = new ObservableCollection<KBKFilter>(result);

                dgv_kbkList.ItemsSource = MainView.mvm.dgv_kbkList_Data_Filtered;
            }
            else 
            {
                ResetFilter();
            }
        }
        catch (Exception ex) 
        {
            Services.Logger.Error(ex);
        }
    }

    /// <summary>
    /// Empties the search box and binds the grid back to the full list, throwing away any filtered
    /// snapshot.
    /// </summary>
    private void ResetFilter()
    {
        tb_search_kbk.Text = string.Empty;

        dgv_kbkList.ItemsSource = MainView.mvm.dgv_kbkList_Data;
    }

    /// <summary>
    /// Opens the reports folder in the system file browser, and does nothing when the folder does
    /// not exist.
    /// </summary>
    private void toolStripSplitButton1_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!Directory.Exists(Properties.Settings.Default.ReportsFolder))
        {
            return;
        }

        ProcessStartInfo psi = new ProcessStartInfo(Properties.Settings.Default.ReportsFolder)
        {
            UseShellExecute = true
        };

        Process.Start(psi);
    }


    private async void toolStripSplitButton2_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A new, unshown Window is created only to reach a StorageProvider for the folder picker.
        var topLevel = new Window();
        var options = new FolderPickerOpenOptions
        {
            Title = "Выберите каталог с отчётами",
            AllowMultiple = false,
        };
        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
        if (folders == null || folders.Count == 0)
        {
            return;
        }

        // Only the first picked folder is used, through its local file-system path.
        string? currFolder = folders.FirstOrDefault().Path.LocalPath;

        if (!string.IsNullOrEmpty(currFolder))
        {
            ReportsFolderPathLabel.Content = "Путь к папке с отчётами: " + currFolder;

            // The empty second argument leaves the protocols folder setting unchanged.
            ReportsFolderAndProtokolsFolderSettings(currFolder, "");
        }
    }

    /// <summary>
    /// For each non-empty path, creates the directory if it is missing and stores the path in
    /// settings. An empty argument leaves that setting as it was. Settings are saved even when both
    /// arguments are empty.
    /// </summary>
    public void ReportsFolderAndProtokolsFolderSettings(string folder, string folder2)
    {
        if (!string.IsNullOrEmpty(folder))
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            Properties.Settings.Default.ReportsFolder = !string.IsNullOrEmpty(folder) ? folder : Properties.Settings.Default.ReportsFolder;
        }

        if (!string.IsNullOrEmpty(folder2))
        {
            if (!Directory.Exists(folder2))
            {
                Directory.CreateDirectory(folder2);
            }

            Properties.Settings.Default.ProtokolsFolder = !string.IsNullOrEmpty(folder2) ? folder2 : Properties.Settings.Default.ProtokolsFolder;
        }

        

        Properties.Settings.Default.Save();
    }
}
