/*
 * Builds one fixed data set through the program's own import and dictionary loaders, then drives
 * each report worker and reads single numeric cells back from the Excel files it writes. Load
 * recreates the database before every test, so the tests start from the same rows; Run fills the
 * same ReportParam the reports window would, lets a test override fields, runs the worker
 * synchronously and fails on any PostgreSQL error written to the day's log. Figure opens the
 * written workbook and returns one cell. The last test drives ReportsWindow itself under the
 * headless dispatcher, using Until to pump UI jobs while waiting.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MO_Cross.Entity;
using MO_Cross.Views;
using MO_Cross.Workers;
using MO_Cross.Workers.Report;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>The enp, debt, dynamic, okved, system and budget reports over data loaded by the program's own code.</summary>
public class ReportTests
{
    /// <summary>
    /// A and B are the two 20-character codes used in S20300, the KBK dictionary and the budget
    /// norms; O1 and O2 are the two S20200 and OKTMO codes. In the data A always goes with O1 and B
    /// with O2.
    /// </summary>
    const string A = "18210102010011000110", B = "18210601030101000110", O1 = "46701000", O2 = "46702000";

    /// <summary>Files of January 2025 and December 2024 (halved figures), ENP payments, dictionaries.</summary>
    static void Load()
    {
        // Drops and rebuilds the database, so rows from an earlier test or from the setup of a
        // theory case never add to the expected sums.
        Db.Fresh();
        // k scales every amount of a file, so the December file carries half the January figures:
        // for example, N30100 of A is 1000 in January and 500 in December.
        foreach (var (year, month, k) in new[] { (2025, 1, 1.0), (2024, 12, 0.5) })
        {
            // The first two rows carry the N-columns for A/O1 and B/O2. The last two leave S20300
            // empty and fill the organisation fields (S60xxx, N70000) and the person fields
            // (S50xxx, N60000).
            var tax = new TAXFile { fileName = $"t{year}.txt", filePath = $"/tmp/t{year}.txt", fileType = "TAX", fileYear = year, fileMonth = month,
                recipientName = "", senderName = "", senderPhone = "", senderPosition = "", senderFIO = "", docsCount = "4" };
            // The log row is written first because the id it returns is the FILE_ID of the rows
            // below.
            tax.fileID = PgSQLWorker.ImportLog(tax, 0);
            var date = new DateTime(year, month, 1);
            PgSQLWorker.BulkInsertBcKls([
                new BC_KLS { FILE_ID = tax.fileID, DATADOK = date, S10100 = "47.11", S10200 = "01", S20200 = O1, S20300 = A, N30100 = 1000 * k, N30110 = 1000 * k,
                    N30200 = 900 * k, N30210 = 900 * k, N40100 = 300 * k, N40110 = 300 * k, N40200 = 250 * k, N50000 = 10 },
                new BC_KLS { FILE_ID = tax.fileID, DATADOK = date, S10200 = "13", S20200 = O2, S20300 = B, N30100 = 500 * k, N30110 = 500 * k,
                    N30200 = 400 * k, N30210 = 400 * k, N40100 = 60 * k, N40110 = 60 * k, N40200 = 60 * k },
                new BC_KLS { FILE_ID = tax.fileID, DATADOK = date, S20300 = "", S60400 = "ООО Ромашка", S60500 = "7701000001", S60700 = A, S60800 = O1, S60900 = "47.11", N70000 = 150 * k },
                new BC_KLS { FILE_ID = tax.fileID, DATADOK = date, S20300 = "", S50500 = "Иванов И.И.", S50700 = "770100000001", S50800 = B, S50900 = O2, N60000 = 40 * k },
            ]);
            // Called again with 1, and only after the rows are inserted.
            PgSQLWorker.ImportLog(tax, 1);
        }
        // The SMEV log uses the same two-step pattern: 0 to get the id for the ENP rows, then 1
        // after them.
        var smev = new SMEVFile { fileName = "enp.xml", filePath = "/tmp/enp.xml", SMEVType = SMEVType.ENP, RequestID = "1", ResponseID = "2", MessageNumber = 1, MessageCount = 1 };
        smev.fileID = PgSQLWorker.ImportSMEVLog(smev, 0);
        // Three ENP payments of A in O1: 120 and 30 fall in 2025 (sum 150) and 100 in the previous
        // year, which feeds the lastyear report.
        PgSQLWorker.BulkInsertEnp([.. new[] { (120, new DateTime(2025, 1, 15)), (30, new DateTime(2025, 2, 5)), (100, new DateTime(2024, 1, 10)) }.Select(p =>
            new ENP { FileID = smev.fileID, Naim = "ООО Ромашка", INN = "7701000001", KPP = "770101001", KBK = A, Oktmo = O1, Summ = p.Item1, Date = p.Item2 })]);
        PgSQLWorker.ImportSMEVLog(smev, 1);
        // A has a KBK entry for both years and B only for 2025.
        PgSQLWorker.BulkInsertKBK([new KBK { kod = A, naim = "НДФЛ", year = 2025 }, new KBK { kod = B, naim = "Налог на имущество физических лиц", year = 2025 }, new KBK { kod = A, naim = "НДФЛ", year = 2024 }]);
        PgSQLWorker.BulkInsertOKTMO([new OKTMO { kod = O1, naim = "Город" }, new OKTMO { kod = O2, naim = "Село" }]);
        PgSQLWorker.BulkInsertOKVEDList([new OKVEDList { id = "1", name_str = "Торговля", OKVED = "G", Kod_str = "1100", nachalo = "450000", konec = "479999", Kod_str1 = "", adm = "" }]);
        // A in O1: 90% to the region, 10% to the settlement
        PgSQLWorker.BulkInsertRegBudget([new RegBudget { OKATO = "", KOD = A, NAIM = "", REG_BUD = "90", BUD_M_MR = "0", BUD_M_P = "10", BUD_M_GO = "0", BUD_M_DOP = "0", BUD_M_GD = "0",
            BUD_M_VR = "0", BUD_M_PS = "0", BUD_DR_REG = "0", BUD_FFOMS = "0", BUD_TFOMS = "0", BUD_FSS = "0", BUD_PFR = "0", OKTMO = O1 }], 2025);
        // The federal-norm row for A splits 80 to REG_BUD and 20 to BUD_M_MR. The gd case of a
        // later test raises bud_m_gd on this row.
        PgSQLWorker.BulkInsertFedBudget([new FedBudget { KOD = A, NAIM = "", FED_BUD = "0", REG_BUD = "80", BUD_M_MR = "20", BUD_M_P = "0", BUD_M_GO = "0", BUD_M_DOP = "0", BUD_M_GD = "0",
            BUD_M_VR = "0", BUD_M_PS = "0", BUD_DR_REG = "0", BUD_FFOMS = "0", BUD_TFOMS = "0", BUD_FSS = "0", BUD_PFR = "0" }], 2025);
        // system dictionaries of the old version (no loader in this one)
        Db.Scalar($"insert into mo_dict.okved_system values (1,'Торговля','G','1100','450000','479999'); insert into mo_dict.listkbk1 values (10,'НДФЛ',10); "
            + $"insert into mo_dict.listkbk2 values (1,10,'{A}','НДФЛ','2015-01-01','2079-01-01');");
    }

    /// <summary>What the program logs while run works (the workers log a failed query and go on).</summary>
    static string LogOf(Action run)
    {
        // The log file is named by today's date under Logger.Folder. The length read before the
        // run lets only the text appended during it be returned; when no file existed before,
        // everything written is returned.
        var log = Path.Combine(Services.Logger.Folder, "ex_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log");
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        run();
        return File.Exists(log) ? File.ReadAllText(log)[before..] : "";
    }

    /// <summary>Runs a worker as ReportsWindow does and returns the figure at (sheet, row, column) of its file.</summary>
    static double? Run(string name, string tag, (int s, int r, int c)? at, Action<ReportParam> set = null)
    {
        // Only the dynamic worker gets an .xls path; Figure chooses the HSSF or XSSF reader from
        // this extension.
        var report = new Report { ID = 1, reportName = name, outputPath = Path.Combine(Path.GetTempPath(), $"{name}_test.{(tag == "dynamic" ? "xls" : "xlsx")}"),
            reportParam = new ReportParam { year = "2025", month = "1", KBK = "", KBKList = "", KBKElementCode = "", OKTMO = "", npCode = "", npStatus = "",
                paymentType = name.StartsWith("rmo_anom4") ? "02-Налог" : "01-Все виды платежа", measureUnit = "Рублей", reportForm = ReportForm.KBK, OKVED = "",
                OKVEDList = "", isSeparator = "Да", isInteger = "Нет", isNull = "Нет", budget = tag == "enp" ? "" : "По зачислению на ЕКС УФК (40101)", INN = "",
                isKBKGroup = "Нет", KBKFilterList = [], IgnoreKBKFilterList = [] } };
        // Applied after the defaults, so a test changes only the fields it sets.
        set?.Invoke(report.reportParam);
        // An output left over from an earlier run would otherwise satisfy the existence check
        // below.
        File.Delete(report.outputPath);
        // Wait blocks until the worker's task ends; an exception thrown by the worker surfaces as
        // an AggregateException here.
        var log = LogOf(() => (tag switch
            {
                "enp" => EnpReportWorker.GenerateReportAsync(report),
                "debt" => DebtReportWorker.GenerateReportAsync(report),
                "dynamic" => DynamicReportWorker.GenerateReportAsync(report),
                "okved" => OKVEDReportWorker.GenerateReportAsync(report),
                "system" => SystemReportWorker.GenerateReportAsync(report),
                _ => BudgetReportWorker.GenerateReportAsync(report),
            }).Wait());
        // The workers log a failed query instead of throwing it, so this is what turns a SQL error
        // into a test failure.
        Assert.DoesNotContain("PostgresException", log);
        // With a position, the cell value is returned. Without one, null is returned when the file
        // exists, and FileNotFoundException is thrown when it does not.
        return at is { } p ? Figure(report.outputPath, p.s, p.r, p.c) : File.Exists(report.outputPath) ? null : throw new FileNotFoundException(name);
    }

    /// <summary>
    /// Sheet and column indexes are zero-based, as in NPOI; a negative row means the sheet's last
    /// row, which is where totals sit in several reports.
    /// </summary>
    static double Figure(string path, int s, int r, int c)
    {
        using var file = File.OpenRead(path);
        IWorkbook book = path.EndsWith(".xls") ? new HSSFWorkbook(file) : new XSSFWorkbook(file);
        var sheet = book.GetSheetAt(s);
        // Reads the cell as a number, so the expected figures must be numeric cells.
        return sheet.GetRow(r < 0 ? sheet.LastRowNum : r).GetCell(c).NumericCellValue;
    }

    /// <summary>
    /// Runs every report against one Load, since none of the workers changes the data.
    /// </summary>
    [Fact]
    public void EveryReportOfTheTreeWritesItsFileWithTheSumsOfTheData()
    {
        Load();
        // report, worker tag, (sheet, row (-1: last), column) of a figure, the figure from the data above
        var cases = new (string, string, (int, int, int)?, double)[]
        {
            ("mo_enp_month", "enp", (1, 5, 5), 150), // ENP of 2025: 120 + 30
            ("mo_enp_lastyear", "enp", (1, 3, 6), 100), // ENP of January 2024
            ("mo_zadol_ul", "debt", (1, 7, 5), 150),
            ("mo_zadol_kbk", "debt", (1, -1, 7), 30), // paid in February by ENP
            ("mo_zadol_month", "debt", (1, -1, 5), 190), // 150 + 40 (ФЛ)
            ("mo_din_kv_oktmo", "dynamic", (2, 14, 1), 1500), // accrued in the 1st quarter
            ("mo_Din_mes_oktmo", "dynamic", (4, 14, 1), 1300), // received in January
            ("mo_din_nedoimka", "dynamic", (1, 4, 2), 125), // arrears of A on 01.01.2025 (December file)
            ("mo_otrsl4_oktmo", "okved", (1, 9, 4), 1000),
            ("mo_Otrsl3_oktmo", "okved", (1, 9, 4), 1000),
            ("mo_Otrsl1_oktmo", "okved", (1, 9, 4), 300),
            ("mo_Otrsl5_OKTMO", "okved", (1, 9, 5), 900),
            ("mo_Otrsl2_oktmo", "okved", (1, -1, 1), 360),
            ("mo_otrsl53_oktmo", "okved", (1, -1, 1), 1000),
            ("mo_NaUpZa2_oktmo", "okved", null, 0),
            ("mo_zad1_t1_oktmo", "okved", null, 0),
            ("mo_zad1_09_t1_oktmo", "okved", null, 0),
            ("mo_k4nm1", "system", (1, 8, 3), 300),
            ("rmo_anom41", "system", null, 0),
            ("rmo_anom42", "system", null, 0),
            ("rmo_anom1", "system", null, 0),
            ("ba1NM08", "system", (1, 6, 3), 1000),
            ("mo_bud4_15oktmo", "budget", (1, 9, 1), 300),
            ("mo_bud1_15oktmo", "budget", (1, 9, 1), 1000),
            ("mo_bud2_15oktmo", "budget", (1, 9, 1), 900),
            ("mo_bud3_15oktmo", "budget", (1, 9, 1), 250),
        };
        // For cases with a null position the expected figure is replaced by null, so only the
        // file's existence is checked. The name inside the tuple identifies the failing report in
        // the assertion message.
        foreach (var (name, tag, at, figure) in cases)
            Assert.Equal((name, at == null ? null : figure), (name, Run(name, tag, at, name == "rmo_anom42" ? p => p.paymentType = "03-Пени и штрафы" : null)));
    }

    /// <summary>
    /// The expected figures follow from the data: 1 is 1000 in thousands; 0.19 is (150 + 40) /
    /// 1000; 0.3 is 300 in thousands.
    /// </summary>
    [Theory]
    [InlineData("mo_bud1_15oktmo", "budget", "Тыс. рублей", "", "", 1)]
    [InlineData("mo_zadol_month", "debt", "Тыс. рублей", "00-Все", "", 0.19)] // every budget
    [InlineData("mo_zadol_month", "debt", "Рублей", "03-Местный бюджет", "okved", 15)] // 10% of 150 in O1
    [InlineData("mo_din_kv_oktmo", "dynamic", "Рублей", "02-Субьекта РФ", "", 900)] // 90% of 1000, B has no norm
    [InlineData("mo_k4nm1", "system", "Тыс. рублей", "", "year", 0.3)] // "За весь год"
    [InlineData("mo_enp_lastyear", "enp", "Рублей", "", "oktmo", 100)]
    [InlineData("mo_enp_lastyear", "enp", "Рублей", "01-Федеральный", "rnrdb", 100)] // A's own federal share (100%), not B's (50%)
    public void UnitsBudgetsAndFiltersShapeTheFigure(string name, string tag, string unit, string budget, string filter, double figure)
    {
        Load();
        // For the rnrdb case only, share rows are added for both codes in O1, so the figure shows
        // which code's share was applied.
        if (filter == "rnrdb") Db.Scalar($"insert into mo_dict.rnrdb values ('{B}', '{O1}', 50, 2024), ('{A}', '{O1}', 100, 2024)");
        (int, int, int) at = tag switch { "budget" => (1, 9, 1), "debt" => (1, -1, 5), "dynamic" => (2, 14, 1), "system" => (1, 8, 3), _ => (1, 3, 6) };
        // Only fields named by the case change; any other filter keeps Run's default.
        Assert.Equal(figure, Run(name, tag, at, p =>
        {
            p.measureUnit = unit;
            p.isInteger = "Нет";
            if (budget != "") p.budget = budget;
            if (filter == "okved") p.OKVED = "G 47.11 - Торговля";
            if (filter == "year") p.month = "";
            if (filter == "oktmo") p.OKTMO = O1 + " - Город";
        }));
    }

    /// <summary>A figure that rests on one column, code or period of the data.</summary>
    [Theory]
    [InlineData("mo_bud1_15oktmo", "budget", 1, 9, 1, "05", 70)] // "05-Штрафы" is the N30130 column
    [InlineData("mo_bud1_15oktmo", "budget", 1, 9, 5, "gd", 350)] // local budgets of an FKB code: 10% + the federal norm's 20% + 5% (gd)
    [InlineData("mo_bud2_15oktmo", "budget", 1, 9, 5, "gd", 315)]
    [InlineData("mo_enp_lastyear", "enp", 1, 3, 7, "", 120)] // January 2025, as January 2024 beside it
    [InlineData("ba1NM08", "system", 1, 6, 4, "", 900)] // received less refunded
    [InlineData("rmo_anom1", "system", 5, 7, 10, "18210402100010000110", 77)] // column 8 of sheet 5 takes both codes of its pair
    [InlineData("rmo_anom1", "system", 2, 7, 14, "18210402100010000110", 77)] // column 12 of sheet 2 is group 32, not column 11's 31
    [InlineData("rmo_anom1", "system", 1, -1, 16, "18210402100010000110", 77)] // the totals row of sheet 1 sums column 14 (group 20) too
    [InlineData("rmo_anom41", "system", 1, -1, 16, "18210402100010000110", 77)] // and so does that of rmo_anom41
    public void EachFigureTakesItsOwnColumnCodeAndPeriod(string name, string tag, int sheet, int row, int column, string setup, double figure)
    {
        // Each setup changes the data after Load and before the worker runs.
        Load();
        // Only A rows get N30130, so the 05 case reads 70 from A alone.
        if (setup == "05") Db.Scalar($"update mo_data.bc_kls set \"N30130\" = 70 where \"S20300\" = '{A}'");
        if (setup == "gd") Db.Scalar($"update mo_dict.fed_budget set bud_m_gd = 5 where kod = '{A}'");
        // A 20-character setup is a KBK code. It is put into groups 10, 20 and 32, and one row of
        // 77 per 2025 file is added for it in O1, so each expected 77 comes from that single row.
        if (setup.Length == 20)
            Db.Scalar($"insert into mo_dict.listkbk1 values (20, 'Группа 20', 20), (32, 'Группа 32', 32); insert into mo_dict.listkbk2 values (2, 10, '{setup}', 'Госпошлина', '2015-01-01', '2079-01-01'), "
                + $"(3, 20, '{setup}', '', '2015-01-01', '2079-01-01'), (4, 32, '{setup}', '', '2015-01-01', '2079-01-01'); insert into mo_data.bc_kls (file_id, \"S10100\", \"S20200\", \"S20300\", \"N30100\", \"N30200\", \"N30300\", \"N40110\") "
                + $"select file_id, '47.11', '{O1}', '{setup}', 77, 77, 0, 77 from mo_data.file_info where file_year = 2025");
        // The paymentType override is needed only for the N30130 case.
        Assert.Equal(figure, Run(name, tag, (sheet, row, column), p => { if (setup == "05") p.paymentType = "05-Штрафы"; }));
    }

    /// <summary>
    /// ReportsWindow: the chosen report goes to the queue with its progress bar and "Открыть", is written
    /// into the reports folder and only then re-enables "Построить отчёт".
    /// </summary>
    [AvaloniaFact]
    public void ReportsWindowQueuesTheReportAndWritesItIntoTheReportsFolder()
    {
        // Load also resets the data the window reads while it loads its dictionaries and KBK list.
        Load();
        // The window saves the reports folder into the settings, so the old value is kept and put
        // back in finally.
        var oldFolder = Properties.Settings.Default.ReportsFolder;
        // A new folder per run, so the report found below can only be this run's.
        var folder = Path.Combine(Path.GetTempPath(), "mo_reports_" + Guid.NewGuid().ToString("N"));
        try
        {
            // Not shown: the headless layout of a queued row loops ("Infinite layout loop detected"; not so under Xvfb).
            var window = new ReportsWindow();
            Until(() => window._reports != null && Views.MainView.mvm.dgv_kbkList_Data.Count == 2); // its Loaded ran: dictionaries and KBK list loaded
            // The empty second argument leaves the protocols folder unset.
            window.ReportsFolderAndProtokolsFolderSettings(folder, "");
            Assert.Equal(folder, Properties.Settings.Default.ReportsFolder);

            // no report chosen: the button comes back on, here and in the main view's group
            window.btnRunReport.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The MainView is found inside the main window of the desktop lifetime that TestApp
            // installs.
            var view = ((Window)((Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).MainWindow!).GetVisualDescendants().OfType<MainView>().Single();
            view.btnRunReport.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Both buttons must be enabled again after a click with nothing selected.
            Assert.True(window.btnRunReport.IsEnabled && view.btnRunReport.IsEnabled);

            // The tree item is found by its control name, which matches the report name.
            window.trReports.SelectedItem = window.FindControl<TreeViewItem>("mo_enp_month");
            // The unit combo box is found by its label text among the report filters.
            Filter("Ед. измерения").SelectedItem = "Рублей";
            window.btnRunReport.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Polling lets the dispatcher run the queued work until the button comes back on.
            Until(() => window.btnRunReport.IsEnabled);

            // Single also checks that only one report was queued by the click.
            var report = window._reports.Values.Single();
            Assert.Equal(folder, Path.GetDirectoryName(report.outputPath));
            // The same 150 (120 + 30) that the direct worker run gives for this report.
            Assert.Equal(150, Figure(report.outputPath, 1, 5, 5));
            // The queued row's Grid holds the report title, the progress bar and the open button
            // as children 0, 1 and 2.
            var row = (Grid)((ListBoxItem)Views.MainView.mvm.ReportsQueue[1]).Content!;
            Assert.Equal("Начисления по сведениям о распределении ЕНП в разрезе организаций помесячно", ((Label)row.Children[0]).Content);
            Assert.Equal("Открыть", ((Button)row.Children[2]).Content);
            // Waited for rather than read once, and it must reach 100.
            Until(() => ((ProgressBar)row.Children[1]).Value == 100);
        }
        finally
        {
            // Saved again so the restored folder also persists.
            Properties.Settings.Default.ReportsFolder = oldFolder;
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// Each filter row is a Grid with the Label as child 0 and the ComboBox as child 1. Single
    /// throws when no label, or more than one, has the name.
    /// </summary>
    static ComboBox Filter(string name) => Views.MainView.mvm.ReportFilters.Cast<ListBoxItem>().Select(i => (Grid)i.Content!)
        .Where(g => ((Label)g.Children[0]).Content as string == name).Select(g => (ComboBox)g.Children[1]).Single();

    static void Until(Func<bool> done)
    {
        // Runs pending UI jobs every 20 ms for up to 60 seconds, and returns as soon as the
        // condition holds.
        for (var end = DateTime.Now.AddSeconds(60); !done() && DateTime.Now < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
        // The final check makes a timeout fail the test instead of passing silently.
        Assert.True(done());
    }
}
