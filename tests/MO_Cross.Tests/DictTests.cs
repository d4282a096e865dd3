/*
 * Exercises the dictionary editing window against the database and a local dictionary site. Open
 * rebuilds the database with optional seed SQL, starts the main window, opens DictEditWindow
 * through the view model, and selects a year and a dictionary. The grid is reloaded
 * asynchronously, so Refill waits until the filter column combo gets a new ItemsSource, which
 * happens on every refill. Until polls for at most 15 seconds while pumping the dispatcher, and
 * returns without failing on timeout, so callers assert afterwards. Files are loaded by calling
 * the private BindData by reflection, and Dispose closes every window except the main and login
 * windows.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MO_Cross.Views;
using MO_Cross.Workers;
using MsBox.Avalonia.Windows;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>
/// Редактирование справочников, tried behind the licence check by opening DictEditWindow through
/// the menu's command. The dictionary sites are the stand-in of stubs/dictsite (services.sh).
/// </summary>
public class DictTests : IDisposable
{
    /// <summary>
    /// During the download test, the dictionary URLs in settings point at this host, and they are
    /// restored afterwards.
    /// </summary>
    const string Site = "http://localhost:5780";
    /// <summary>
    /// This code is used as a key across the kbk, budget and tax-data tables.
    /// </summary>
    const string Kbk = "18210102010011000110";
    static IReadOnlyList<Window> Windows => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("dict").FullName;
    DictEditWindow w;

    static void Until(Func<bool> done)
    {
        // Jobs are pumped every 20 ms until the condition holds or 15 seconds pass; a timeout is
        // not reported here.
        for (var end = DateTime.Now.AddSeconds(15); !done() && DateTime.Now < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The null-forgiving lookup means a wrong control name only shows up later as a
    /// NullReferenceException.
    /// </summary>
    T C<T>(string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// The row count is that of the ItemsSource collection, not of the visible rows.
    /// </summary>
    int Rows => ((ICollection)C<DataGrid>("dgvDict").ItemsSource!).Count;

    static void Click(Control button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs an action that refills the grid and waits for the refill.</summary>
    void Refill(Action action)
    {
        // The comparison is by reference: each refill assigns a new list to comboBox1, so an
        // action that triggers no refill makes Until wait the full 15 seconds.
        var before = C<ComboBox>("comboBox1").ItemsSource;
        action();
        Until(() => C<ComboBox>("comboBox1").ItemsSource != before);
    }

    void Open(string sql, int dict)
    {
        Db.Fresh();
        if (sql != "") Db.Scalar(sql);
        TestApp.StartMainWindow();
        MainView.mvm.ShowDictEditWindow();
        w = MainView.mvm.dictEditWindow;
        // The year is chosen before the dictionary, so the first load already uses it.
        C<ComboBox>("cmbYear").SelectedIndex = 11; // 2025
        Refill(() => C<ComboBox>("cmbDict").SelectedIndex = dict);
    }

    void Filter(string column, int type, string text) => Refill(() =>
    {
        // Filter types follow the combo's order: 0 is Contains and 1 is StartsWith, as the calls
        // below show.
        C<ComboBox>("comboBox1").SelectedItem = column;
        C<ComboBox>("comboBoxFilter").SelectedIndex = type;
        C<TextBox>("textBoxFilterValue").Text = text;
        // Pressing Enter in the value box applies the filter and starts a refill.
        C<TextBox>("textBoxFilterValue").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    });

    /// <summary>What btnLoadFromFile_Click does with the file chosen in its picker.</summary>
    void Load(string path) => typeof(DictEditWindow).GetMethod("BindData", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string), typeof(string)])!
        .Invoke(w, [path, "2025"]);

    static void AnswerYes()
    {
        // AnswerYes waits for a box to appear and does not drain the jobs afterwards, so callers
        // wait with Until for the result.
        Until(() => Windows.OfType<MsBoxWindow>().Any());
        var yes = Windows.OfType<MsBoxWindow>().Last().GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content! == "Yes");
        yes.Command!.Execute(yes.CommandParameter);
    }

    RowEditWindow Edit(string button, params string[] values)
    {
        Click(C<Button>(button));
        // RowToEdit holds the row's values in column order, so values[i] goes to column i.
        for (int i = 0; i < values.Length; i++) MainView.mvm.RowToEdit[i].Value = values[i];
        return Windows.OfType<RowEditWindow>().Last();
    }

    public void Dispose()
    {
        // ToList copies the list before closing; the main and login windows are kept for the tests
        // that follow.
        foreach (var x in Windows.Where(x => x is not MainWindow and not LoginWindow).ToList()) x.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void EachDictionaryShowsItsRowsAndFiltersThem()
    {
        // The seed gives KBK two rows in the selected year and one in the next year, one row in
        // each other dictionary for the selected year, and a fed_budget row in an earlier year
        // that must stay hidden.
        Open($@"insert into mo_dict.kbk values ('{Kbk}', 'Налог на доходы физических лиц', 2025),
                    ('18210606032041000110', 'Земельный налог с организаций', 2025), ('{Kbk}', 'НДФЛ', 2026);
                insert into mo_dict.oktmo values ('98701000', '1', 'Город Якутск', '', '');
                insert into mo_dict.okved_all values ('A', '01', 'Растениеводство', '');
                insert into mo_dict.okved (name_str, okved, nachalo, konec) values ('Сельское хозяйство', '01', '01', '03');
                insert into mo_dict.fed_budget (kod, naim, fed_bud, year) values ('{Kbk}', 'НДФЛ', 0.5, 2025), ('{Kbk}', 'НДФЛ', 0.4, 2024);
                insert into mo_dict.reg_budget (oktmo, kod, naim, reg_bud, year) values ('98701000', '{Kbk}', 'НДФЛ', 0.3, 2025);", 0);
        // Two rows are shown, because the year filter hides the next year's row.
        Assert.Equal(2, Rows);
        // The grid is bound to the view model's own collection instance.
        Assert.Same(MainView.mvm.KBK_dict_Data, C<DataGrid>("dgvDict").ItemsSource);

        Filter("naim", 0, "Земельн"); // Contains
        Assert.Equal("18210606032041000110", MainView.mvm.KBK_dict_Data.Single().kod);
        Filter("kod", 1, "182101"); // StartsWith
        Assert.Equal(Kbk, MainView.mvm.KBK_dict_Data.Single().kod);
        // The filter text is cleared before the year changes, so that only the year limits the
        // list.
        C<TextBox>("textBoxFilterValue").Text = "";
        Refill(() => C<ComboBox>("cmbYear").SelectedIndex = 12); // the year Equals 2026
        Assert.Equal("НДФЛ", MainView.mvm.KBK_dict_Data.Single().naim);

        Refill(() => C<ComboBox>("cmbYear").SelectedIndex = 11);
        for (int dict = 1; dict < 6; dict++)
        {
            Refill(() => C<ComboBox>("cmbDict").SelectedIndex = dict);
            // Each of dictionaries 1 to 5 shows its single row for the year; the earlier
            // fed_budget row is left out.
            Assert.Equal(1, Rows);
        }
        Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 4);
        Filter("fed_bud", 0, "0.5"); // a number column
        // FED_BUD is held as a string, so it is parsed to compare it as a number.
        Assert.Equal(0.5m, decimal.Parse(MainView.mvm.FedBudget_dict_Data.Single().FED_BUD!));
    }

    [AvaloniaFact]
    public void FilesOfEachFormatAreLoaded()
    {
        Open("", 0);
        var kbk = Path.Combine(dir, "kbk.txt");
        // A header line, then pipe-separated rows in code page 866. The first row's first eight
        // fields joined together (182, 1, 01, 02, 010, 01, 1000, 110) spell Kbk.
        File.WriteAllText(kbk, "GLAV|GR|PGR|ST|PST|EL|PROG|KOSGU|NAIM|DATE_B|DATE_E|NPA\n182|1|01|02|010|01|1000|110|Налог на доходы физических лиц|01.01.2023||\n"
            + "182|1|06|06|032|04|1000|110|Земельный налог|01.01.2023||\n", Encoding.GetEncoding(866));
        Load(kbk);
        Assert.Equal(2, Rows);
        Assert.Equal(2L, Db.Scalar("select count(*) from mo_dict.kbk where year = 2025"));
        Assert.Equal(Kbk, Db.Scalar("select kbk from mo_dict.listkbk2 where idparent = 10"));
        // Rows with only three fields are refused, and the table keeps its two rows.
        File.WriteAllText(kbk, "182|1|01\n182|1|01\n", Encoding.GetEncoding(866));
        Load(kbk); // the wrong shape is refused
        Assert.Equal(2L, Db.Scalar("select count(*) from mo_dict.kbk"));

        Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 1);
        var oktmo = Path.Combine(dir, "oktmo.csv");
        File.WriteAllText(oktmo, "\"98\";\"701\";\"000\";\"000\";\"4\";\"1\";\"Город Якутск\";\"\";\"\";\"\";\"1\";\"01.01.2014\";\"01.01.2014\"\n"
            + "\"98\";\"701\";\"000\";\"001\";\"8\";\"2\";\"г Якутск\";\"\";\"\";\"\";\"1\";\"01.01.2014\";\"01.01.2014\"\n");
        Load(oktmo);
        Assert.Equal("г Якутск", Db.Scalar("select naim from mo_dict.oktmo where kod = '98701000001'"));
        Assert.Equal(2, Rows);

        Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 4);
        var budget = Path.Combine(dir, "fed_budget.xlsx");
        var book = new XSSFWorkbook();
        var sheet = book.CreateSheet();
        // A row of 16 cells under a header row; "0,85" with a decimal comma is read into reg_bud
        // as 0.85.
        string[] row = [Kbk, "НДФЛ", "0", "0,85", "0.15", "", "", "", "", "", "", "", "", "", "", ""];
        var (head, data) = (sheet.CreateRow(0), sheet.CreateRow(1));
        for (int i = 0; i < row.Length; i++)
        {
            head.CreateCell(i).SetCellValue("C" + i);
            data.CreateCell(i).SetCellValue(row[i]);
        }
        using (var f = File.Create(budget)) book.Write(f);
        Load(budget);
        Assert.Equal(0.85m, Db.Scalar($"select reg_bud from mo_dict.fed_budget where year = 2025 and kod = '{Kbk}'"));
        Assert.Equal(1, Rows);
    }

    [AvaloniaFact]
    public void RowsAreAddedEditedDeletedAndExported()
    {
        Open("", 4);
        // For fed_budget, RowToEdit index 3 is reg_bud, so "0,85" is saved there.
        Click(Edit("btnAdd", Kbk, "НДФЛ", "0", "0,85").btnSave);
        Assert.Equal(0.85m, Db.Scalar($"select reg_bud from mo_dict.fed_budget where year = 2025 and kod = '{Kbk}'"));
        Assert.Equal(1, Rows);

        C<DataGrid>("dgvDict").SelectedItem = MainView.mvm.FedBudget_dict_Data[0];
        var edit = Edit("btnEdit");
        Assert.Equal(0.85m, decimal.Parse(MainView.mvm.RowToEdit[3].Value));
        // Quotes, commas and an apostrophe in the name must be stored verbatim.
        MainView.mvm.RowToEdit[1].Value = "НДФЛ (ст. 227 НК РФ, 'ИП')";
        MainView.mvm.RowToEdit[3].Value = "0.7";
        Click(edit.btnSave);
        Assert.Equal(0.7m, Db.Scalar($"select reg_bud from mo_dict.fed_budget where year = 2025 and kod = '{Kbk}'"));
        Assert.Equal("НДФЛ (ст. 227 НК РФ, 'ИП')", Db.Scalar("select naim from mo_dict.fed_budget"));
        // The edit updates the row in place, so the table still holds a single row.
        Assert.Equal(1L, Db.Scalar("select count(*) from mo_dict.fed_budget"));

        // Headless the save picker gives no file, as when it is cancelled: the export stops there.
        Click(C<Button>("btnExport"));
        // When no file is chosen, the export button is left enabled.
        Assert.True(C<Button>("btnExport").IsEnabled);

        // Export (what btnExport_Click writes after its picker), delete, and the export loads back.
        var export = Path.Combine(dir, "fed_budget.xlsx");
        ExcelWorker.SaveDataSetAsExcel(PgSQLWorker.GetFullDictData("fed_budget", 2025), export);
        C<DataGrid>("dgvDict").SelectedItem = MainView.mvm.FedBudget_dict_Data[0];
        Click(C<Button>("btnDelete"));
        Assert.Equal(0L, Db.Scalar("select count(*) from mo_dict.fed_budget"));
        Load(export);
        // The exported workbook loads back with the same reg_bud value.
        Assert.Equal(0.7m, Db.Scalar($"select reg_bud from mo_dict.fed_budget where year = 2025 and kod = '{Kbk}'"));

        Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 3);
        Click(Edit("btnAdd", "Сельское хозяйство 'АПК'", "01", "01", "03").btnSave);
        // The apostrophe survives the insert into okved.
        Assert.Equal("Сельское хозяйство 'АПК'", Db.Scalar("select name_str from mo_dict.okved where okved = '01'"));
    }

    [AvaloniaFact]
    public void UndefinedCodesAreThoseOfTheTaxDataMissingFromTheDictionary()
    {
        // Tax data with two KBK codes, only one of which is in the dictionary; the second row has
        // an empty OKTMO.
        Open($@"insert into mo_data.bc_kls (""S20300"", ""S20200"") values ('{Kbk}', '98701000'), ('18210606032041000110', '');
                insert into mo_dict.kbk values ('18210606032041000110', 'Земельный налог', 2025);", 0);
        Refill(() => Click(C<Button>("btnUndefFill")));
        Assert.Equal("kbkFill", MainView.mvm.DictEditWindowTag);
        // The only undefined KBK is the one missing from the dictionary.
        Assert.Equal(Kbk, PgSQLWorker.GetUndefinedDictData("kbk", 2025).Rows.Cast<System.Data.DataRow>().Single()["kod"]);
        // OKTMO is empty after the fresh database, so the one non-empty code is undefined and the
        // empty value is not listed.
        Assert.Equal("98701000", PgSQLWorker.GetUndefinedDictData("oktmo").Rows.Cast<System.Data.DataRow>().Single()["kod"]);
    }

    [AvaloniaFact]
    public void NewerDictionariesAreDownloadedFromTheSite()
    {
        // The settings object is shared by all tests, so the finally block puts the URLs back.
        var settings = Properties.Settings.Default;
        settings.OKTMOUrl = Site + "/opendata/7708234640-oktmo";
        settings.KBKUrl = Site + "/dictionaries/kbk/ADM_FNS_24042023.txt";
        try
        {
            // The site's date (01.01.2025) is no newer than the stored version: no question.
            Open("update mo_dict.versions set version = '2025-01-01' where name = 'oktmo'", 1);
            // The label is filled once the version check has finished, and no question is asked
            // because the site is not newer.
            Until(() => (string)C<Label>("dictVersionLabel").Content! != "");
            Assert.Empty(Windows.OfType<MsBoxWindow>());

            Db.Scalar("update mo_dict.versions set version = '2024-12-31' where name = 'oktmo'");
            w.CheckDictVersions("oktmo");
            AnswerYes();
            // NetWorker picks the link with the greatest data- date, and that file holds two rows.
            Until(() => (long)Db.Scalar("select count(*) from mo_dict.oktmo") == 2); // the newest of the two files
            Assert.Equal(2, Rows);
            // The site's dd.MM.yyyy date is stored as yyyy-MM-dd.
            Assert.Equal("2025-01-01", Db.Scalar("select version from mo_dict.versions where name = 'oktmo'"));

            foreach (var box in Windows.OfType<MsBoxWindow>().ToList()) box.Close();
            // Switching to KBK starts its check; the date is the eight ddMMyyyy digits before
            // ".txt" in the file's URL.
            Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 0);
            AnswerYes();
            Until(() => (long)Db.Scalar("select count(*) from mo_dict.kbk where year = 2025") == 2);
            Assert.Equal("2023-04-24", Db.Scalar("select version from mo_dict.versions where name = 'kbk'"));
            Assert.Equal(Kbk, Db.Scalar("select kbk from mo_dict.listkbk2 where idparent = 10"));

            // A newer file that cannot be downloaded: the error is shown and the version stays.
            var page = Directory.CreateDirectory(Path.Combine(dir, "opendata", "7708234640-okvedva")).FullName;
            // The page links a CSV that does not exist in this directory, so the newer version is
            // found but its download fails.
            File.WriteAllText(Path.Combine(page, "index.html"), "<a href=\"data-20260601-structure-20140101.csv\">csv</a> Дата последнего внесения изменений 01.06.2026");
            settings.OKVEDUrl = Path.Combine(page, "index.html");
            foreach (var box in Windows.OfType<MsBoxWindow>().ToList()) box.Close();
            Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 2);
            AnswerYes();
            bool ErrorShown() => Windows.OfType<MsBoxWindow>().SelectMany(b => b.GetLogicalDescendants().OfType<TextBox>()).Any(t => t.Text?.StartsWith("Ошибка загрузки справочника") == true);
            Until(ErrorShown);
            Assert.True(ErrorShown());
            // The okved version keeps the value it had after the fresh database.
            Assert.Equal("2000-01-01", Db.Scalar("select version from mo_dict.versions where name = 'okved'"));

            // Versions that cannot be read are none.
            Db.Scalar("drop table mo_dict.versions");
            // GetDictVersions returns null when the versions table cannot be read.
            Assert.Null(PgSQLWorker.GetDictVersions());
        }
        finally
        {
            settings.OKVEDUrl = "https://rosstat.gov.ru/opendata/7708234640-okvedva";
            settings.OKTMOUrl = "https://rosstat.gov.ru/opendata/7708234640-oktmo";
            settings.KBKUrl = "https://nalogypro.ru/dictionaries/kbk/ADM_FNS_24042023.txt";
        }
    }

    [AvaloniaFact]
    public void AutoFillWindowsOpenForTheBudgetNormsAndCopyAnotherYear()
    {
        // Budget norms exist only in an earlier year, so the selected year starts with no rows.
        Open($@"insert into mo_dict.fed_budget (kod, naim, fed_bud, year) values ('{Kbk}', 'НДФЛ', 0.5, 2023);
                insert into mo_dict.reg_budget (oktmo, kod, naim, reg_bud, year) values ('98701000', '{Kbk}', 'НДФЛ', 0.3, 2023);", 4);
        Assert.Equal(0, Rows);
        Click(C<Button>("btnAutoFill"));
        var fed = Windows.OfType<AutoFillWindow>().Single();
        Refill(() => Click(fed.btn_copy)); // from 2023, the year it offers, into 2025
        Assert.Equal(0.5m, decimal.Parse(MainView.mvm.FedBudget_dict_Data.Single().FED_BUD!));
        Refill(() => C<ComboBox>("cmbDict").SelectedIndex = 5);
        Click(C<Button>("btnAutoFill"));
        // The OKTMO auto-fill copies reg_budget into the selected year, which leaves the source
        // row and its copy.
        Refill(() => Click(Windows.OfType<AutoFillOKTMOWindow>().Single().btn_copy));
        Assert.Equal("98701000", MainView.mvm.RegBudget_dict_Data.Single().OKTMO);
        Assert.Equal(2L, Db.Scalar("select count(*) from mo_dict.reg_budget"));
    }
}
