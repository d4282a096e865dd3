/*
 * Builds the report-parameter panel of the main view as a table-like list. Each row is a
 * ListBoxItem that holds a two-column Grid, with a caption label on the left and a label, text box
 * or combo box on the right; every row is appended to mvm.ReportFilters. When the control loads,
 * it writes the reports folder path, rebuilds the filter rows for the report kind in _reportTag,
 * seeds mvm.ReportsQueue with a heading row and resets _reports. It then awaits the dictionary
 * load and, after that, the KBK list fill. The SetFilters_* methods differ only in which rows they
 * add, in what order, and in a few options chosen by _reportName; all of them build their rows
 * through the same AddFilter* and Create* factory chain.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DynamicData;
using MO_Cross.ViewModels;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace MO_Cross.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Report identifier tested by SetFilters_debt and SetFilters_system. The system branch calls
    /// Contains on it, so it must be non-null whenever _reportTag is "system".
    /// </summary>
    private string _reportName;
    private string _reportFullName;
    /// <summary>
    /// Report kind that SetFilters switches on. Any value other than the seven handled strings,
    /// including null, leaves only the heading row in the filter list.
    /// </summary>
    private string _reportTag;
    /// <summary>
    /// Recreated empty on every load, so entries from an earlier load do not carry over.
    /// </summary>
    public Dictionary<int, Entity.Report> _reports; // словарь отчётов элементов tree
    System.Random rand = new System.Random();
    Dictionary<string, string> _reportFiltersValues = new Dictionary<string, string>();
    private CancellationTokenSource _cancellationTokenSource;
    private Task _progressTask;

    public MainView()
    {
        // The click handler is wired here, after InitializeComponent, because btnRunReport exists
        // only once the XAML has been loaded; each constructed view attaches it once.
        InitializeComponent();
        btnRunReport.Click += btnRunReport_Click;
    }

    /// <summary>
    /// Fills the report group the way ReportsWindow.Window_Loaded does: filters, queue heading,
    /// dictionaries and the KBK list.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The label shows the folder from application settings as it is at load time; a later
        // change to the setting appears only on the next load.
        ReportsFolderPathLabel.Content = "Путь к папке с отчётами: " + Properties.Settings.Default.ReportsFolder;
        // SetFilters runs before LoadDictAsync. Combo boxes bound to the dictionary collections
        // therefore show whatever those collections hold at this moment, and they pick up later
        // changes only if those changes are made to the same collection instances.
        SetFilters();

        // Clearing first means that after every load the Наименование/Статус heading is row 0 of
        // the queue.
        mvm.ReportsQueue.Clear();
        mvm.ReportsQueue.Add(AddReportToQueueLB("Наименование", "Статус"));

        _reports = new Dictionary<int, Entity.Report>();

        // The two calls are awaited in sequence, so the KBK list fill starts only after the
        // dictionaries finish. Because the handler is async void, an exception from either call is
        // raised on the UI synchronization context rather than returned to a caller.
        await LoadDictAsync();
        await FillFilterKBKListAsync();
    }

    /// <summary>
    /// Rebuilds the whole filter list from scratch. Clearing first keeps a repeated call from
    /// stacking a second heading and duplicate rows.
    /// </summary>
    private void SetFilters()
    {
        mvm.ReportFilters.Clear();
        mvm.ReportFilters.Add(AddFilterLB("Название параметра", "Значение"));
        // Tags are matched as exact, case-sensitive strings.
        switch (_reportTag)
        {
            case "enp": SetFilters_enp(); break;
            case "debt": SetFilters_debt(); break;
            case "oktmo": SetFilters_oktmo(); break;
            case "dynamic": SetFilters_dynamic(); break;
            case "okved": SetFilters_okved(); break;
            case "system": SetFilters_system(); break;
            case "budget": SetFilters_budget(); break;
        }
    }

    /// <summary>
    /// Rows for "enp": there is no month row and no budget row, and the list ends with a free-text
    /// ИНН box. The year combo starts at index 3, which is "2026" in the four-year list, and
    /// "Нулевые строки" starts at index 1, "Нет".
    /// </summary>
    private void SetFilters_enp()
    {
        // Each collection expression builds a new ObservableCollection owned by that combo alone.
        // The dictionary-backed rows instead share mvm's collections by reference, so a change to
        // one of those collections shows in every combo bound to it.
        mvm.ReportFilters.Add(AddFilterCB("Год", [ "2023", "2024", "2025", "2026" ], 3));
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        // A single empty string gives a one-item list whose blank item is selected.
        mvm.ReportFilters.Add(AddFilterCB("Список налогов", [ "" ]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид платежа", [ "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" ]));
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", mvm.OKVED_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", mvm.OKVEDList_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", [ "Да", "Нет" ], 1));
        mvm.ReportFilters.Add(AddFilterTB("ИНН"));
    }

    /// <summary>
    /// Same rows as enp plus a month row. The report named mo_zadol_month drops the month row and
    /// instead gets a "Бюджеты" row placed just before ИНН. Names are compared exactly here, unlike
    /// the substring test in SetFilters_system.
    /// </summary>
    private void SetFilters_debt()
    {
        mvm.ReportFilters.Add(AddFilterCB("Год", [  "2023","2024", "2025", "2026" ], 3));
        // The month list has 13 entries: "Январь" at index 0 is selected by default and "За весь
        // год" is last.
        if (_reportName != "mo_zadol_month") { mvm.ReportFilters.Add(AddFilterCB("Месяц", ["Январь","Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь","За весь год"])); }
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список налогов",[""]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения"]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "","16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "","01-ЮЛ", "02-нал. агент", "09-ИП","01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид платежа", ["01-Все виды платежа","02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты"]));
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", mvm.OKVED_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", mvm.OKVEDList_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", [ "Да", "Нет" ],1));
        if (_reportName == "mo_zadol_month") {
        mvm.ReportFilters.Add(AddFilterCB("Бюджеты", ["00-Все","01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды"]));
        }
        mvm.ReportFilters.Add(AddFilterTB("ИНН"));
    }

    /// <summary>
    /// Adds a month row, a "Вид форма" layout choice, a "Бюджеты" row and a grouping switch that
    /// defaults to "Нет". This kind has no ИНН box.
    /// </summary>
    private void SetFilters_oktmo()
    {
        mvm.ReportFilters.Add(AddFilterCB("Год", [ "2023", "2024", "2025", "2026" ], 3));
        mvm.ReportFilters.Add(AddFilterCB("Месяц", [ "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" ]));
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список налогов", [ "" ]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид платежа", [ "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" ]));
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        // Index 1 preselects "КБК". The other entries name single or combined groupings such as
        // "КБК+ОКТМО".
        mvm.ReportFilters.Add(AddFilterCB("Вид форма", [ "ОКТМО", "КБК", "ОКВЭД", "КБК+ОКТМО", "ОКТМО+КБК", "КБК+ОКВЭД", "ОКВЭД+КБК", "ОКТМО+ОКВЭД", "ОКВЭД+ОКТМО" ],1));
        mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", mvm.OKVED_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", mvm.OKVEDList_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", [ "Да", "Нет" ], 1));
        // No index is passed, so the ЕКС УФК (40101) entry at index 0 is selected by default.
        mvm.ReportFilters.Add(AddFilterCB("Бюджеты", [ "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" ]));

        mvm.ReportFilters.Add(AddFilterCB("Группировка по группе доходов(8 знаков КБК)", [ "Да", "Нет" ], 1));


    }
    /// <summary>
    /// Like the oktmo set but without "Вид форма" and without the grouping row; it also has no ИНН
    /// box.
    /// </summary>
    private void SetFilters_dynamic()
    {
        mvm.ReportFilters.Add(AddFilterCB("Год", [ "2023", "2024", "2025", "2026" ], 3));
        mvm.ReportFilters.Add(AddFilterCB("Месяц", [ "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" ]));
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список налогов", [ "" ]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид платежа", [ "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" ]));
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", mvm.OKVED_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", mvm.OKVEDList_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", [ "Да", "Нет" ],1));
        mvm.ReportFilters.Add(AddFilterCB("Бюджеты", ["По зачислению на ЕКС УФК (40101)","01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды"]));
    }
    /// <summary>
    /// The only kind that adds neither the ОКВЭД combo nor the Список ОКВЭД combo.
    /// </summary>
    private void SetFilters_okved()
    {
        mvm.ReportFilters.Add(AddFilterCB("Год", [ "2023", "2024", "2025", "2026" ], 3));
        mvm.ReportFilters.Add(AddFilterCB("Месяц", [ "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" ]));
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список налогов", [ "" ]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид платежа", [ "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" ]));
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", [ "Да", "Нет" ], 1));
        mvm.ReportFilters.Add(AddFilterCB("Бюджеты", [ "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" ]));
    }
    /// <summary>
    /// Matches the dynamic layout except for the payment-type row.
    /// </summary>
    private void SetFilters_system()
    {
        mvm.ReportFilters.Add(AddFilterCB("Год", [ "2023", "2024", "2025", "2026" ], 3));
        mvm.ReportFilters.Add(AddFilterCB("Месяц", [ "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" ]));
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список налогов", [ "" ]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        // Contains makes this a substring test, so any report name that includes rmo_anom4 gets
        // the reduced two-option list with "02-Налог" selected. Every other name gets all six
        // options, starting at "01-Все виды платежа".
        if (_reportName.Contains("rmo_anom4")) { mvm.ReportFilters.Add(AddFilterCB("Вид платежа", ["02-Налог", "03-Пени и штрафы"])); }
        else { mvm.ReportFilters.Add(AddFilterCB("Вид платежа", ["01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты"])); }
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", mvm.OKVED_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", mvm.OKVEDList_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", ["Да", "Нет"], 1));
        mvm.ReportFilters.Add(AddFilterCB("Бюджеты", [ "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" ]));
    }



    /// <summary>
    /// Has the same rows as the oktmo set up to "Нулевые строки", but no grouping row. Its
    /// "Бюджеты" combo offers only "00-Все", so that choice is fixed.
    /// </summary>
    private void SetFilters_budget()
    {
        mvm.ReportFilters.Add(AddFilterCB("Год", [ "2023", "2024", "2025", "2026" ], 3));
        mvm.ReportFilters.Add(AddFilterCB("Месяц", [ "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" ]));
        mvm.ReportFilters.Add(AddFilterCB("КБК", mvm.KBK_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список налогов", [ "" ]));
        mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)", [ "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет", "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" ]));
        mvm.ReportFilters.Add(AddFilterCB("ОКТМО", mvm.OKTMO_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Код Н/П", [ "", "16-организация находится в процедуре банкротства", "17-организация признана банкротом", "18-организация ликвидирована", "19-умерший плательщик-ФЛ", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", [ "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат", "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид платежа", [ "01-Все виды платежа", "02-Налог", "03-Пени и штрафы", "04-Пени", "05-Штрафы", "06-Проценты" ]));
        mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", [ "Тыс. рублей", "Рублей" ]));
        mvm.ReportFilters.Add(AddFilterCB("Вид форма", [ "ОКТМО", "КБК", "ОКВЭД", "КБК+ОКТМО", "ОКТМО+КБК", "КБК+ОКВЭД", "ОКВЭД+КБК", "ОКТМО+ОКВЭД", "ОКВЭД+ОКТМО" ],1));
        mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", mvm.OKVED_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", mvm.OKVEDList_dict_string_Data));
        mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Целое число", [ "Да", "Нет" ]));
        mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", [ "Да", "Нет" ], 1));
        mvm.ReportFilters.Add(AddFilterCB("Бюджеты",["00-Все"]));
    }
    /// <summary>
    /// Read-only row of two labels. SetFilters uses it for the heading row, and the value caption
    /// defaults to empty.
    /// </summary>
    private ListBoxItem AddFilterLB(string name, string value = "")
    {
        var l1 = CreateLabel(name);
        var l2 = CreateLabel(value);
        var grid = CreateGrid(l1, l2);
        return CreateListBoxItem(grid);
    }

    /// <summary>
    /// Row whose right cell is an editable text box prefilled with value. ИНН is the only such row
    /// the SetFilters_* methods create.
    /// </summary>
    private ListBoxItem AddFilterTB(string name, string value = "")
    {
        var l1 = CreateLabel(name);
        var t2 = CreateTextBox(value);
        var grid = CreateGrid(l1, t2);
        return CreateListBoxItem(grid);
    }

    /// <summary>
    /// The default index 0 preselects the first item, whereas CreateComboBox's own default of -1
    /// would leave the box with no selection. Callers pass 1 or 3 to start elsewhere.
    /// </summary>
    private ListBoxItem AddFilterCB(string name, ObservableCollection<string> values, int selectedIndex = 0)
    {
        var l1 = CreateLabel(name);
        var cb2 = CreateComboBox(values, selectedIndex);
        var grid = CreateGrid(l1, cb2);
        return CreateListBoxItem(grid);
    }

    /// <summary>
    /// Caption cell with content centred both ways, a one-pixel gray border and no margin, so the
    /// borders of neighbouring cells touch and the rows read as a table.
    /// </summary>
    private Label CreateLabel(string text = "")
    {
        return new Label
        {
            Content = text,
            FontSize = 14,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Content is left-aligned for typed values. The border matches the labels so the cell lines up
    /// with the caption beside it.
    /// </summary>
    private TextBox CreateTextBox(string text = "")
    {
        return new TextBox
        {
            Text = text,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
    }

    /// <summary>
    /// ItemsSource holds the passed collection itself, so the combo follows later adds and removes
    /// on that ObservableCollection. Stretch makes the box fill its whole grid column.
    /// </summary>
    private ComboBox CreateComboBox(ObservableCollection<string> items, int selectedIndex = -1)
    {
        return new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = selectedIndex,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Two star columns in a 40:60 ratio: on a 500-pixel row the caption gets 200 pixels and the
    /// editor 300. control1 stays in column 0 by default, so only control2 needs Grid.SetColumn.
    /// </summary>
    private Grid CreateGrid(Control control1, Control control2)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(40, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(60, GridUnitType.Star));
        grid.Margin = new Thickness(0);
        grid.Children.Add(control1);
        grid.Children.Add(control2);
        Grid.SetColumn(control2, 1);
        return grid;
    }
    /// <summary>
    /// Zero padding and margin with a white background keep the rows flush against each other, so
    /// the bordered cells form one continuous grid rather than separate list entries.
    /// </summary>
    private ListBoxItem CreateListBoxItem(object content)
    {
        return new ListBoxItem
        {
            Content = content,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Background = Brushes.White
        };
    }

    /// <summary>
    /// Three-column variant with star widths 70:15:15. On a 400-pixel row that gives 280, 60 and 60
    /// pixels: one wide first cell and two narrow ones, with control1 left in column 0.
    /// </summary>
    private Grid CreateGrid(Control control1, Control control2, Control control3)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(70, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(15, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(15, GridUnitType.Star));
        grid.Margin = new Thickness(0);
        grid.Children.Add(control1);
        grid.Children.Add(control2);
        grid.Children.Add(control3);
        Grid.SetColumn(control2, 1);
        Grid.SetColumn(control3, 2);
        return grid;
    }

}
