/*
 * Checks the xlsx reports that ReportWorker writes against bc_kls data whose sums are worked out
 * by hand. Load rebuilds the database and registers one TAX file. It then bulk-inserts three
 * bc_kls rows over two KBK codes and two OKTMO codes, and fills the KBK, OKTMO and budget-share
 * dictionaries. Run builds a Report with fixed March 2025 parameters, deletes any old output and
 * waits for GenerateReportAsync. Rows then reads the second sheet from row 5 down into one string.
 * The tests compare the final total of each report, and the full row string for each layout, unit
 * and budget choice.
 */
using System.Globalization;
using MO_Cross.Entity;
using MO_Cross.Workers;
using MO_Cross.Workers.Report;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MO_Cross.Tests;

/// <summary>The "oktmo" reports (ReportWorker) over bc_kls rows loaded the way Приём loads them.</summary>
public class ReportOktmoTests
{
    /// <summary>
    /// A and B are KBK codes, and O1 and O2 are OKTMO codes. The first 8 characters of A and B
    /// become the group keys in the grouped layouts.
    /// </summary>
    const string A = "18210102010011000110", B = "18210601030101000110", O1 = "46701000", O2 = "46702000";

    static void Load()
    {
        Db.Fresh();
        var tax = new TAXFile { fileName = "test.txt", filePath = "/tmp/test.txt", fileType = "TAX", fileYear = 2025, fileMonth = 3,
            recipientName = "", senderName = "", senderPhone = "", senderPosition = "", senderFIO = "", docsCount = "3" };
        // ImportLog is called with 0 before the rows, to get the file id they carry, and again
        // with 1 once they are inserted.
        tax.fileID = PgSQLWorker.ImportLog(tax, 0);
        PgSQLWorker.BulkInsertBcKls([
            new BC_KLS { FILE_ID = tax.fileID, DATADOK = new DateTime(2025, 3, 1), S10100 = "47.11", S10200 = "01", S20200 = O1, S20300 = A, N30110 = 1000, N30120 = 200.5, N30130 = 50, N30210 = 900, N30310 = 100,
                N40110 = 300, N40120 = 20, N40200 = 250, N40300 = 20, N40610 = 50, N50100 = 10 },
            new BC_KLS { FILE_ID = tax.fileID, DATADOK = new DateTime(2025, 3, 1), S10100 = "01.11", S10200 = "09", S20200 = O2, S20300 = A, N30110 = 2000, N30210 = 1500, N40110 = 700, N40200 = 700 },
            new BC_KLS { FILE_ID = tax.fileID, DATADOK = new DateTime(2025, 3, 1), S10100 = "47.11", S10200 = "13", S20200 = O1, S20300 = B, N30110 = 500, N30210 = 400, N30220 = 20, N40140 = 5, N50400 = 3 },
        ]);
        PgSQLWorker.ImportLog(tax, 1);
        PgSQLWorker.BulkInsertKBK([new KBK { kod = A, naim = "НДФЛ", year = 2025 }, new KBK { kod = B, naim = "Налог на имущество", year = 2025 }]);
        PgSQLWorker.BulkInsertOKTMO([new OKTMO { kod = O1, naim = "Город" }, new OKTMO { kod = O2, naim = "Село" }]);
        // норматив местного бюджета: КБК A по ОКТМО O1 - 10% (reg_budget), по другим ОКТМО - 20% (fed_budget)
        PgSQLWorker.BulkInsertRegBudget([new RegBudget { OKATO = "", KOD = A, NAIM = "", REG_BUD = "90", BUD_M_MR = "0", BUD_M_P = "10", BUD_M_GO = "0", BUD_M_DOP = "0", BUD_M_GD = "0",
            BUD_M_VR = "0", BUD_M_PS = "0", BUD_DR_REG = "0", BUD_FFOMS = "0", BUD_TFOMS = "0", BUD_FSS = "0", BUD_PFR = "0", OKTMO = O1 }], 2025);
        // KBK A at O2 has no reg_budget row, so it takes this BUD_M_MR share of 20. The local
        // budget total is therefore 10% of 1250.5 at O1 (125.05) plus 20% of 2000 at O2 (400),
        // giving 525.05. KBK B has no share.
        PgSQLWorker.BulkInsertFedBudget([new FedBudget { KOD = A, NAIM = "", FED_BUD = "0", REG_BUD = "80", BUD_M_MR = "20", BUD_M_P = "0", BUD_M_GO = "0", BUD_M_DOP = "0", BUD_M_GD = "0",
            BUD_M_VR = "0", BUD_M_PS = "0", BUD_DR_REG = "0", BUD_FFOMS = "0", BUD_TFOMS = "0", BUD_FSS = "0", BUD_PFR = "0" }], 2025);
    }

    static Report Run(string name, ReportForm form, string unit = "Рублей", string kbkGroup = "Нет", string budget = "По зачислению на ЕКС УФК (40101)")
    {
        // Output goes to the temp directory under the report name. It is deleted first so that a
        // file left by an earlier run cannot pass the checks.
        var report = new Report { ID = 1, reportName = name, outputPath = Path.Combine(Path.GetTempPath(), $"{name}_test.xlsx"),
            reportParam = new ReportParam { year = "2025", month = "3", KBK = "", KBKList = "", KBKElementCode = "", OKTMO = "", npCode = "", npStatus = "",
                paymentType = "01-Все виды платежа", measureUnit = unit, reportForm = form, OKVED = "", OKVEDList = "", isSeparator = "Да", isInteger = "Нет",
                isNull = "Нет", budget = budget, INN = "", isKBKGroup = kbkGroup, KBKFilterList = [] } };
        File.Delete(report.outputPath);
        // Wait blocks until the file is written; a failure surfaces wrapped in an
        // AggregateException.
        ReportWorker.GenerateReportAsync(report).Wait();
        return report;
    }

    /// <summary>Rows of the report sheet from row 5 on as "column 0=column 2" (a group header has no column 2).</summary>
    static string Rows(Report report, int col = 2)
    {
        using var file = File.OpenRead(report.outputPath);
        ISheet sheet = new XSSFWorkbook(file).GetSheetAt(1);
        // Range(5, LastRowNum - 4) covers rows 5 through LastRowNum. The null-conditional leaves
        // the value empty for group headers, e.g. "46701000 - Город=".
        return string.Join(";", Enumerable.Range(5, sheet.LastRowNum - 4).Select(sheet.GetRow).Select(r =>
            r.GetCell(0).StringCellValue + "=" + r.GetCell(col)?.NumericCellValue.ToString(CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void EveryOktmoReportWritesItsFileWithTheSumsOfTheData()
    {
        Load();
        // итог (последняя строка) первого показателя каждого отчёта по КБК
        var totals = new Dictionary<string, string>
        {
            ["mo_br_otch119"] = "3750.5", // начислено: 1000+200.5+50 + 2000 + 500
            ["mo_br_otch2_oktmo"] = "3750.5",
            ["mo_br_otch11_oktmo"] = "970", // недоимка: 250+20 + 700
            ["mo_br_otch7_oktmo"] = "970",
            ["mo_br_otch10_oktmo"] = "1025", // задолженность: 300+20 + 700 + 5
            ["mo_br_otch6_oktmo"] = "1025",
            ["mo_br_otch12_oktmo"] = "50", // урегулированная: отсрочка 50
            ["mo_br_otch8_oktmo"] = "50",
        };
        foreach (var (name, total) in totals)
            Assert.EndsWith("Итого=" + total, Rows(Run(name, ReportForm.KBK)));

        // строка КБК A отчёта mo_br_otch2_oktmo: начислено 3250.5, поступило 900-100 + 1500; в разрезе Н,П,Ш,% - всего, налог, пени, штраф, проценты
        using var file = File.OpenRead(Path.Combine(Path.GetTempPath(), "mo_br_otch2_oktmo_test.xlsx"));
        // Sheet 1, row 5 is the first data row, here KBK A.
        IRow row = new XSSFWorkbook(file).GetSheetAt(1).GetRow(5);
        Assert.Equal(new[] { A, "НДФЛ" }, new[] { 0, 1 }.Select(j => row.GetCell(j).StringCellValue));
        // Columns 2 to 11 are traced as follows. Accrued tax is N30110 1000+2000=3000, with peni
        // N30120 200.5, fine N30130 50 and interest 0. Received is all tax: 2300.
        Assert.Equal(new[] { 3250.5, 3000, 200.5, 50, 0, 2300, 2300, 0, 0, 0 }, Enumerable.Range(2, 10).Select(j => row.GetCell(j).NumericCellValue));
    }

    /// <summary>
    /// O1 sums 1250.5 from A and 500 from B, giving 1750.5. In thousands, 1250.5 shows as 1.25 and
    /// 500 as 0.5, with group totals 1.75 and 2. With isKBKGroup "Да", OKVED codes are listed under
    /// each 8-character KBK group.
    /// </summary>
    [Theory]
    [InlineData(ReportForm.OKTMO, "Рублей", "Нет", "По зачислению на ЕКС УФК (40101)", "46701000=1750.5;46702000=2000;Итого=3750.5")]
    [InlineData(ReportForm.KBK_OKTMO, "Тыс. рублей", "Нет", "По зачислению на ЕКС УФК (40101)",
        "46701000 - Город=;18210102010011000110=1.25;18210601030101000110=0.5;Итого по группе=1.75;46702000 - Село=;18210102010011000110=2;Итого по группе=2;Итого=3.75")]
    [InlineData(ReportForm.OKVED_KBK, "Рублей", "Да", "По зачислению на ЕКС УФК (40101)",
        "18210102 - =;01.11=2000;47.11=1250.5;Итого по группе=3250.5;18210601 - =;47.11=500;Итого по группе=500;Итого=3750.5")]
    [InlineData(ReportForm.KBK, "Рублей", "Нет", "03-Местный бюджет", "18210102010011000110=525.05;Итого=525.05")]
    public void LayoutUnitsAndBudgetShapeTheRows(ReportForm form, string unit, string kbkGroup, string budget, string rows)
    {
        // Load runs for each case, because Fresh drops the database every time.
        Load();
        Assert.Equal(rows, Rows(Run("mo_br_otch119", form, unit, kbkGroup, budget)));
    }
}
