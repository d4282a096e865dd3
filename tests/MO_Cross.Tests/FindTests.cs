using System.Data;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MO_Cross.Entity;
using MO_Cross.Views;
using MO_Cross.Workers;
using MsBox.Avalonia.Windows;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>Информация от УФНС: FindAndViewWindow over two TAX files loaded by FileWorker.ParseBcKls.</summary>
public class FindTests
{
    const string Head = "ИдФайл:{0}\nТипИнф:ТАХ\nИдПол:ФУ\nНаимОтпр:УФНС\nТелОтпр:1\nДолжнОтпр:Н\nФИООтпр:И\nВерсФорм:1\nВерсПрог:1#{1}\nКолДок:2\n@@@\n";
    const string Doc = "ИдДок:{0}\nДатаДок:01.04.2024\n10100:{1}\n10200:{2}\n10300:{3}\n";
    const string Row = "20200:{0}\n20300:{1}\n30100:{2}\n30110:{2}\n";
    const string Land = "18210601020041000110", Ndfl = "18210102010011000110";

    static IClassicDesktopStyleApplicationLifetime Lifetime => (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    static void Jobs(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        Dispatcher.UIThread.RunJobs();
    }

    static void LoadTax(string name, string text)
    {
        var path = Path.Combine(Path.GetTempPath(), name + ".txt");
        File.WriteAllText(path, text, Encoding.GetEncoding(1251));
        FileWorker.ParseBcKls(path, new ProgressBar());     // as Приём passes its bar
    }

    /// <summary>
    /// March 2024: firm 47.11/01/00 on OKTMO 45301000, land tax 1 500 000; a person 0/13/19 of INN
    /// 500100732259 on 45302000 with NDFL 2 500 and a zero land-tax row. April 2024: the firm's 7 000.
    /// </summary>
    static FindAndViewWindow Open()
    {
        Db.Fresh();
        LoadTax("TAX_find_03", string.Format(Head, "TAX_find_03", "03.2024")
            + string.Format(Doc, 1, "47.11", "01", "00") + string.Format(Row, "45301000", Land, 1500000) + "@@@\n"
            + string.Format(Doc, 2, "0", "13", "19") + string.Format(Row, "45302000", Ndfl, 2500) + "50700:500100732259\n" + string.Format(Row, "45302000", Land, 0) + "@@@\n");
        LoadTax("TAX_find_04", string.Format(Head, "TAX_find_04", "04.2024")
            + string.Format(Doc, 1, "47.11", "01", "00") + string.Format(Row, "45301000", Land, 7000) + "@@@\n");
        Db.Scalar($"insert into mo_dict.kbk values ('{Land}','Земельный налог',2024),('{Ndfl}','НДФЛ',2024);"
            + "insert into mo_dict.oktmo (kod, naim) values ('45301000','Район 1'),('45302000','Район 2');"
            + "insert into mo_dict.okved_all values ('G','47.11','Торговля',null);");
        Assert.Equal(4L, Db.Scalar("select count(*) from mo_data.bc_kls"));

        // The program's start, posted by TestApp: the main view's Loaded fills the dictionary lists
        // in the background (LoadDict), here over the loaded files; OKVEDList comes last.
        MainView.mvm.OKVEDList_dict_string_Data.Clear();
        Jobs(() => MainView.mvm.OKVEDList_dict_string_Data.Count > 0);
        Thread.Sleep(200);

        MainView.mvm.ShowFindAndViewWindow();
        Dispatcher.UIThread.RunJobs();
        var w = Lifetime.Windows.OfType<FindAndViewWindow>().Last();
        w.SelectedYearCB.SelectedItem = "2024";
        w.SelectedMonthCB.SelectedIndex = 2;
        foreach (var i in new[] { 1, 3, 4, 5 })     // 1.2 status, 2.2 OKTMO, 2.3 KBK, 3.1 accrued
            Field(w, i).IsChecked = true;
        return w;
    }

    static CheckBox Field(FindAndViewWindow w, int i) => (CheckBox)((ListBoxItem)w.ListFieldsLB.Items[i]!).Content!;

    /// <summary>Clicks the button of the newest message box that says <paramref name="text"/>.</summary>
    static void Press(string text, string button = "OK")
    {
        var box = Lifetime.Windows.OfType<MsBoxWindow>().Last();
        Assert.Contains(box.GetVisualDescendants(), v => ((v as TextBlock)?.Text ?? (v as TextBox)?.Text)?.Contains(text) == true);
        var b = box.GetVisualDescendants().OfType<Button>().First(b => button.Equals(b.CommandParameter));
        b.Command!.Execute(b.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>"Выполнить запрос!", confirmed, until the button is enabled again.</summary>
    static List<FindResult> Find(FindAndViewWindow w)
    {
        w.btnFind.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Press("Запрос будет собираться");
        Jobs(() => w.btnFind.IsEnabled);
        return MainView.mvm.dgvFindResult_Data.ToList();
    }

    static void Close(FindAndViewWindow w)
    {
        foreach (var box in Lifetime.Windows.OfType<MsBoxWindow>().ToList())
            box.Close();
        w.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void FiltersNarrowTheRowsOfTheChosenPeriod()
    {
        var w = Open();

        var rows = Find(w);
        Assert.Equal(["45301000|Район 1|Земельный налог|01|1500", "45302000|Район 2|НДФЛ|13|3"],
            rows.Select(r => $"{r.S20200}|{r.OKTMO}|{r.KBK}|{r.S10200}|{r.N30100}").Order());
        Assert.True(w.tabPage3.IsSelected);
        Assert.Equal(Enumerable.Range(0, 59).Select(i => i is 1 or 3 or 4 or 5), MainView.mvm.dgvFindResult_Data_IsVisible);

        w.cB_ed_ns.IsChecked = true;                    // zero rows too
        Assert.Equal(3, Find(w).Count);
        w.cB_ed_ns.IsChecked = false;

        w.cB_sp01.IsChecked = true;                     // status 01-ЮЛ
        Assert.Equal("45301000", Assert.Single(Find(w)).S20200);
        w.cB_sp01.IsChecked = false;

        w.cB_kd01.IsChecked = true;                     // 12-13th KBK digits 01
        Assert.Equal(Ndfl, Assert.Single(Find(w)).S20300);
        w.cB_kd01.IsChecked = false;

        w.cB_kn19.IsChecked = true;                     // taxpayer code 19
        Assert.Equal("45302000", Assert.Single(Find(w)).S20200);
        w.cB_kn19.IsChecked = false;

        w.cB_OKVED.SelectedItem = MainView.mvm.OKVED_dict_string_Data.Single(s => s.Contains("47.11"));
        Assert.Equal(Land, Assert.Single(Find(w)).S20300);
        w.cB_OKVED.SelectedIndex = 0;

        w.cB_KBK.SelectedItem = MainView.mvm.KBK_dict_string_Data.Single(s => s.StartsWith(Ndfl));
        Assert.Equal("45302000", Assert.Single(Find(w)).S20200);
        w.cB_KBK.SelectedIndex = 0;

        w.tB_dpr62.Text = "5001";                       // 6.2 a person's INN
        Assert.Equal(Ndfl, Assert.Single(Find(w)).S20300);
        w.tB_dpr62.Text = "";

        w.cB_vp2.IsChecked = true;                      // penalties only: none
        Assert.Empty(Find(w));
        Press("Нет данных!");
        w.cB_vp2.IsChecked = false;

        w.SelectedMonthCB.SelectedIndex = 3;            // April: the second file
        Assert.Equal("7", Assert.Single(Find(w)).N30100);
        Close(w);
    }

    [AvaloniaFact]
    public void GroupingAndUnitsShapeTheSums()
    {
        var w = Open();

        // Without grouping a row per document row; 1.5 million in each unit, rounded to the
        // chosen decimals ("Рублей с копейками" fixes them at two).
        string[] expected = ["0", "2", "1500", "1500000", "1500000,00"];
        for (var i = 0; i < 5; i++)
        {
            w.cB_ed.SelectedIndex = i;
            Assert.Equal(expected[i], Find(w).Single(r => r.S20300 == Land).N30100);
        }
        Assert.False(w.cB_ChDesZn.IsEnabled);
        w.cB_ed.SelectedIndex = 3;
        w.cB_ChDesZn.SelectedIndex = 1;

        // By status: the grouped field and its sum only, KBK and OKTMO dropped.
        w.cB_gr12.IsChecked = true;
        Assert.Equal(["01|||1500000,0", "13|||2500,0"], Find(w).Select(r => $"{r.S10200}|{r.S20200}|{r.KBK}|{r.N30100}").Order());

        // By KBK: the land tax of both March documents together, with the KBK name.
        w.cB_gr12.IsChecked = false;
        w.cB_gr23.IsChecked = true;
        Assert.Equal([$"{Ndfl}|НДФЛ||2500,0", $"{Land}|Земельный налог||1500000,0"],
            Find(w).Select(r => $"{r.S20300}|{r.KBK}|{r.S10200}|{r.N30100}").Order());
        Close(w);
    }

    [AvaloniaFact]
    public void ExportWritesTheFoundRows()
    {
        var w = Open();
        w.cB_ed.SelectedIndex = 3;

        // Headless the save picker gives no file, as when it is cancelled: the export stops there.
        w.btnExport.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(w.btnExport.IsEnabled);

        // BtnExport_Click after its save picker.
        var filters = typeof(FindAndViewWindow).GetMethod("CollectSearchFiltersAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, null);
        var dt = (DataTable)typeof(FindAndViewWindow).GetMethod("GetDataByFiltersDT", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [filters])!;
        var path = Path.Combine(Path.GetTempPath(), "ufns_find_test.xlsx");
        ExcelWorker.SaveDataSetAsExcel(dt, path);

        using var book = new XSSFWorkbook(path);
        var sheet = book.GetSheetAt(0);
        string Line(int r) => string.Join("|", sheet.GetRow(r).Cells.Select(c => c.StringCellValue));
        Assert.Equal("Наименование КБК|Наименование ОКТMО|1.2|2.2|2.3|3.1", Line(0));
        Assert.Equal([$"Земельный налог|Район 1|01|45301000|{Land}|1500000", $"НДФЛ|Район 2|13|45302000|{Ndfl}|2500"],
            new[] { Line(1), Line(2) }.Order());
        Assert.Equal(2, sheet.LastRowNum);
        Close(w);
    }
}
