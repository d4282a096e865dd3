/*
 * Builds and resets the filter and queue lists for the reports window, both held on the shared
 * MainView.mvm view model. On load, the window shows the reports-folder path, rebuilds the filter
 * rows for the current report tag, and resets the queue to its heading row. It also replaces the
 * report dictionary with an empty one, then awaits LoadDictAsync and FillFilterKBKListAsync in
 * turn. Every filter builder appends to the same collection right after the heading row that
 * SetFilters adds. So a row's index depends on which builder ran and, for debt reports, also on
 * _reportName.
 */
using MO_Cross.Entity;
using MO_Cross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using NpgsqlTypes;
using MO_Cross.Properties;
using Avalonia.LogicalTree;
using System.Security.Cryptography;
using Avalonia.Media;
using Npgsql;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using Avalonia.Controls.Shapes;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace MO_Cross.Views
{
    public partial class ReportsWindow : Window
    {
        bool _isGroupMode = false;
        private reportsTree _report;
        /// <summary>
        /// Compared with "mo_zadol_month" in SetFilters_debt, where it decides both which rows
        /// exist and where every later row lands.
        /// </summary>
        private string _reportName;
        private string _reportFullName;
        /// <summary>
        /// Selects the builder in SetFilters. A string switch compares exactly and
        /// case-sensitively, so a value such as "Enp" or "enp " matches no case.
        /// </summary>
        private string _reportTag;
        /// <summary>
        /// Public, so code outside this class can hold a reference to it. Window_Loaded assigns a
        /// new instance, and any reference taken before a reload keeps pointing at the old
        /// dictionary.
        /// </summary>
        public Dictionary<int, Report> _reports; // словарь отчётов элементов tree
        /// <summary>
        /// Declared without an initializer, so it stays null until something assigns it.
        /// </summary>
        public Dictionary<int, bool> _reportsQueue; // словарь очереди отчётов
        System.Random rand = new System.Random();
        /// <summary>
        /// Starts at 2026 on its own, apart from the Год filter row, whose preselected item is
        /// "2025".
        /// </summary>
        int _year = 2026;
        /// <summary>
        /// Created empty once per window instance. Window_Loaded does not clear it, so it keeps its
        /// contents across reloads of the same instance.
        /// </summary>
        Dictionary<string, string> _reportFiltersValues = new Dictionary<string, string>();
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Static, so one list is shared by every ReportsWindow instance and outlives any single
        /// window.
        /// </summary>
        private static List<string> KBKFilterList = new List<string>();

        /// <summary>
        /// The window binds to the shared MainView.mvm instead of a view model of its own, so
        /// ReportFilters and ReportsQueue are the same collections for every ReportsWindow
        /// instance.
        /// </summary>
        public ReportsWindow()
        {
            // Must run before btnRunReport is touched, because the named control fields are
            // assigned during component initialization. Subscribing first would dereference null.
            InitializeComponent();
            this.DataContext = MainView.mvm;
            // Attached only here in the constructor, so reloading the same window does not add a
            // second subscription, and each click raises the handler once.
            btnRunReport.Click += btnRunReport_Click;
        }

        /// <summary>
        /// Every load clears the shared filter and queue lists, so rows left by an earlier opening
        /// of the window are dropped.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Read from settings on every load, so a changed folder path shows the next time the
            // window loads.
            ReportsFolderPathLabel.Content = "Путь к папке с отчётами: " + Settings.Default.ReportsFolder;
            // Filter rows are built before the dictionary loads below are awaited.
            SetFilters();

            // Clearing before the heading is added keeps exactly one heading row, however many
            // times the window loads.
            MainView.mvm.ReportsQueue.Clear();
            // The queue always starts with a heading row, so real queue entries begin at index 1.
            MainView.mvm.ReportsQueue.Add(AddReportToQueueLB("Наименование", "Статус"));

            // Report entries from any earlier load of this window are discarded here.
            _reports = new Dictionary<int, Report>();

            // Because this handler is async void, an exception from either await is not returned
            // to any caller. It is rethrown on the UI synchronization context instead. The second
            // call starts only after the first one completes.
            await LoadDictAsync();
            await FillFilterKBKListAsync();
        }

        /// <summary>
        /// Rebuilds the filter list for the current _reportTag. The heading row is added first, so
        /// filter rows start at index 1. A tag that matches no case, including null, leaves only
        /// the heading row.
        /// </summary>
        private void SetFilters()
        {
            // The collection lives on the shared view model, so clearing it empties the filter
            // list for every view bound to MainView.mvm.ReportFilters, not just this window.
            MainView.mvm.ReportFilters.Clear();
            MainView.mvm.ReportFilters.Add(AddFilterLB("Название параметра", "Значение"));
            switch (_reportTag)
            {
                // The enp, debt and oktmo builders each take a subset of the SetFilters_all rows
                // and keep their relative order. The same label can therefore sit at different
                // indices from one tag to another.
                case "enp":
                    SetFilters_enp();
                    break;
                case "debt":
                    SetFilters_debt();
                    break;
                case "oktmo":
                    SetFilters_oktmo();
                    break;
                case "dynamic":
                    SetFilters_dynamic();
                    break;
                case "okved":
                    SetFilters_okved();
                    break;
                case "system":
                    SetFilters_system();
                    break;
                case "budget":
                    SetFilters_budget();
                    break;
            }
        }

        /// <summary>
        /// Holds every filter row used by the enp, debt and oktmo sets, in the same relative order
        /// they use.
        /// </summary>
        private void SetFilters_all()
        {
            // The last argument of each AddFilterCB call is the preselected index in its list.
            // Here 2 picks "2025" from 2023 to 2026.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" },
                2));
            // Thirteen entries: indices 0 to 11 are the months and index 12 is the whole year. The
            // preselected index 0 is "Январь".
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Месяц",
                new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" },
                0));
            // The list comes from a view-model collection, not a literal. What it shows, and what
            // index 0 points to, depends on what that collection holds when the row is built.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("КБК",
                MainView.mvm.KBK_dict_string_Data,
                0));
            // "Список налогов" starts with a single empty item.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список налогов",
                new ObservableCollection<string>() { "" },
                0));
            // Lists that begin with an empty item default to that item at index 0.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" },
                0));
            // Like the КБК row, this row reads its items from the view model at build time.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКТМО",
                MainView.mvm.OKTMO_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код Н/П",
                new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" },
                0));
            // Eleven entries. Index 0 is the empty item and "0-отсутствует" is last, at index 10.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Статус Н/П",
                new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" },
                0));
            // This list has no empty item, so index 0 selects "01-Все виды платежа".
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Вид платежа",
                new ObservableCollection<string>() { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" },
                0));
            // Index 0 preselects "Тыс. рублей", so the default unit is thousands.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Ед. измерения",
                new ObservableCollection<string>() { "Тыс. рублей", "Рублей" },
                0));
            // Index 1 makes "КБК" the default form layout.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Вид форма",
                new ObservableCollection<string>() { "ОКТМО", "КБК", "ОКВЭД", "КБК+ОКТМО", "ОКТМО+КБК", "КБК+ОКВЭД", "ОКВЭД+КБК", "ОКТМО+ОКВЭД", "ОКВЭД+ОКТМО" },
                1));
            // The ОКВЭД and Список ОКВЭД rows both take their items from view-model collections,
            // each with index 0 preselected.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКВЭД",
                MainView.mvm.OKVED_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список ОКВЭД",
                MainView.mvm.OKVEDList_dict_string_Data,
                0));
            // "Разделитель чисел" and "Целое число" both default to "Да", the opposite of "Нулевые
            // строки".
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Разделитель чисел",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Целое число",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            // Index 1 defaults "Нулевые строки" to "Нет". The grouping filter at the end does the
            // same.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Нулевые строки",
                new ObservableCollection<string>() { "Да", "Нет" },
                1));
            // Index 0 preselects "По зачислению на ЕКС УФК (40101)". The numbered budget entries
            // start at index 1.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Бюджеты",
                new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" },
                0));
            // The only text-box row in these sets. The second argument is its initial text, which
            // starts empty.
            MainView.mvm.ReportFilters.Add(
                AddFilterTB("ИНН",
                ""));
            // Last row of this set. Counting the heading at index 0, it sits at index 19, with ИНН
            // at 18 and Бюджеты at 17.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Группировка по группе доходов(8 знаков КБК)",
                new ObservableCollection<string>() { "Да", "Нет" },
                1));
        }

        /// <summary>
        /// The enp set has no month, form layout, budgets or grouping rows. Year still defaults to
        /// 2025.
        /// </summary>
        private void SetFilters_enp()
        {
            // With no Месяц row here, КБК lands at index 2 right after Год at index 1, not at
            // index 3 as in SetFilters_all.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" },
                2));
            // Every literal list is a fresh ObservableCollection per call, so rows built on
            // different loads never share a literal list instance.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("КБК",
                MainView.mvm.KBK_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список налогов",
                new ObservableCollection<string>() { "" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКТМО",
                MainView.mvm.OKTMO_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код Н/П",
                new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Статус Н/П",
                new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Вид платежа",
                new ObservableCollection<string>() { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Ед. измерения",
                new ObservableCollection<string>() { "Тыс. рублей", "Рублей" },
                0));
            // With no Вид форма row, ОКВЭД sits at index 10 here, compared with index 12 in
            // SetFilters_all.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКВЭД",
                MainView.mvm.OKVED_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список ОКВЭД",
                MainView.mvm.OKVEDList_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Разделитель чисел",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Целое число",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            // Index 1 preselects "Нет", the same default as in the other sets.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Нулевые строки",
                new ObservableCollection<string>() { "Да", "Нет" },
                1));
            // Last row of the enp set, at index 15. The collection holds sixteen rows in all,
            // counting the heading.
            MainView.mvm.ReportFilters.Add(
                AddFilterTB("ИНН",
                ""));
        }

        /// <summary>
        /// The debt set depends on _reportName as well as the tag. "mo_zadol_month" drops the month
        /// row and adds a budgets row before ИНН. For that report, every row after "Год" sits at a
        /// different position than in the other debt reports.
        /// </summary>
        private void SetFilters_debt()
        {
            // Год is always index 1 in this set. Only the rows after it shift, depending on
            // _reportName.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" },
                2));
            // Any other name, including null, adds the Месяц row, which pushes КБК to index 3. For
            // "mo_zadol_month", КБК stays at index 2.
            if (_reportName != "mo_zadol_month")
            {
                MainView.mvm.ReportFilters.Add(
                    AddFilterCB("Месяц",
                    new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" },
                    0));
            }
            // Example: for "mo_zadol_month", ОКТМО ends up at index 5; for any other debt report
            // it is at index 6.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("КБК",
                MainView.mvm.KBK_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список налогов",
                new ObservableCollection<string>() { "" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКТМО",
                MainView.mvm.OKTMO_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код Н/П",
                new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Статус Н/П",
                new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Вид платежа",
                new ObservableCollection<string>() { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Ед. измерения",
                new ObservableCollection<string>() { "Тыс. рублей", "Рублей" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКВЭД",
                MainView.mvm.OKVED_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список ОКВЭД",
                MainView.mvm.OKVEDList_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Разделитель чисел",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Целое число",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            // In both variants this row comes right before the optional budgets row. It is index
            // 15 with Месяц present and index 14 without it.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Нулевые строки",
                new ObservableCollection<string>() { "Да", "Нет" },
                1));
            // The budgets row comes after "Нулевые строки" and before ИНН, matching the order in
            // SetFilters_all.
            if (_reportName == "mo_zadol_month")
            {
                // Adding Бюджеты here makes up for the missing Месяц row, so the total count
                // matches the other debt variant.
                MainView.mvm.ReportFilters.Add(
                    AddFilterCB("Бюджеты",
                    new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" },
                    0));
            }
            // ИНН lands at index 16 in both variants. With Месяц and no Бюджеты the count up to
            // here is the same as with Бюджеты and no Месяц.
            MainView.mvm.ReportFilters.Add(
                AddFilterTB("ИНН",
                ""));
        }

        /// <summary>
        /// The oktmo set is SetFilters_all without the ИНН text box, so it ends with the budgets
        /// and grouping rows.
        /// </summary>
        private void SetFilters_oktmo()
        {
            // Same rows and order as SetFilters_all, apart from ИНН. Every row up to and including
            // Бюджеты keeps the same index as in that set.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" },
                2));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Месяц",
                new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("КБК",
                MainView.mvm.KBK_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список налогов",
                new ObservableCollection<string>() { "" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКТМО",
                MainView.mvm.OKTMO_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Код Н/П",
                new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Статус Н/П",
                new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Вид платежа",
                new ObservableCollection<string>() { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Ед. измерения",
                new ObservableCollection<string>() { "Тыс. рублей", "Рублей" },
                0));
            // The only builder shown in the switch that adds Вид форма, which places ОКВЭД at
            // index 12 and Список ОКВЭД at 13 in this set.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Вид форма",
                new ObservableCollection<string>() { "ОКТМО", "КБК", "ОКВЭД", "КБК+ОКТМО", "ОКТМО+КБК", "КБК+ОКВЭД", "ОКВЭД+КБК", "ОКТМО+ОКВЭД", "ОКВЭД+ОКТМО" },
                1));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("ОКВЭД",
                MainView.mvm.OKVED_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Список ОКВЭД",
                MainView.mvm.OKVEDList_dict_string_Data,
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Разделитель чисел",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Целое число",
                new ObservableCollection<string>() { "Да", "Нет" },
                0));
            // Index 16 here, with "Нет" preselected.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Нулевые строки",
                new ObservableCollection<string>() { "Да", "Нет" },
                1));
            // Index 17, with "По зачислению на ЕКС УФК (40101)" preselected as in the other sets.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Бюджеты",
                new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" },
                0));
            // With ИНН left out, the grouping row moves up to index 18, the last index in this
            // set, compared with 19 in SetFilters_all.
            MainView.mvm.ReportFilters.Add(
                AddFilterCB("Группировка по группе доходов(8 знаков КБК)",
                new ObservableCollection<string>() { "Да", "Нет" },
                1));
        }
    }
}
