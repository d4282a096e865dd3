/*
 * Writes input files into fresh temporary folders, runs them through the loading window and the
 * parser methods, then checks the result in the database with SQL and through the journal and
 * data-view windows. The files are TAX text, ENP XML, pipe-separated statements and .xls bank
 * statements, each in the encoding its parser reads. All tests share the Root folder, the database
 * and the view model MainView.mvm, so each test calls Start first. No UI loop runs on its own, so
 * Pump turns the dispatcher by hand and answers the message boxes that loads and deletes open.
 */
using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MO_Cross.Entity;
using MO_Cross.Properties;
using MO_Cross.Views;
using MO_Cross.Workers;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>Приём, Журнал приёма and Просмотр данных ЕНП on files made here in the formats the parsers read.</summary>
public class LoadTests
{
    /// <summary>
    /// TAX files and pipe statements are written in this code page, since their parsers read them
    /// in it.
    /// </summary>
    static readonly Encoding Win1251 = Encoding.GetEncoding("windows-1251");

    /// <summary>
    /// One parent folder for all files made here; Start deletes it with everything under it, so no
    /// test sees another's files.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "mo_load_tests");

    /// <summary>
    /// A GUID in "N" form (32 hex digits, no hyphens) gives each call a new empty folder, so a file
    /// list shows only the files made for that step.
    /// </summary>
    static string NewDir() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A TAX file of two documents, the second with a quote in a text field; its n30100 is written as given.</summary>
    static string Tax(string dir, string name, string n30100 = "20.25") =>
        Write(dir, name, Win1251, $"""
            ИдФайл:{Path.GetFileNameWithoutExtension(name)}
            ТипИнф:НАЧИСЛЕНИЯ
            ИдПол:0100
            НаимОтпр:УФНС России по области
            ТелОтпр:8-800-000
            ДолжнОтпр:Начальник отдела
            ФИООтпр:Иванов И.И.
            ВерсФорм:4.00
            ВерсПрог:ПК#03.2024
            КолДок:2
            @@@
            ИдДок:1
            ДатаДок:15.03.2024
            10100:1
            10200:2
            10300:0
            ###
            20100:7701000001
            20200:770101001
            20300:18210102010011000110
            30100:100.50
            30200:40.50
            ===
            @@@
            ИдДок:2
            ДатаДок:20.03.2024
            ###
            20100:7701000002
            20300:18210102010011000110
            30100:{n30100}
            60100:Д'Артаньян
            ===
            @@@
            """);

    /// <summary>An SVZACHResponse of two payments dated in May 2024.</summary>
    static string EnpXml(string dir, string name, string sum = "1500.75") =>
        Write(dir, name, Encoding.UTF8, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <SVZACHResponse xmlns="urn://x-artefacts-fns-svzach/root/310-83/4.0.0" ИдЗапрос="req-1" ИдОтвет="resp-1" ДатаВрОтв="2024-06-01T10:00:00" ПорНом="1" КолСообщ="1">
              <ВыборЗач НаимПлат="ООО Ромашка" ИННЮЛ="7701000001" КПП="770101001" СумЗач="{sum}" ДатаЗач="2024-05-10" ОКТМО="45301000" ИННАДБ="7707329152" КППАДБ="770701001" КБК="18210102010011000110"/>
              <ВыборЗач НаимПлат="ООО Лютик" ИННЮЛ="5001000002" КПП="500101001" СумЗач="20" ДатаЗач="2024-05-20" ОКТМО="46701000" ИННАДБ="7707329152" КППАДБ="770701001" КБК="18210601020041000110"/>
            </SVZACHResponse>
            """);

    /// <summary>A pipe-separated .npe/.npl/.npg statement: four header lines, then one payment per day given and one dated in no form it reads.</summary>
    static string Npe(string dir, string name, params int[] aprilDays) =>
        Write(dir, name, Win1251, "Выписка\nУФК\n\nДата|\n" + string.Join("\n", aprilDays.Select(d =>
            $"|{d:00}.04.2024|1|18210102010011000110|45301000|ИП Петров|770200000{d % 10}|770201001||||7707329152|770701001|{d},5"))
            + "\n|2024-04-15|1|18210102010011000110|45301000|ИП Петров|7702000009|770201001||||7707329152|770701001|15,5");

    /// <summary>A bank statement .xls: header on rows 6-7, payments from row 9, a totals row last; empty cells are left undefined.</summary>
    static string Xls(string dir, string name, bool rightHeader = true, bool totals = true)
    {
        // NPOI's HSSF model writes the older binary .xls format that ParseENPAsync is given.
        var wb = new HSSFWorkbook();
        var sheet = wb.CreateSheet("Выписка");
        var date = wb.CreateCellStyle();
        // This style is put only on DateTime cells, so those cells read back as dates and not as
        // bare numbers.
        date.DataFormat = 14;
        // Writes one row at zero-based index i. An exact "" leaves that cell uncreated, a DateTime
        // gets the date style, a double becomes numeric, and anything else is stored as text, so
        // the column numbers "1".."12" are strings.
        void Row(int i, params object[] cells)
        {
            var row = sheet.CreateRow(i);
            for (int c = 0; c < cells.Length; c++)
            {
                if ("".Equals(cells[c])) continue;
                var cell = row.CreateCell(c);
                switch (cells[c])
                {
                    case DateTime d: cell.SetCellValue(d); cell.CellStyle = date; break;
                    case double v: cell.SetCellValue(v); break;
                    default: cell.SetCellValue(cells[c].ToString()); break;
                }
            }
        }
        // Zero-based row 6 is the first header line. With rightHeader false its first cell reads
        // "Дата", and the parser rejects the file with "Файл не прошёл форматный контроль".
        Row(6, rightHeader ? "Дата выписки банка" : "Дата", "", "", "", "", "", "", "", "", "", "", "Сумма");
        Row(7, "", "По БК", "По ОКТМО", "Наименование", "ИНН", "КПП", "", "", "", "ИНН", "КПП", "");
        Row(8, "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12");
        // The first payment has its date in the first column.
        Row(9, new DateTime(2024, 3, 5), "18210102010011000110", "45301000", "ООО Василёк", "7703000003", "770301001", "", "", "", "7707329152", "770701001", 300.25);
        // The second payment leaves the first column empty and has its date in the ninth column.
        // The load is expected with 2024-03-25, so that date is taken from there.
        Row(10, "", "18210601020041000110", "45301000", "ООО Мак", "7704000004", "770401001", "", "", new DateTime(2024, 3, 25), "7707329152", "770701001", 40.0);
        // 340.25 = 300.25 + 40.0. Without this row the sheet ends on a payment, which is the
        // last.xls case.
        if (totals) Row(11, "Итого", "", "", "", "", "", "", "", "", "", "", 340.25);
        var path = Path.Combine(dir, name);
        // The stream is closed before the path is returned, so the parser can open the file.
        using (var fs = File.Create(path))
            wb.Write(fs);
        return path;
    }

    static string Write(string dir, string name, Encoding enc, string text)
    {
        var path = Path.Combine(dir, name);
        // Raw string literals take the line endings of the source file, so CRLF is turned into LF
        // to give the same bytes on any checkout.
        File.WriteAllText(path, text.Replace("\r\n", "\n"), enc);
        return path;
    }

    /// <summary>
    /// Null from Db.Scalar stays null, so an empty result fails the comparison instead of throwing.
    /// </summary>
    static string Q(string sql) => Db.Scalar(sql)?.ToString();

    /// <summary>
    /// Raises the routed Click event directly, so the button's Click handler runs without pointer
    /// input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the UI jobs until done holds; a message box asking a question gets the answer given.</summary>
    static void Pump(Func<bool> done, string answer = null)
    {
        // A 60-second limit, so a load that never finishes fails with "timed out" instead of
        // hanging the run.
        var until = DateTime.Now.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.Now < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            // On each turn the newest visible box is searched for a visible button whose Content
            // equals answer, and its command is run. A question shown mid-load is answered as soon
            // as it appears, and with no answer the boxes are left open.
            if (answer != null && Box() is { } box
                && box.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsVisible && answer.Equals(b.Content)) is { } btn)
                btn.Command!.Execute(btn.CommandParameter);
            // The short sleep lets background parser tasks progress between dispatcher turns.
            Thread.Sleep(10);
        }
        // One more turn, so continuations posted just as done became true still run before the
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Message boxes are the windows whose type lives in a namespace starting with "MsBox".
    /// </summary>
    static IEnumerable<Window> Boxes => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows
        .Where(w => w.GetType().Namespace!.StartsWith("MsBox"));

    /// <summary>
    /// The last visible one in the lifetime's list, or null when none is open.
    /// </summary>
    static Window Box() => Boxes.LastOrDefault(w => w.IsVisible);

    /// <summary>Whether a click starts the export (its button is turned off while it runs).</summary>
    static bool StartsExport(Button b)
    {
        var started = false;
        // Any change of IsEnabled during the click counts. A button that stays enabled means the
        // handler returned before its work began.
        b.PropertyChanged += (_, e) => started |= e.Property == InputElement.IsEnabledProperty;
        Click(b);
        Dispatcher.UIThread.RunJobs();
        return started;
    }

    /// <summary>
    /// Clears the files and the database, then opens the main window, so the tests do not depend on
    /// the order they run in.
    /// </summary>
    static void Start()
    {
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
        Db.Fresh();
        TestApp.StartMainWindow();
    }

    /// <summary>Closes the window under test and the message boxes left open.</summary>
    static void Close(Window w)
    {
        // The window closes first, then every box left open. ToList copies the list, since closing
        // a box changes the lifetime's Windows.
        w.Close();
        foreach (var box in Boxes.ToList())
            box.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A folder with one subfolder, four loadable files and a .doc that must not be listed.
    /// lastTAXPath makes the window open on it.
    /// </summary>
    [AvaloniaFact]
    public void GetDataWindowListsTheLoadableFilesAndLoadsEachKind()
    {
        Start();
        var dir = NewDir();
        Npe(Directory.CreateDirectory(Path.Combine(dir, "архив")).FullName, "bank2.npe", 9, 12);
        Tax(dir, "TAX_1.txt");
        EnpXml(dir, "enp.xml");
        Xls(dir, "bank.xls");
        Npe(dir, "bank.npe", 10, 11);
        File.WriteAllText(Path.Combine(dir, "readme.doc"), "x");
        Settings.Default.lastTAXPath = dir;

        var w = new GetDataWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        // Only the subfolder is listed, and the .doc is left out of the files. The order is
        // compared ordinally, so upper-case names come first.
        Assert.Equal(["архив"], w.listBoxFolders.Items.Cast<string>());
        Assert.Equal(["TAX_1.txt", "bank.npe", "bank.xls", "enp.xml"], w.listBoxFiles.Items.Cast<string>().Order(StringComparer.Ordinal));

        w.listBoxFiles.SelectAll();
        Assert.Equal(4, MainView.mvm.SelectedFilesToLoad.Count);
        Assert.True(w.buttonLoad.IsEffectivelyEnabled);
        Click(w.buttonLoad);
        // The load button is off while loading and comes back on when all four files are done.
        Pump(() => w.buttonLoad.IsEnabled);

        Assert.Equal("Успешно загружен", Q("select import_status from mo_data.import_log"));
        // tax_accrued 120.75 = 100.50 + 20.25 from the two documents; tax_received 40.5 comes from
        // the single 30200 line.
        Assert.Equal("TAX_1|2024|3|Иванов И.И.|2|120.75|40.5",
            Q("select concat_ws('|', file_name, file_year, file_month, sender_fio, group_count, tax_accrued, tax_received) from mo_data.file_info"));
        Assert.Equal("1|2024-03-15|7701000001|18210102010011000110|100.5|;2|2024-03-20|7701000002|18210102010011000110|20.25|Д'Артаньян",
            Q("""select string_agg(concat_ws('|', "DOC_ID", "DATADOK", "S20100", "S20300", "N30100", "S60100"), ';' order by "DOC_ID") from mo_data.bc_kls"""));

        Assert.Equal("Успешно загружен;Успешно загружен;Успешно загружен", Q("select string_agg(import_status, ';') from mo_enp.import_log"));
        // bank.npe ends on 04-11 and not 04-15, since its line dated "2024-04-15" is in no form
        // the parser reads and is skipped.
        Assert.Equal("bank.npe|2024-04-10|2024-04-11;bank.xls|2024-03-05|2024-03-25;enp.xml|2024-05-10|2024-05-20",
            Q("select string_agg(concat_ws('|', file_name, date_from, date_to), ';' order by file_name) from mo_enp.file_info"));
        Assert.Equal("req-1|resp-1|1|1", Q("select concat_ws('|', request_id, response_id, message_number, message_count) from mo_enp.file_info where file_name = 'enp.xml'"));
        // Six rows ordered by date. The .npe INN ends in day % 10 (10 → …000, 11 → …001), and
        // "10,5" is stored as 10.5.
        Assert.Equal("2024-03-05|ООО Василёк|7703000003|770301001|45301000|7707329152|770701001|18210102010011000110|300.25;"
                     + "2024-03-25|ООО Мак|7704000004|770401001|45301000|7707329152|770701001|18210601020041000110|40;"
                     + "2024-04-10|ИП Петров|7702000000|770201001|45301000|7707329152|770701001|18210102010011000110|10.5;"
                     + "2024-04-11|ИП Петров|7702000001|770201001|45301000|7707329152|770701001|18210102010011000110|11.5;"
                     + "2024-05-10|ООО Ромашка|7701000001|770101001|45301000|7707329152|770701001|18210102010011000110|1500.75;"
                     + "2024-05-20|ООО Лютик|5001000002|500101001|46701000|7707329152|770701001|18210601020041000110|20",
            Q("select string_agg(concat_ws('|', date, naim, inn, kpp, oktmo, inn_adb, kpp_adb, kbk, summ), ';' order by date) from mo_enp.enp"));

        // Into the subfolder: its statement holds the period of bank.npe, and "Yes" replaces that load.
        w.listBoxFolders.SelectedIndex = 0;
        // A double tap on the selected folder opens it in the lists.
        w.listBoxFolders.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null));
        Assert.Equal(["bank2.npe"], w.listBoxFiles.Items.Cast<string>());
        w.listBoxFiles.SelectAll();
        Click(w.buttonLoad);
        // bank2.npe covers 9-12 April, which holds bank.npe's 10-11 April. "Yes" replaces that
        // load, so bank.npe leaves file_info.
        Pump(() => w.buttonLoad.IsEnabled, "Yes");
        Assert.Equal("bank.xls;bank2.npe;enp.xml", Q("select string_agg(file_name, ';' order by file_name) from mo_enp.file_info"));
        Click(w.buttonUp);
        // Going up shows the four files of the parent folder again.
        Assert.Equal(4, w.listBoxFiles.ItemCount);

        // A file that its parser refuses: the load ends with an error, not with "завершена".
        Write(Path.Combine(dir, "архив"), "other.xml", Encoding.UTF8, "<Документ/>");
        w.listBoxFolders.SelectedIndex = 0;
        w.listBoxFolders.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null));
        w.listBoxFiles.SelectedItem = "other.xml";
        Click(w.buttonLoad);
        Pump(() => w.buttonLoad.IsEnabled);
        // The error text is in a TextBox of the newest box, which Pump leaves open since no answer
        // is given.
        Assert.Contains(Box()!.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "Ошибка при разборе файла(ов)!");
        Close(w);
    }

    [AvaloniaFact]
    public async Task ALoadedPeriodAsksToOverwriteAndEachParserLogsAWrongFileAsFailed()
    {
        Start();
        var dir = NewDir();
        // Under a culture whose decimal point is a dot, "10,5" is still 10.5.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under en-US "10,5" would not parse as a decimal, so the expected 10.5 shows the comma is
        // read either way. finally restores the culture for the tests that follow.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        try { Assert.True(await ExcelWorker.ParseNPL(Npe(dir, "a.npl", 10, 11))); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal("10.5;11.5", Q("select string_agg(summ::text, ';' order by date) from mo_enp.enp"));
        // The next statement's period holds the first one: "Yes" deletes the earlier load.
        var second = ExcelWorker.ParseNPG(Npe(dir, "b.npg", 9, 12));
        Pump(() => second.IsCompleted, "Yes");
        Assert.True(second.Result);
        Assert.Equal("b.npg", Q("select string_agg(file_name, ';') from mo_enp.file_info"));
        // b.npg covers 9-12 April and holds a.npl's 10-11, so "Yes" deletes a.npl's load. The two
        // rows are b.npg's days 9 and 12; its line dated "2024-04-15" is not loaded.
        Assert.Equal("2", Q("select count(*) from mo_enp.enp"));
        // "No" keeps the earlier load and adds the new one beside it.
        var third = ExcelWorker.ParseNPE(Npe(dir, "c.npe", 9, 12));
        Pump(() => third.IsCompleted, "No");
        Assert.Equal("b.npg;c.npe", Q("select string_agg(file_name, ';' order by file_name) from mo_enp.file_info"));

        // Each wrong file returns false: a non-numeric sum, an unknown root element, a wrong
        // header, and a file that is not Excel.
        Assert.False(XmlFileWorker.ParseENP(EnpXml(dir, "bad_sum.xml", "много")));
        Assert.False(XmlFileWorker.ParseENP(Write(dir, "other.xml", Encoding.UTF8, "<Документ/>")));
        Assert.False(await ExcelWorker.ParseENPAsync(Xls(dir, "header.xls", rightHeader: false)));
        Assert.False(await ExcelWorker.ParseENPAsync(Write(dir, "text.xls", Encoding.UTF8, "не Excel")));
        // '_.np_' matches the one-letter statement files, which are left out. header.xls's message
        // is compared word for word; for the others only a non-empty message is checked.
        Assert.Equal("bad_sum.xml|Загружен с ошибкой|true;header.xls|Загружен с ошибкой|Файл не прошёл форматный контроль;other.xml|Загружен с ошибкой|true;text.xls|Загружен с ошибкой|true",
            Q("""
              select string_agg(concat_ws('|', f.file_name, l.import_status, case when f.file_name = 'header.xls' then l.import_message else (l.import_message <> '')::text end), ';' order by f.file_name)
              from mo_enp.import_log l join mo_enp.file_info f using (file_id) where f.file_name not like '_.np_'
              """));
        // 4 = the 2 rows of b.npg + the 2 of c.npe; none of the failed loads added rows.
        Assert.Equal("4", Q("select count(*) from mo_enp.enp"));
        // A statement that ends on a payment: that last row is loaded too.
        Assert.True(await ExcelWorker.ParseENPAsync(Xls(dir, "last.xls", totals: false)));
        Assert.Equal("2024-03-05|ООО Василёк;2024-03-25|ООО Мак",
            Q("select string_agg(concat_ws('|', date, naim), ';' order by date) from mo_enp.enp join mo_enp.file_info using (file_id) where file_name = 'last.xls'"));
        // The rows that the database refuses: the load is marked failed.
        Db.Scalar("drop table mo_enp.enp");
        Assert.False(XmlFileWorker.ParseENP(EnpXml(dir, "lost.xml")));
        Assert.Equal("Загружен с ошибкой", Q("select import_status from mo_enp.import_log l join mo_enp.file_info using (file_id) where file_name = 'lost.xml'"));

        // A TAX file with a bad number: the load is marked failed.
        FileWorker.ParseBcKls(Tax(dir, "TAX_2.txt", "сто"), new ProgressBar());
        // This is the only TAX load of the test so far, so import_log holds the one row read here.
        Assert.Equal("Загружен с ошибкой", Q("select import_status from mo_data.import_log"));

        // A line of an unknown key, an empty line, and no "@@@" after the last document: the load
        // ends and keeps the rows of both documents.
        var tax = Write(dir, "TAX_3.txt", Win1251, File.ReadAllText(Tax(dir, "TAX_3.txt"), Win1251).Replace("30200:40.50", "30200:40.50\n99999:x\n").TrimEnd('@', '\n'));
        // Run on the thread pool with a 30-second limit, so a parser that never finishes fails the
        // test instead of hanging it.
        Assert.True(Task.Run(() => FileWorker.ParseBcKls(tax)).Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal("Успешно загружен|2", Q("""select concat_ws('|', l.import_status, (select count(*) from mo_data.bc_kls b where b.file_id = l.file_id)) from mo_data.import_log l where file_path like '%TAX_3.txt'"""));
    }

    static void AssertXlsx(string path, string header, int rows)
    {
        // Checks the header in the second cell of the first row. LastRowNum is the zero-based
        // index of the last row, so with one header row it equals the number of data rows.
        using var fs = File.OpenRead(path);
        var sheet = new XSSFWorkbook(fs).GetSheetAt(0);
        Assert.Equal(header, sheet.GetRow(0).GetCell(1).StringCellValue);
        Assert.Equal(rows, sheet.LastRowNum);
    }

    [AvaloniaFact]
    public void JournalShowsBothKindsByPeriodPathAndErrorDeletesALoadAndExports()
    {
        Start();
        var dir = NewDir();
        // The current user is written into the log's user_info, checked below as JSON.
        MainView.mvm.CurrentUser = new Registration.User { Login = "petrov", userInfo = new Registration.UserInfo { Fam = "Петров" } };
        FileWorker.ParseBcKls(Tax(dir, "TAX_1.txt"), new ProgressBar());
        // The apostrophe in the folder name goes into every logged path of TAX_2 and other.xml.
        var quoted = Directory.CreateDirectory(Path.Combine(dir, "О'Брайен")).FullName; // a path with an apostrophe
        FileWorker.ParseBcKls(Tax(quoted, "TAX_2.txt"), new ProgressBar());
        XmlFileWorker.ParseENP(EnpXml(dir, "enp.xml"));
        XmlFileWorker.ParseENP(Write(quoted, "other.xml", Encoding.UTF8, "<Документ/>"));
        // Moves TAX_2's load 40 days back, so only the all-time and interval views show it.
        Db.Scalar("update mo_data.import_log set import_data = import_data - interval '40 days' where file_path like '%TAX_2.txt'");

        var w = new ImportLogWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        var vm = MainView.mvm;
        // The default view shows only the load made today.
        Assert.Equal(["TAX_1"], vm.dgvImport_Data.Select(l => l.file_name));
        Assert.Equal("1", w.tSSLnRows.Content);
        Assert.Contains("\"Login\":\"petrov\",\"Fam\":\"Петров\"", Q("select user_info from mo_data.import_log where file_path like '%TAX_1.txt'"));
        var passed = w.dgvImport.Columns.Single(c => (string)c.Header == "Количество групп, прошедших форматный контроль");
        Assert.Equal("2", ((TextBlock)passed.GetCellContent(vm.dgvImport_Data[0])!).Text);
        w.rbAllTime.IsChecked = true;
        Assert.Equal(["TAX_1", "TAX_2"], vm.dgvImport_Data.Select(l => l.file_name).Order());
        w.rbMonth.IsChecked = true;
        Assert.Equal(["TAX_1"], vm.dgvImport_Data.Select(l => l.file_name));
        // From 40 days ago to yesterday takes in only the moved TAX_2 load.
        w.dateStart.SelectedDate = DateTime.Now.AddDays(-40);
        w.dateEnd.SelectedDate = DateTime.Now.AddDays(-1);
        w.rbInterval.IsChecked = true;
        Assert.Equal(["TAX_2"], vm.dgvImport_Data.Select(l => l.file_name));
        w.rbShablon.IsChecked = true;
        w.cbFilterType.SelectedIndex = 3;
        // With the chosen filter type, "_2.txt" keeps only the TAX_2 row, and the row counter
        // follows.
        w.tbSablon.Text = "_2.txt";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["TAX_2"], vm.dgvImport_Data.Select(l => l.file_name));
        Assert.Equal("1", w.tSSLnRows.Content);

        // Start and end are both today, and today's two ENP loads are listed, so the end day
        // counts as inside the interval.
        w.dateStart.SelectedDate = w.dateEnd.SelectedDate = DateTime.Now; // the end day is in the interval
        w.rbInterval.IsChecked = true;
        w.rbShowENP.IsChecked = true;
        Assert.True(w.dgvImportENP.IsVisible);
        Assert.Equal(["enp.xml", "other.xml"], vm.dgvImport_ENPData.Select(l => l.file_name).Order());
        // Index 2 keeps only the failed ENP load.
        w.cmbFileError.SelectedIndex = 2;
        Assert.Equal(["other.xml|Загружен с ошибкой"], vm.dgvImport_ENPData.Select(l => l.file_name + "|" + l.import_status));
        w.cmbFileError.SelectedIndex = 0;

        var tmp = Path.Combine(dir, "journal.xlsx");
        ExcelWorker.SaveDataSetAsExcel(PgSQLWorker.GetSMEVDataLogDT(DateTime.Now, DateTime.Now, SMEVType.ALL), tmp);
        // Two data rows: the two ENP loads logged today.
        AssertXlsx(tmp, "Путь к файлу", 2);
        ExcelWorker.SaveDataSetAsExcel(PgSQLWorker.GetDataLogDT(null, null, null), tmp);
        AssertXlsx(tmp, "file_path", 2);

        // Headless the save picker gives no file, as when it is cancelled: the export stops there.
        Assert.False(StartsExport(w.btn_ExcelExport));

        // the load is taken from the row chosen in the sorted grid
        w.dgvImportENP.CollectionView.SortDescriptions.Add(DataGridSortDescription.FromPath("file_name", System.ComponentModel.ListSortDirection.Descending));
        w.dgvImportENP.SelectedItem = vm.dgvImport_ENPData.Single(l => l.file_name == "enp.xml");
        Click(w.btnFLK_Delete);
        Pump(() => vm.dgvImport_ENPData.Count == 1, "Yes");
        // enp.xml's rows, file record and log line are gone. What remains is other.xml's failed
        // load, which had no rows.
        Assert.Equal("0|1|1", Q("select concat_ws('|', (select count(*) from mo_enp.enp), (select count(*) from mo_enp.file_info), (select count(*) from mo_enp.import_log))"));

        w.rbShowFNS.IsChecked = true;
        w.rbAllTime.IsChecked = true;
        w.dgvImport.CollectionView.SortDescriptions.Add(DataGridSortDescription.FromPath("file_name", System.ComponentModel.ListSortDirection.Descending));
        w.dgvImport.SelectedItem = vm.dgvImport_Data.Single(l => l.file_name == "TAX_2");
        Click(w.btnFLK_Delete);
        Pump(() => vm.dgvImport_Data.Count == 1, "Yes");
        // TAX_2 and all its rows are gone; TAX_1 keeps its two rows, one file record and one log
        // line.
        Assert.Equal("TAX_1|2|1|1", Q("select concat_ws('|', (select string_agg(distinct f.file_name, ',') from mo_data.bc_kls b join mo_data.file_info f using (file_id)), (select count(*) from mo_data.bc_kls), (select count(*) from mo_data.file_info), (select count(*) from mo_data.import_log))"));
        Close(w);
    }

    [AvaloniaFact]
    public void DataViewFindsTheLoadedEnpRowsByTheFiltersAndExports()
    {
        Start();
        XmlFileWorker.ParseENP(EnpXml(NewDir(), "enp.xml"));
        // Names exist only for Ромашка's OKTMO and KBK, so Лютик's row below shows both names
        // empty.
        Db.Scalar("insert into mo_dict.oktmo (kod, naim) values ('45301000', 'г. Москва'); insert into mo_dict.kbk (kod, naim, year) values ('18210102010011000110', 'НДФЛ', 2024)");
        var w = new DataViewWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        var vm = MainView.mvm;
        List<string> Find()
        {
            var before = vm.FindENPDG_Data;
            Click(w.btnFindENP);
            // Waits for a new collection object, not for a change in its contents, and "OK" closes
            // the boxes a search shows.
            Pump(() => vm.FindENPDG_Data != before && w.btnFindENP.IsEnabled, "OK");
            return vm.FindENPDG_Data.Select(r => string.Join("|", r.NaimKBK, r.NaimOKTMO, r.NaimTaxpayer, r.INN, r.KPP, r.Sum, r.OKTMO, r.INNAdb, r.KPPAdb, r.KBK)).ToList();
        }

        w.cB_Year.SelectedItem = "2024";
        // Index 4 finds the May payments, and index 3 below finds none.
        w.cB_Month.SelectedIndex = 4;
        // "77" keeps 7701000001 and drops 5001000002.
        w.tb_INNFilter.Text = "77";
        Assert.Equal(["НДФЛ|г. Москва|ООО Ромашка|7701000001|770101001|1500,75|45301000|7707329152|770701001|18210102010011000110"], Find());
        w.tb_INNFilter.Text = "";
        w.tb_NaimFilter.Text = "Лют";
        // The name and KBK filters together keep only the Лютик payment.
        w.tb_KBKFilter.Text = "1821060";
        Assert.Equal(["||ООО Лютик|5001000002|500101001|20|46701000|7707329152|770701001|18210601020041000110"], Find());
        w.cB_Month.SelectedIndex = 3;
        Assert.Empty(Find());

        var tmp = Path.Combine(NewDir(), "enp.xlsx");
        ExcelWorker.SaveDataSetAsExcel(PgSQLWorker.GetENPDataByFilters(new ENPSearchFilters { year = 2024, month = 5, INN = "77" }), tmp);
        // One data row: the one May payment whose INN has "77".
        AssertXlsx(tmp, "Наименование ОКТMО", 1);
        // No file from the save picker, so the export never turns its button off.
        Assert.False(StartsExport(w.btnExport));
        Close(w);
    }
}
