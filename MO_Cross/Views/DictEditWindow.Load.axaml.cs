/*
 * Loads reference dictionaries into the database and edits them from the dictionary window. A
 * chosen file goes through BindData, which parses it for the dictionary code held in the dict
 * field and checks its column count. BindData then converts the table with FileWorker,
 * bulk-inserts it with PgSQLWorker and calls FillDict. btnAutoLoadData_Click compares the database
 * version date with the date published on the source site and starts a background download,
 * recording the code and date in downloadVersion. The combo boxes set dict and the year, grid
 * selection is mirrored into the shared MainView.mvm view model, and btnDelete_Click reads that
 * model's index list to build quoted key lists for PgSQLWorker's Modify calls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.Data;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MO_Cross.Services;
using DynamicData;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using Avalonia.Input;
using System.Threading.Tasks;
using MO_Cross.Entity;
using MsBox.Avalonia.Enums;
using Npgsql;
using System.IO;

namespace MO_Cross.Views
{
    public partial class DictEditWindow : Window
    {

        /// <summary>
        /// Loads a file for the dictionary named in the dict field, taking the KBK year from the
        /// year combo box. It returns without doing anything when dict or the path is null or
        /// empty. Any exception from parsing, converting or inserting is logged and shown to the
        /// user instead of propagating.
        /// </summary>
        private void BindData(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(dict) || string.IsNullOrEmpty(filePath))
                    return;

                // ParseDictinaryFile gets the dictionary code as well as the path, so the layout
                // of dt depends on dict; every converter below assumes dt already has that
                // dictionary's columns.
                var dt =  FileWorker.ParseDictinaryFile(filePath, dict);

                // A table with the wrong column count stops here before any insert, so nothing
                // from a rejected file reaches the database; the user is shown the expected file
                // parameters instead.
                if (!CheckDictionaryData(dt))
                {
                    DictInfoShow();
                    return;
                }

                // Each dictionary code has its own converter and bulk insert. Since dict holds one
                // value, at most one branch runs; an unknown code inserts nothing but still
                // reaches FillDict.
                if (dict == "okved")
                {
                    PgSQLWorker.BulkInsertOKVED(FileWorker.ConvertOKVEDDataTable(dt));
                }
                if (dict == "oktmo")
                {
                    PgSQLWorker.BulkInsertOKTMO(FileWorker.ConvertOKTMODataTable(dt));
                }
                if (dict == "kbk")
                {

                    // The selected year is read through Dispatcher.UIThread.Invoke, which runs the
                    // lambda on the UI thread and waits for it, so this overload can read the
                    // combo box when called from another thread. The value is also written back to
                    // the cmbYearNow field.
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        cmbYearNow = ((ComboBoxItem)cmbYear.SelectedItem).Content.ToString();
                    });
                    // Convert.ToInt32 throws FormatException when the combo item text is not a
                    // whole number, which ends in the catch block below with nothing inserted.
                    PgSQLWorker.BulkInsertKBK(FileWorker.ConvertKBKDataTable(dt, Convert.ToInt32(cmbYearNow)));

                    PgSQLWorker.UpdateKbkList();
                }
                if (dict == "okved_list")
                {
                    PgSQLWorker.BulkInsertOKVEDList(FileWorker.ConvertOKVEDListDataTable(dt));
                }
                if (dict == "fed_budget")
                {
                    // The budget branches use the cmbYearNow field as it was last stored, either
                    // by cmbYear_SelectionChanged or by the KBK branch above; they do not read the
                    // combo box themselves.
                    PgSQLWorker.BulkInsertFedBudget(FileWorker.ConvertFedBudgetDataTable(dt), Convert.ToInt32(cmbYearNow));
                }
                if (dict == "reg_budget")
                {
                    PgSQLWorker.BulkInsertRegBudget(FileWorker.ConvertRegBudgetDataTable(dt), Convert.ToInt32(cmbYearNow));
                }

                // FillDict is reached only after a successful insert; the early returns and the
                // catch block skip it.
                FillDict();
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("", $"Ошибка загрузки справочника: {ex.Message}",
                      ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
                return;
            }
        }

        /// <summary>
        /// Same flow as the other overload, but the year arrives as a parameter that hides the
        /// cmbYearNow field. No control is touched, and the KBK, federal and regional budget
        /// branches all convert this text.
        /// </summary>
        private void BindData(string filePath, string cmbYearNow)
        {
            try
            {
                if (string.IsNullOrEmpty(dict) || string.IsNullOrEmpty(filePath))
                    return;

                var dt = FileWorker.ParseDictinaryFile(filePath, dict);

                if (!CheckDictionaryData(dt))
                {
                    DictInfoShow();
                    return;
                }

                if (dict == "okved")
                {
                    PgSQLWorker.BulkInsertOKVED(FileWorker.ConvertOKVEDDataTable(dt));
                }
                if (dict == "oktmo")
                {
                    PgSQLWorker.BulkInsertOKTMO(FileWorker.ConvertOKTMODataTable(dt));
                }
                if (dict == "kbk")
                {
                    // A non-numeric year string makes Convert.ToInt32 throw, which is logged and
                    // shown by the catch below.
                    PgSQLWorker.BulkInsertKBK(FileWorker.ConvertKBKDataTable(dt, Convert.ToInt32(cmbYearNow)));

                    PgSQLWorker.UpdateKbkList();
                }
                if (dict == "okved_list")
                {
                    PgSQLWorker.BulkInsertOKVEDList(FileWorker.ConvertOKVEDListDataTable(dt));
                }
                if (dict == "fed_budget")
                {
                    PgSQLWorker.BulkInsertFedBudget(FileWorker.ConvertFedBudgetDataTable(dt), Convert.ToInt32(cmbYearNow));
                }
                if (dict == "reg_budget")
                {
                    PgSQLWorker.BulkInsertRegBudget(FileWorker.ConvertRegBudgetDataTable(dt), Convert.ToInt32(cmbYearNow));
                }

                FillDict();
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("", $"Ошибка загрузки справочника: {ex.Message}",
                      ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
                return;
            }
        }

        /// <summary>
        /// Only okved, oktmo and kbk have a required column count (3, 13 and 12); every other code
        /// passes. Example: an OKTMO file parsed into 12 columns returns false, while the same 12
        /// columns pass when dict is kbk.
        /// </summary>
        private bool CheckDictionaryData(DataTable dt)
        {
            if (dict == "okved" && dt.Columns.Count != 3)
                return false;
            if (dict == "oktmo" && dt.Columns.Count != 13)
                return false;
            if (dict == "kbk" && dt.Columns.Count != 12)
                return false;

            return true;
        }

        /// <summary>
        /// Builds a message giving the name, source, format, encoding and delimiter expected for
        /// the current dictionary, and returns the button the user pressed. Codes other than okved,
        /// oktmo and kbk leave all five fields blank in the message.
        /// </summary>
        private async Task<ButtonResult> DictInfoShow()
        {
            string dictName = "";
            string dictSource = "";
            string dictFormat = "";
            string dictCoding = "";
            string dictDelim = "";
            if (dict == "okved")
            {
                dictName = "ОКВЭД";
                dictSource = "https://rosstat.gov.ru/opendata/7708234640-okvedva";
                dictFormat = "csv";
                dictCoding = "Windows-1251";
                dictDelim = ";";
            }
            if (dict == "oktmo")
            {
                dictName = "ОКТМО";
                dictSource = "https://rosstat.gov.ru/opendata/7708234640-oktmo";
                dictFormat = "csv";
                dictCoding = "Windows-1251";
                dictDelim = ";";
            }
            if (dict == "kbk")
            {
                dictName = "КБК";
                dictSource = "https://nalogypro.ru/dictionaries";
                dictFormat = "txt";
                dictCoding = "OEM-866";
                dictDelim = "|";
            }

            string info = $"Справочник не прошёл форматно-логический контроль!\n" +
                $"Убедитесь, что файл соответствует следующим параметрам:\n" +
                $"Наименование справочника: {dictName}\n" +
                $"Источник: {dictSource}\n" +
                $"Формат: {dictFormat}\n" +
                $"Кодировка: {dictCoding}\n" +
                $"Разделитель: {dictDelim}\n";

            return await MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("", info,
            ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
        }

        /// <summary>
        /// Collects the keys of the selected rows and passes them, together with a full record
        /// copied from the first selected row, to the matching PgSQLWorker Modify method with the
        /// constant 2. It then calls FillDict.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(dict))
            {
                return;
            }

            List<string> oktmos = new List<string>();
            List<string>? kodes_lst = new List<string>();

            // Key lists are built only when more than one grid row is selected. With a single
            // selection both lists stay empty, and only the record built from SelectedDGIndexes[0]
            // identifies the row.
            if (dgvDict.SelectedItems.Count > 1) 
            {
                // SelectedDGIndexes holds positions in the view model's data list, filled by
                // dgvDict_SelectionChanged, so each index i picks a row of the *_dict_Data list
                // for the current dictionary.
                foreach (int i in MainView.mvm.SelectedDGIndexes)
                {
                    if (dict == "kbk")
                    {
                        // QuoteLiteral wraps each key in single quotes and doubles any quote
                        // inside it, so a key it's is added as 'it''s'.
                        kodes_lst.Add(QuoteLiteral(MainView.mvm.KBK_dict_Data[i].kod));
                    }
                    else if (dict == "oktmo")
                    {
                        kodes_lst.Add(QuoteLiteral(MainView.mvm.OKTMO_dict_Data[i].kod));
                    }
                    else if (dict == "okved")
                    {
                        kodes_lst.Add(QuoteLiteral(MainView.mvm.OKVED_dict_Data[i].kod));
                    }
                    else if (dict == "okved_list")
                    {
                        kodes_lst.Add(QuoteLiteral(MainView.mvm.OKVEDList_dict_Data[i].OKVED));
                    }
                    else if (dict == "fed_budget")
                    {
                        kodes_lst.Add(QuoteLiteral(MainView.mvm.FedBudget_dict_Data[i].KOD));
                    }
                    else if (dict == "reg_budget")
                    {
                        // For the regional budget the code and OKTMO are added in the same step,
                        // so kodes_lst[k] and oktmos[k] always come from the same row.
                        kodes_lst.Add(QuoteLiteral(MainView.mvm.RegBudget_dict_Data[i].KOD));
                        oktmos.Add(QuoteLiteral(MainView.mvm.RegBudget_dict_Data[i].OKTMO));
                    }
                }
            }

            // These branches read SelectedDGIndexes[0], so they need at least one entry in the
            // index list. Dictionaries without a branch here only get the FillDict call.
            if (dict == "okved_list")
            {
                PgSQLWorker.ModifyOKVEDList(new OKVEDList
                {
                    name_str = MainView.mvm.OKVEDList_dict_Data[MainView.mvm.SelectedDGIndexes[0]].name_str,
                    OKVED = MainView.mvm.OKVEDList_dict_Data[MainView.mvm.SelectedDGIndexes[0]].OKVED,
                    nachalo = MainView.mvm.OKVEDList_dict_Data[MainView.mvm.SelectedDGIndexes[0]].nachalo,
                    konec = MainView.mvm.OKVEDList_dict_Data[MainView.mvm.SelectedDGIndexes[0]].konec
                }, 2, kodes_lst);
            }
            if (dict == "fed_budget")
            {
                // Here the year is parsed straight from the cmbYear text rather than taken from
                // cmbYearNow.
                PgSQLWorker.ModifyFedBudget(new FedBudget
                {
                    KOD = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].KOD,
                    NAIM = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].NAIM,
                    FED_BUD = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].FED_BUD,
                    REG_BUD = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].REG_BUD,
                    BUD_M_MR = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_MR,
                    BUD_M_P = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_P,
                    BUD_M_GO = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_GO,
                    BUD_M_DOP = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_DOP,
                    BUD_DR_REG = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_DR_REG,
                    BUD_FFOMS = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_FFOMS,
                    BUD_TFOMS = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_TFOMS,
                    BUD_FSS = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_FSS,
                    BUD_PFR = MainView.mvm.FedBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_PFR
                },
                    2, Convert.ToInt32(((ComboBoxItem)cmbYear.SelectedItem).Content.ToString()),
                    false, kodes_lst);
            }
            if (dict == "reg_budget")
            {
                PgSQLWorker.ModifyRegBudget(new RegBudget
                {
                    OKATO = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].OKATO,
                    KOD = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].KOD,
                    NAIM = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].NAIM,
                    REG_BUD = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].REG_BUD,
                    BUD_M_MR = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_MR,
                    BUD_M_P = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_P,
                    BUD_M_GO = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_GO,
                    BUD_M_DOP = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_M_DOP,
                    BUD_DR_REG = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_DR_REG,
                    BUD_FFOMS = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_FFOMS,
                    BUD_TFOMS = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_TFOMS,
                    BUD_FSS = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_FSS,
                    BUD_PFR = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].BUD_PFR,
                    OKTMO = MainView.mvm.RegBudget_dict_Data[MainView.mvm.SelectedDGIndexes[0]].OKTMO
                },
                    2, Convert.ToInt32(((ComboBoxItem)cmbYear.SelectedItem).Content.ToString()),
                    false, kodes_lst, oktmos);
            }
            FillDict();
        }

        /// <summary>
        /// Produces a single-quoted literal with every embedded quote doubled, e.g. it's becomes
        /// 'it''s'. A null value becomes a pair of quotes with nothing between them.
        /// </summary>
        private static string QuoteLiteral(object? value)
        {
            string text = value?.ToString() ?? "";
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Sets the window tag to the dictionary code plus "Fill", so "kbk" becomes "kbkFill". It
        /// then calls FillDict with the new tag already in place and shows the edit button.
        /// </summary>
        private void btnUndefFill_Click(object sender, RoutedEventArgs e)
        {
            MainView.mvm.DictEditWindowTag = dict + "Fill";
            FillDict();
            btnEdit.IsVisible = true;
        }

        /// <summary>
        /// Downloads the newest file for the current dictionary only when the site date is newer
        /// than the database version; Completed records that date as the new version.
        /// </summary>
        private void btnAutoLoadData_Click(object sender, RoutedEventArgs e)
        {
            // A new NetWorker is created on every click.
            var netW = new MO_Cross.Workers.NetWorker();
            string lastDict = ""; //ссылка на последний фаил справочника 
            string dictDate = "";
            string? admKBK_link = "";
            string? admKBK_date = "";

            if (string.IsNullOrEmpty(dict))
            {
                return;
            }

            // The button stays disabled while the site is queried. At the end of the method it is
            // enabled again, together with btnLoadFromFile.
            btnAutoLoadData.IsEnabled = false;

            dlProgressBar.IsVisible = true;

            // Downloads go to a Dicts folder inside a fixed folder under the user's Documents
            // directory. The trailing separator makes this a directory path, and CreateDirectory
            // also creates any missing parent folders.
            string localDictPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"ПК Муниципальное образование{Path.DirectorySeparatorChar}Dicts{Path.DirectorySeparatorChar}");
            if (!Directory.Exists(localDictPath))
            {
                Directory.CreateDirectory(localDictPath);
            }

            // One call returns the database version dates for all dictionaries. Each branch reads
            // its own field (OKTMO, OKVED or KBK) as a "yyyy-MM-dd" string.
            DictVersions? dictVers = PgSQLWorker.GetDictVersions(0);

            if (dict == "oktmo")
            {
                lastDict = netW.getLastDictLink(Properties.Settings.Default.OKTMOUrl);
                dictDate = netW.getLastDictDateFromSite(Properties.Settings.Default.OKTMOUrl);
                // A null site date ends the method here, before any date is parsed.
                if (dictDate == null)
                {
                    return;
                }

                // ParseExact throws FormatException unless the text matches the pattern exactly.
                // The database date must be "yyyy-MM-dd" and the site date "dd.MM.yyyy".
                DateTime serverTime = DateTime.ParseExact(dictVers.OKTMO.ToString(), "yyyy-MM-dd", null);
                DateTime siteTime = DateTime.ParseExact(dictDate.ToString(), "dd.MM.yyyy", null);
                // A site date later than the current time is replaced by a date taken from the
                // file link: the eight characters right after the first "data-" are parsed as
                // yyyyMMdd.
                if (siteTime > DateTime.Now)
                {
                    string link = netW.getLastDictLink(Properties.Settings.Default.OKTMOUrl);
                    int index = link.IndexOf("data-") + "data-".Length;
                    siteTime = DateTime.ParseExact(link.Substring(index, 8), "yyyyMMdd", null);
                }

                // Only a strictly newer site date starts a download. An equal date counts as up to
                // date, and the message shows the site date.
                if (serverTime < siteTime)
                {
                    var dict_link = new Uri(lastDict);
                    // The pattern keeps the last path segment before ".csv": for a link ending in
                    // "/opendata/set/file.csv" the replacement gives "file", and adding ".csv"
                    // back makes "file.csv". If the pattern does not match, Regex.Replace returns
                    // the whole link unchanged and ".csv" is appended to it.
                    string fileName = Regex.Replace(dict_link.ToString(), @".+/opendata/(.+?)/(.+?).csv",
                        "$2",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    fileName += ".csv";

                    string filePath = Path.Combine(localDictPath, fileName);
                    // The download only starts here and runs in the background; the version
                    // below is stored by Completed once the file has arrived.
                    DownloadFile(dict_link, filePath);
                    // The target path is kept in the hidden fileNameLabel. downloadVersion pairs
                    // the dictionary code with the site date written as "yyyy-MM-dd", the same
                    // format read from the database.
                    fileNameLabel.Content = filePath;
                    fileNameLabel.IsVisible = false;
                    downloadVersion = ("oktmo", siteTime.ToString("yyyy-MM-dd"));
                }
                else
                {
                    dlProgressBar.IsVisible = false;
                    MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("Информационное сообщение", 
                        $"У Вас послеедняя версия справочника от: {siteTime.ToString("dd.MM.yyyy")}",
                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
                }
            }
            // Same steps as the OKTMO branch, using the OKVED address setting and the OKVED
            // version field.
            if (dict == "okved")
            {
                lastDict = netW.getLastDictLink(Properties.Settings.Default.OKVEDUrl);
                dictDate = netW.getLastDictDateFromSite(Properties.Settings.Default.OKVEDUrl);
                if (dictDate == null)
                {
                    return;
                }

                DateTime serverTime = DateTime.ParseExact(dictVers.OKVED.ToString(), "yyyy-MM-dd", null);
                DateTime siteTime = DateTime.ParseExact(dictDate.ToString(), "dd.MM.yyyy", null);
                if (siteTime > DateTime.Now)
                {
                    string link = netW.getLastDictLink(Properties.Settings.Default.OKVEDUrl);
                    int index = link.IndexOf("data-") + "data-".Length;
                    siteTime = DateTime.ParseExact(link.Substring(index, 8), "yyyyMMdd", null);
                }

                if (serverTime < siteTime)
                {
                    var dict_link = new Uri(lastDict);
                    string fileName = Regex.Replace(dict_link.ToString(), @".+/opendata/(.+?)/(.+?).csv",
                        "$2",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    fileName += ".csv";

                    string filePath = Path.Combine(localDictPath, fileName);
                    DownloadFile(dict_link, filePath);
                    fileNameLabel.Content = filePath;
                    fileNameLabel.IsVisible = false;
                    downloadVersion = ("okved", siteTime.ToString("yyyy-MM-dd"));
                }
                else
                {
                    dlProgressBar.IsVisible = false;
                    MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("Информационное сообщение", 
                        $"У Вас послеедняя версия справочника от: {siteTime.ToString("dd.MM.yyyy")}",
                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
                }
            }
            if (dict == "kbk")
            {
                // For KBK the configured address is both the file that is downloaded and the
                // address whose date is read, so no separate link lookup is made.
                admKBK_link = Properties.Settings.Default.KBKUrl;
                admKBK_date = netW.getLastDictDateFromSite(admKBK_link);
                if (admKBK_date == null)
                {
                    return;
                }

                DateTime serverTime = DateTime.ParseExact(dictVers.KBK.ToString(), "yyyy-MM-dd", null);
                // The KBK date arrives as eight digits in "ddMMyyyy" with no separators, unlike
                // the dotted format used for the other two sites.
                DateTime admTime = DateTime.ParseExact(admKBK_date.ToString(), "ddMMyyyy", null);

                if (serverTime < admTime)
                {
                    var dict_link = new Uri(admKBK_link);
                    // For a link ending in "/dictionaries/kbk/name.txt" the replacement gives
                    // "name", and ".txt" is then appended.
                    string fileName = Regex.Replace(dict_link.ToString(), @".+/dictionaries/kbk/(.+?).txt",
                        "$1",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    fileName += ".txt";

                    string filePath = Path.Combine(localDictPath, fileName);
                    DownloadFile(dict_link, filePath);
                    fileNameLabel.Content = filePath;
                    fileNameLabel.IsVisible = false;
                    downloadVersion = ("kbk", admTime.ToString("yyyy-MM-dd"));
                }
                else
                {
                    dlProgressBar.IsVisible = false;
                    MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("Информационное сообщение", 
                        $"У Вас послеедняя версия справочника от: {admTime.ToString("dd.MM.yyyy")}",
                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Info, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
                }
            }
            // This runs right after the download has been started, not when it finishes, so both
            // buttons are usable again while the file is still arriving.
            btnAutoLoadData.IsEnabled = true;
            btnLoadFromFile.IsEnabled = true;
        }

        /// <summary>
        /// Starts downloading url to savePath through the webClient field. Exceptions thrown by the
        /// call itself are logged and shown in a message box rather than passed to the caller.
        /// </summary>
        private void DownloadFile(Uri url, string savePath)
        {
            try
            {
                webClient.DownloadFileAsync(url, savePath);
            }
            catch (Exception exp)
            {
                Services.Logger.Error(exp);
                MsBox.Avalonia.MessageBoxManager.GetMessageBoxStandard("Информационное сообщение", "Ошибка загрузки справочника: " + exp.Message,
                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowAsync();
                return;
            }
        }

        /// <summary>
        /// Pressing Enter in the filter box reloads the dictionary through FillDictAsync; other
        /// keys are ignored.
        /// </summary>
        private async void textBoxFilterValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await FillDictAsync();
            }
        }

        /// <summary>
        /// Mirrors the grid selection into the shared view model: the current index and item, every
        /// selected item, and their positions in the view model's data list. Exceptions are logged
        /// and kept inside the handler.
        /// </summary>
        private void dgvDict_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            try {
                MainView.mvm.selectedRowEdit = dgvDict.SelectedIndex;
                MainView.mvm.selectedDGItem = dgvDict.SelectedItem;

                MainView.mvm.SelectedDGItems.Clear();
                foreach (var item in dgvDict.SelectedItems)
                {
                    MainView.mvm.SelectedDGItems.Add(item);
                }

                // The old index collection is cleared before a new one is assigned, so anything
                // still holding the previous collection sees it empty rather than with stale
                // indexes.
                MainView.mvm.SelectedDGIndexes.Clear();
                MainView.mvm.SelectedDGIndexes= new System.Collections.ObjectModel.ObservableCollection<int>(FindSelectedDGItemsIndexes());
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Maps each selected item back to its position in the view model list chosen by
        /// selectedDictEdit: 3 uses OKVEDList_dict_Data, 4 FedBudget_dict_Data and 5
        /// RegBudget_dict_Data. Any other value adds nothing, so the result is empty. IndexOf gives
        /// -1 for an item that is not in the list.
        /// </summary>
        private List<int> FindSelectedDGItemsIndexes()
        {
            List<int> SelectedDGIndexes = new List<int>();
            if (MainView.mvm.SelectedDGItems.Count == 0)
                return SelectedDGIndexes;

            try
            {
                foreach (var item in MainView.mvm.SelectedDGItems)
                {
                    if (MainView.mvm.selectedDictEdit == 3)
                    {
                        var dictDataOKVEDList = MainView.mvm.OKVEDList_dict_Data;
                        SelectedDGIndexes.Add(dictDataOKVEDList.IndexOf((OKVEDList)item));
                    }

                    if (MainView.mvm.selectedDictEdit == 4)
                    {
                        var dictData_fedBudget = MainView.mvm.FedBudget_dict_Data;
                        SelectedDGIndexes.Add(dictData_fedBudget.IndexOf((FedBudget)item));
                    }

                    if (MainView.mvm.selectedDictEdit == 5)
                    {
                        var dictData_regBudget = MainView.mvm.RegBudget_dict_Data;
                        SelectedDGIndexes.Add(dictData_regBudget.IndexOf((RegBudget)item));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed cast stops the loop, but the indexes found before it are still
                // returned.
                Services.Logger.Error(ex);
            }

            return SelectedDGIndexes;
        }

        /// <summary>
        /// First stores the selected year in the view model, as 0 if the text is not a number. Once
        /// the window and the dictionary combo are ready, it maps the dictionary combo's label to a
        /// dict code and reloads the data.
        /// </summary>
        private async void cmbYear_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (cmbYear.SelectedItem != null && MainView.mvm != null)
            {
                int.TryParse(((ComboBoxItem)cmbYear.SelectedItem).Content.ToString(), out int year);
                MainView.mvm.selectedYear = year;
            }

            if (IsInitialized && cmbYear.SelectedItem != null && cmbDict.IsInitialized && cmbDict.SelectedItem != null && MainView.mvm != null)
            {
                try
                {
                    MainView.mvm.selectedDictEdit = cmbDict.SelectedIndex;

                    // The code is chosen by exact label text; a label that matches none of these
                    // leaves dict at its previous value.
                    if (((ComboBoxItem)cmbDict.SelectedItem).Content.ToString() == "КБК")
                    {
                        dict = "kbk";
                    }
                    if (((ComboBoxItem)cmbDict.SelectedItem).Content.ToString() == "ОКТМО")
                    {
                        dict = "oktmo";
                    }
                    if (((ComboBoxItem)cmbDict.SelectedItem).Content.ToString() == "ОКВЭД")
                    {
                        dict = "okved";
                    }
                    if (((ComboBoxItem)cmbDict.SelectedItem).Content.ToString() == "ОКВЭД (для отчётов)")
                    {
                        dict = "okved_list";
                    }
                    if (((ComboBoxItem)cmbDict.SelectedItem).Content.ToString() == "Нормы отчислений доходов в федеральный бюджет")
                    {
                        dict = "fed_budget";
                    }
                    if (((ComboBoxItem)cmbDict.SelectedItem).Content.ToString() == "Нормы отчислений доходов в региональный и местный бюджеты")
                    {
                        dict = "reg_budget";
                    }
                    // The tag is cleared so a "Fill" tag set by btnUndefFill_Click does not carry
                    // over. The year text is kept in cmbYearNow for the BindData overload that
                    // reads the field.
                    MainView.mvm.DictEditWindowTag = "";
                    cmbYearNow = ((ComboBoxItem)cmbYear.SelectedItem).Content.ToString();
                    downloadProgressLabel.Content = string.Format("");
                    await FillDictAsync();
                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                }
            }
        }

        private void cmbYear_Loaded(object sender, RoutedEventArgs e)
        {
            // Unlike the selection handler, this uses int.Parse, which throws for non-numeric text
            // instead of storing 0.
            MainView.mvm.selectedYear = int.Parse(((ComboBoxItem)cmbYear.SelectedItem).Content.ToString());
        }
        
        private async void comboBoxFilter_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            // Reloads only once the window is initialized and a dictionary is chosen; a
            // SelectedIndex of -1 means no dictionary is selected.
            if (IsInitialized && cmbDict.SelectedIndex != -1)
            {
                await FillDictAsync();
            }
        }
    }
}
