/*
 * Fills an Excel 97-2003 report template with filter values and query results, then writes the
 * workbook to the requested output path. GenerateReportAsync loads Templates/<reportName>.xls and
 * writes the filter onto the sheet named "Параметры". For each data sheet of the report, it asks
 * GetReportsDataAsync for a DataTable. GetReportsDataAsync builds one SQL text from the same
 * filter, choosing the sums by report name, sheet index and payment-type code, and runs it through
 * PgSQLWorker. Formulas are recalculated only after all data is written, and the workbook is saved
 * last.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace MO_Cross.Workers.Report;

internal class DynamicReportWorker
{
    /// <summary>
    /// The steps must run in this order: load the template, fill the parameter sheet, fill the data
    /// sheets, evaluate formulas, then write. Evaluating before the data is in place would store
    /// results computed from the template's empty cells.
    /// </summary>
    public static async Task GenerateReportAsync(Entity.Report reportFilter)
    {
        HSSFWorkbook hssfwb;
        // The path is relative, so it resolves against the process's current directory. The stream
        // is closed as soon as HSSFWorkbook has read it, and the workbook lives in memory from
        // then on. A missing template throws out of this method before anything is written.
        using (var file = new FileStream($"Templates{Path.DirectorySeparatorChar}{reportFilter.reportName}.xls", FileMode.Open, FileAccess.Read))
        {
            hssfwb = new HSSFWorkbook(file);
        }

        // дата формирования
        DateTime reportValidDate;
        // The "as of" date is the first day of the month after the chosen one, and an empty month
        // means the whole year, so December is used. Month 5 of year Y gives 01.06.Y, and an empty
        // month gives 01.01.(Y+1). Convert.ToInt32 throws on non-numeric text, and a month outside
        // 1 to 12 makes the DateTime constructor throw.
        if (string.IsNullOrEmpty(reportFilter.reportParam.month))
        {
            reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 1).AddMonths(1);
        }
        else
        {
            reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 1).AddMonths(1);
        }

        // GetSheet returns null for an unknown sheet name, and GetRow and GetCell return null for
        // rows or cells the template never defined. The template must therefore contain every cell
        // addressed below, or the method ends with a NullReferenceException.
        ISheet sheet = hssfwb.GetSheet("Параметры");
        sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
        // Year and month are written even when empty, so an empty month leaves an empty string in
        // its cell. Each optional filter below is written only when set, leaving the template's
        // own text in place otherwise.
        sheet.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);

        sheet.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.npStatus)) sheet.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.paymentType)) sheet.GetRow(3).GetCell(2).SetCellValue(reportFilter.reportParam.paymentType);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.npCode)) sheet.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.KBK)) sheet.GetRow(4).GetCell(2).SetCellValue(reportFilter.reportParam.KBK);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.KBKElementCode)) sheet.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.KBKElementCode);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.KBKList)) sheet.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.KBKList);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.OKVED)) sheet.GetRow(7).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.OKVEDList)) sheet.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMO)) sheet.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMOList)) sheet.GetRow(10).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.budget)) sheet.GetRow(11).GetCell(2).SetCellValue(reportFilter.reportParam.budget);
        if (!string.IsNullOrEmpty(reportFilter.reportParam.isNull)) sheet.GetRow(12).GetCell(2).SetCellValue(reportFilter.reportParam.isNull);

        // The creation date comes from the local clock, unlike the "as of" date, which is derived
        // from the filter.
        sheet.GetRow(14).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));
        // The same measureUnit string decides in GetReportsDataAsync whether amounts are divided
        // by 1000, so the label and the numbers stay consistent.
        sheet.GetRow(14).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);

        // Both fonts are registered in the workbook's font table with an 8-point size. The
        // per-sheet styles created below take defaultFont.
        IFont defaultFont = hssfwb.CreateFont();
        defaultFont.FontHeightInPoints = 8;
        defaultFont.FontName = "Arial Cyr";

        IFont defaultBold8Font = hssfwb.CreateFont();
        defaultBold8Font.IsBold = true;
        defaultBold8Font.FontHeightInPoints = 8;
        defaultBold8Font.FontName = "Arial Cyr";

        // listCount is the highest sheet index the data loops visit. The two dynamics reports go
        // up to index 4, and every other report stops at index 1.
        int listCount = 1;
        // Report names are compared exactly and case-sensitively, so the differing capitalisation
        // of the two names must match the caller's values.
        if (reportFilter.reportName == "mo_Din_mes_oktmo") listCount = 4;
        if (reportFilter.reportName == "mo_din_kv_oktmo") listCount = 4;
        // Only the exact string "Да" sets these flags. Any other value, including null, leaves
        // them false.
        bool isSeparator = reportFilter.reportParam.isSeparator == "Да";
        bool isInteger = reportFilter.reportParam.isInteger == "Да";

        

        // For the two dynamics reports only sheet indices 2 and 4 are filled, because GetSheetAt
        // is zero-based and indices 1 and 3 are skipped. GetReportsDataAsync also answers those
        // indices with null.
        if (reportFilter.reportName == "mo_Din_mes_oktmo" || reportFilter.reportName == "mo_din_kv_oktmo")
        {
            for (int listNum = 1; listNum <= listCount; listNum++)
            {
                if (listNum == 1) continue;
                if (listNum == 3) continue;
                sheet = hssfwb.GetSheetAt(listNum);
                IRow gridRow;
                ICell gridCell;

                HSSFCellStyle cellStyle = (HSSFCellStyle)hssfwb.CreateCellStyle();
                cellStyle.SetFont(defaultFont);

                // The third argument is always 1, and GetReportsDataAsync never branches on it. A
                // null table or an empty one, such as the empty table returned after a failed
                // query, leaves the sheet as it is in the template.
                DataTable dt = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);
                if (dt != null && dt.Rows.Count != 0)
                    for (int gridRowNum = 0; gridRowNum < dt.Rows.Count; gridRowNum++)
                    {
                        // Each query returns one column of period values in period order, written
                        // downward from row index 14 into column index 1. Existing template rows
                        // and cells are reused, so their formatting stays. This lookup sits
                        // outside the try, so a template with too few rows stops the whole method.
                        gridRow = sheet.GetRow(gridRowNum + 14);
                        for (int gridColNum = 0; gridColNum < dt.Columns.Count; gridColNum++)
                        {
                            gridCell = gridRow.GetCell(gridColNum + 1);
                            try
                            {
                                // Проверяем, что полученное значение длины больше 16 символов, то вернем строку
                                if (dt.Rows[gridRowNum][gridColNum].ToString().Length > 16)
                                    gridCell.SetCellValue(dt.Rows[gridRowNum][gridColNum].ToString());
                                else
                                    gridCell.SetCellValue(Convert.ToDouble(dt.Rows[gridRowNum][gridColNum].ToString()));
                            }
                            catch
                            {
                                gridCell.SetCellValue(dt.Rows[gridRowNum][gridColNum].ToString());
                            }
                        }
                    }
            }
        }

        // The arrears report has listCount 1, so only sheet index 1 is filled. Its heading gets
        // the same "as of" date and a label naming January 1 of the chosen year as the comparison
        // point.
        if (reportFilter.reportName == "mo_din_nedoimka")
        {
            for (int listNum = 1; listNum <= listCount; listNum++)
            {
                sheet = hssfwb.GetSheetAt(listNum);
                sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
                sheet.GetRow(2).GetCell(2).SetCellValue("недоимка на  01.01." + reportFilter.reportParam.year);

                HSSFCellStyle cellStyle = (HSSFCellStyle)hssfwb.CreateCellStyle();
                cellStyle.SetFont(defaultFont);

                DataTable dt = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);
                if (dt != null && dt.Rows.Count != 0)
                    for (int gridRowNum = 0; gridRowNum < dt.Rows.Count; gridRowNum++)
                    {
                        // CreateRow replaces any row already at that index, so from row index 4
                        // down the rows are rebuilt without template formatting. Columns start at
                        // index 0 in the query's order: KBK, NAIM, start-of-year amount, current
                        // amount, percent change, difference.
                        IRow row = sheet.CreateRow(gridRowNum + 4);
                        for (int gridColNum = 0; gridColNum < dt.Columns.Count; gridColNum++)
                        {
                            // The same text-or-number rule as on the dynamics sheets applies, with
                            // the catch again keeping unparsable values as text.
                            ICell cell = row.CreateCell(gridColNum);
                            try
                            {
                                // Проверяем, что полученное значение длины больше 16 символов, то вернем строку
                                if (dt.Rows[gridRowNum][gridColNum].ToString().Length > 16)
                                    cell.SetCellValue(dt.Rows[gridRowNum][gridColNum].ToString());
                                else
                                    cell.SetCellValue(Convert.ToDouble(dt.Rows[gridRowNum][gridColNum].ToString()));
                            }
                            catch
                            {
                                cell.SetCellValue(dt.Rows[gridRowNum][gridColNum].ToString());
                            }
                        }
                    }
            }
        }
        // EvaluateAll recomputes every formula cell and caches the results in the workbook. The
        // saved file then shows totals over the newly written values even in viewers that do not
        // recalculate on open.
        HSSFFormulaEvaluator formula = new HSSFFormulaEvaluator(hssfwb);
        formula.EvaluateAll();
        string fileName = reportFilter.outputPath;
        if (!File.Exists(fileName)) File.Delete(fileName);
        // FileMode.Create makes a new file or truncates an existing one, so an earlier report at
        // outputPath is overwritten. Write serialises the whole in-memory workbook into this
        // stream.
        using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
        {
            hssfwb.Write(fs);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the rows for one sheet of one report. For sheets 1 and 3 of the dynamics reports it
    /// returns null. If the query throws, it returns an empty DataTable with no columns. The list
    /// index chooses which single value column the dynamics queries select.
    /// </summary>
    static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter)
    {
        DataTable dt_result = new DataTable();
        // Служебные переменные для управления отчетом
        string query = "";
        // Doubling single quotes keeps a quote inside a value from closing the SQL string literal
        // it is spliced into. The ?. lets a null from Prepare pass through, and the IsNullOrEmpty
        // checks in the queries treat null as "no filter".
        string kbkFilter = Prepare.prepareParamName(reportFilter.reportParam.KBK)?.Replace("'", "''");
        string oktmoFilter = Prepare.prepareParamName(reportFilter.reportParam.OKTMO)?.Replace("'", "''");
        // Only the first two characters of the payment type and of the taxpayer code are used; a
        // payment type starting "02" gives "02". A non-empty value shorter than two characters
        // makes the range throw ArgumentOutOfRangeException.
        string paymentTypeShort = string.IsNullOrEmpty(reportFilter.reportParam.paymentType) ? "" : reportFilter.reportParam.paymentType[..2];
        string kbkList = Prepare.prepareParamName(reportFilter.reportParam.KBKList)?.Replace("'", "''");
        string KBKElementCode = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);
        string npCodeShort = string.IsNullOrEmpty(reportFilter.reportParam.npCode) ? "" : reportFilter.reportParam.npCode[..2].Replace("'", "''");
        string NPStatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);
        // These values go into ROUND(x/divide, round). With "Тыс. рублей" and integer output, a
        // numeric sum of 1234567 becomes ROUND(1234.567, 0) = 1235; in roubles with two decimals
        // it stays 1234567.
        int divide = reportFilter.reportParam.measureUnit == "Тыс. рублей" ? 1000 : 1;
        int round = reportFilter.reportParam.isInteger == "Да" ? 0 : 2;
        bool isNull = reportFilter.reportParam.isNull == "Да";
        string forJoin = "";
        // forJoin is the row source every query reads as alias a. The 40101 option takes
        // mo_data.bc_kls unchanged. Each of the four budget levels wraps it in a subquery that
        // scales every amount column by a per-row share.
        if (reportFilter.reportParam.budget == "По зачислению на ЕКС УФК (40101)")
        {
            forJoin = $" (select * from mo_data.bc_kls) ";
        }
        else
        {
            string ffixedBudget = "";
            string ffixedRegBudget = "";
            string ffixedFedBudget = "";
            // Each budget level picks the dictionary columns summed into the share. At the federal
            // level, the expressions used when a KBK is listed in reg_budget are the constant 0,
            // so only codes found in fed_budget alone contribute. The local and fund levels add
            // several columns into one share.
            if (reportFilter.reportParam.budget == "01-Федеральный")
            {
                ffixedBudget = " 0 ";
                ffixedRegBudget = " 0 ";
                ffixedFedBudget = " b22.fed_bud ";
            }
            if (reportFilter.reportParam.budget == "02-Субьекта РФ")
            {
                ffixedBudget = " b11.reg_bud ";
                ffixedRegBudget = " b21.reg_bud ";
                ffixedFedBudget = " b22.reg_bud ";
            }
            if (reportFilter.reportParam.budget == "03-Местный бюджет")
            {
                ffixedBudget = " b11.bud_m_mr+b11.bud_m_go+b11.bud_m_p+b11.bud_m_dop ";
                ffixedRegBudget = " b21.bud_m_mr+b21.bud_m_go+b21.bud_m_p+b21.bud_m_dop ";
                ffixedFedBudget = " b22.bud_m_mr+b22.bud_m_go+b22.bud_m_p+b22.bud_m_dop ";
            }
            if (reportFilter.reportParam.budget == "04-Фонды")
            {
                ffixedBudget = " b11.bud_ffoms+b11.bud_tfoms+b11.bud_fss+b11.bud_pfr ";
                ffixedRegBudget = " b21.bud_ffoms+b21.bud_tfoms+b21.bud_fss+b21.bud_pfr ";
                ffixedFedBudget = " b22.bud_ffoms+b22.bud_tfoms+b22.bud_fss+b22.bud_pfr ";
            }
            // bd is a percentage for each (S20300, OKTMO) pair, and every N column becomes bd/100
            // times its value; bd 40 with N30100 equal to 1000 gives 400. "0 not in (select
            // count(*) ...)" is true when the dictionary has at least one row for the code in that
            // year. A code in both dictionaries takes the reg_budget row for its own OKTMO. A code
            // only in reg_budget takes that row, or else one row for the code regardless of OKTMO.
            // A code only in fed_budget takes one fed_budget row, and any other code gets 0. The
            // year is spliced in as text, so it must be numeric.
            forJoin = $$"""
                 (SELECT a.file_id,a."S10100",a."S10200",a."S10300",a."S20200",a."S20300"
                , (b.bd/100*a."N30100") AS "N30100", (b.bd/100*a."N30110") AS "N30110", (b.bd/100*a."N30120") AS "N30120", (b.bd/100*a."N30130") AS "N30130", (b.bd/100*a."N30140") AS "N30140", (b.bd/100*a."N30200") AS "N30200", (b.bd/100*a."N30210") AS "N30210", (b.bd/100*a."N30220") AS "N30220", (b.bd/100*a."N30230") AS "N30230", (b.bd/100*a."N30240") AS "N30240", (b.bd/100*a."N30300") AS "N30300", (b.bd/100*a."N30310") AS "N30310", (b.bd/100*a."N30320") AS "N30320", (b.bd/100*a."N30330") AS "N30330", (b.bd/100*a."N30340") AS "N30340"
                , (b.bd/100*a."N40100") AS "N40100", (b.bd/100*a."N40110") AS "N40110", (b.bd/100*a."N40120") AS "N40120", (b.bd/100*a."N40130") AS "N40130", (b.bd/100*a."N40140") AS "N40140", (b.bd/100*a."N40200") AS "N40200", (b.bd/100*a."N40300") AS "N40300", (b.bd/100*a."N40400") AS "N40400", (b.bd/100*a."N40600") AS "N40600", (b.bd/100*a."N40610") AS "N40610", (b.bd/100*a."N40620") AS "N40620", (b.bd/100*a."N40630") AS "N40630", (b.bd/100*a."N40700") AS "N40700", (b.bd/100*a."N40710") AS "N40710", (b.bd/100*a."N40720") AS "N40720", (b.bd/100*a."N40730") AS "N40730", (b.bd/100*a."N40800") AS "N40800", (b.bd/100*a."N40810") AS "N40810", (b.bd/100*a."N40820") AS "N40820", (b.bd/100*a."N40830") AS "N40830"
                , (b.bd/100*a."N50000") AS "N50000", (b.bd/100*a."N50100") AS "N50100", (b.bd/100*a."N50200") AS "N50200", (b.bd/100*a."N50300") AS "N50300", (b.bd/100*a."N50400") AS "N50400"
                FROM mo_data.bc_kls as a
                join
                (
                 SELECT DISTINCT "S20300",coalesce("S20200",'--------') as oktmo,
                 Case WHEN 0 not in (select count(*) as ex1 from mo_dict.reg_budget as b1 where "S20300" = b1.kod and b1.year = {{reportFilter.reportParam.year}})
                 THEN CASE WHEN  0 not in (select count(*) as ex2 from mo_dict.fed_budget as b2 where "S20300" = b2.kod and b2.year = {{reportFilter.reportParam.year}})
                      THEN 
                       (select ({{ffixedBudget}}) from mo_dict.reg_budget as b11,mo_dict.fed_budget as b71  where "S20300" = b71.kod and "S20300" =b11.kod and "S20200" =b11.oktmo and b11.year = {{reportFilter.reportParam.year}} and b71.year = {{reportFilter.reportParam.year}} limit 1)
                       ELSE coalesce( 
                       (select ({{ffixedRegBudget}}) from mo_dict.reg_budget as b21 where "S20300" = b21.kod and "S20200" = b21.oktmo and b21.year = {{reportFilter.reportParam.year}} limit 1),
                       (select ({{ffixedRegBudget}}) from mo_dict.reg_budget as b21 where "S20300" = b21.kod and b21.year = {{reportFilter.reportParam.year}} order by "S20200" limit 1)) 
                       END 
                 Else 
                   Case WHEN 0 not in (select count(*) as ex2 from mo_dict.fed_budget as b2 where "S20300" = b2.kod and b2.year = {{reportFilter.reportParam.year}})
                   THEN 
                      (select ({{ffixedFedBudget}}) from mo_dict.fed_budget as b22 where "S20300" = b22.kod and b22.year = {{reportFilter.reportParam.year}} limit 1)
                   Else 
                 0 
                   End 
                 END As bd 
                 From  mo_data.bc_kls
                 ) as b on a."S20300" = b."S20300" and a."S20200" = b.oktmo ) 
                """;
        }

        // Скрипты по выборке о перечислении денежных средств
        if (reportName == "mo_Din_mes_oktmo")
        {
            // Sheets 1 and 3 have no query here. Returning null makes the caller leave those
            // sheets untouched.
            if (list == 1 || list == 3) return null;
            string Where = "";
            string sumColumns = "";
            // The payment-type code chooses the amount columns behind NachUm and PostVoz. In all
            // six branches PostVoz is an N302xx group minus the matching N303xx group. Code 03
            // adds the 0120 and 0130 columns, which are what codes 04 and 05 take separately.
            if (paymentTypeShort == "01")
            {
                sumColumns = """
                                    SUM("N30100") as NachUm, 
                                    SUM("N30200"-"N30300") as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "02")
            {
                sumColumns = """
                                    SUM((("N30110"))) as NachUm, 
                                    SUM((("N30210"))-(("N30310"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "03")
            {
                sumColumns = """
                                    SUM((0+("N30120")+("N30130"))) as NachUm, 
                                    SUM((0+("N30220")+("N30230"))-(0+("N30320")+("N30330"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "04")
            {
                sumColumns = """
                                    SUM((("N30120"))) as NachUm, 
                                    SUM((("N30220"))-(("N30320"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "05")
            {
                sumColumns = """
                                    SUM((("N30130"))) as NachUm, 
                                    SUM((("N30230"))-(("N30330"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "06")
            {
                sumColumns = """
                                     SUM((("N30140"))) as NachUm, 
                                     SUM((("N30240"))-(("N30340"))) as PostVoz 
                                 
                 """;
            }

            // Each filter clause is appended only when its value is non-empty. The right join
            // against the numbers 1 to 12 guarantees twelve rows ordered by month; months with no
            // matching files give null sums, which the outer SELECT turns into 0 with coalesce.
            // With month 3, file_month <= 3 leaves months 4 to 12 without data, so they read 0.
            // Sums are per month, not running totals.
            string Query = $"""
                            (SELECT m.mn,
                                            {sumColumns}  
                                         FROM  (
                                            SELECT f.file_month,coalesce(a."S20200",'--------') as OKTMO,a."S10100",a."S10200",a."S10300",a."S20200",a."S20300", a."N30100", a."N30200", a."N30300", a."N30110" AS "N30110", a."N30120" AS "N30120", a."N30130" AS "N30130", a."N30140" AS "N30140", a."N30210" AS "N30210", a."N30220" AS "N30220", a."N30230" AS "N30230", a."N30240" AS "N30240", a."N30310" AS "N30310", a."N30320" AS "N30320", a."N30330" AS "N30330", a."N30340" AS "N30340" 
                                            FROM  {forJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month <= " + reportFilter.reportParam.month + " ")} 
                                                {(string.IsNullOrEmpty(oktmoFilter) ? "" : " and a.\"S20200\"='" + oktmoFilter + "' ")}
                                                {(string.IsNullOrEmpty(kbkFilter) ? "" : " and a.\"S20300\"='" + kbkFilter + "' ")}
                                                {(string.IsNullOrEmpty(kbkList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + kbkList + "') ")}
                                                {(string.IsNullOrEmpty(npCodeShort) ? "" : " and a.\"S10300\"='" + npCodeShort + "' ")}
                                                {(string.IsNullOrEmpty(NPStatus) ? "" : " and a.\"S10200\" in (" + NPStatus + ") ")}
                                                {(string.IsNullOrEmpty(KBKElementCode) ? "" : $" and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}

                                        ) t 
                                        right join (select 1 mn union all select 2 union all select 3 union all select 4 union all select 5 union all select 6 union all select 7 union all select 8 union all select 9 union all select 10 union all select 11 union all select 12) m
                                            on t.file_month = m.mn
                                        group by m.mn ) t
                """;
            // Sheet 2 receives only NachUm and sheet 4 only PostVoz, each as one column of twelve
            // monthly values. This matches the single column the caller writes per sheet.
            if (list == 2)
            {
                query = $"""

                                                SELECT coalesce(ROUND(NachUm/{divide},{round}),0) as NachUm
                                                FROM {Query} 
                                                {Where}
                                                order by mn
                                                
                """;
            }
            if (list == 4)
            {
                query = $"""

                                                SELECT coalesce(ROUND(PostVoz/{divide},{round}),0) as PostVoz
                                                FROM {Query} 
                                                {Where}
                                                order by mn
                                            
                """;
            }
        }
        // This query is built the same way as the monthly one, with the same filters and sum
        // choices, but months are grouped into quarters.
        if (reportName == "mo_din_kv_oktmo")
        {
            if (list == 1 || list == 3) return null;
            string Where = "";
            string sumColumns = "";
            if (paymentTypeShort == "01")
            {
                sumColumns = """
                                    SUM("N30100") as NachUm, 
                                    SUM("N30200"-"N30300") as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "02")
            {
                sumColumns = """
                                    SUM((("N30110"))) as NachUm, 
                                    SUM((("N30210"))-(("N30310"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "03")
            {
                sumColumns = """
                                    SUM((0+("N30120")+("N30130"))) as NachUm, 
                                    SUM((0+("N30220")+("N30230"))-(0+("N30320")+("N30330"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "04")
            {
                sumColumns = """
                                    SUM((("N30120"))) as NachUm, 
                                    SUM((("N30220"))-(("N30320"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "05")
            {
                sumColumns = """
                                    SUM((("N30130"))) as NachUm, 
                                    SUM((("N30230"))-(("N30330"))) as PostVoz 
                                
                """;
            }
            if (paymentTypeShort == "06")
            {
                sumColumns = """
                                     SUM((("N30140"))) as NachUm, 
                                     SUM((("N30240"))-(("N30340"))) as PostVoz 
                                 
                 """;
            }

            // Quarter mn covers file_month values above (mn-1)*3 up to (mn-1)*3+3; for mn 2 that
            // is months 4 to 6. Four rows always come back. With month 5, file_month <= 5 makes
            // quarter 2 hold only months 4 and 5, and quarters 3 and 4 read 0.
            string Query = $"""
                            (SELECT m.mn,
                                            {sumColumns}  
                                         FROM  (
                                            SELECT f.file_month,coalesce(a."S20200",'--------') as OKTMO,a."S10100",a."S10200",a."S10300",a."S20200",a."S20300", a."N30100", a."N30200", a."N30300", a."N30110" AS "N30110", a."N30120" AS "N30120", a."N30130" AS "N30130", a."N30140" AS "N30140", a."N30210" AS "N30210", a."N30220" AS "N30220", a."N30230" AS "N30230", a."N30240" AS "N30240", a."N30310" AS "N30310", a."N30320" AS "N30320", a."N30330" AS "N30330", a."N30340" AS "N30340" 
                                            FROM  {forJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month <= " + reportFilter.reportParam.month + " ")}
                                                {(string.IsNullOrEmpty(oktmoFilter) ? "" : " and a.\"S20200\"='" + oktmoFilter + "' ")}
                                                {(string.IsNullOrEmpty(kbkFilter) ? "" : " and a.\"S20300\"='" + kbkFilter + "' ")}
                                                {(string.IsNullOrEmpty(kbkList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + kbkList + "') ")}
                                                {(string.IsNullOrEmpty(npCodeShort) ? "" : " and a.\"S10300\"='" + npCodeShort + "' ")}
                                                {(string.IsNullOrEmpty(NPStatus) ? "" : " and a.\"S10200\" in (" + NPStatus + ") ")}
                                                {(string.IsNullOrEmpty(KBKElementCode) ? "" : $" and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}

                                        ) t 
                                        right join (select 1 mn union all select 2 union all select 3 union all select 4 ) m
                                            on t.file_month > (m.mn - 1) * 3 and t.file_month <= (m.mn - 1) * 3 + 3 
                                        group by m.mn ) t
                """;
            if (list == 2)
            {
                query = $"""

                                                SELECT coalesce(ROUND(NachUm/{divide},{round}),0) as NachUm
                                                FROM {Query} 
                                                {Where}
                                                order by mn
                                                
                """;
            }
            if (list == 4)
            {
                query = $"""

                                                SELECT coalesce(ROUND(PostVoz/{divide},{round}),0) as PostVoz
                                                FROM {Query} 
                                                {Where}
                                                order by mn
                                            
                """;
            }
        }
        // The arrears report compares, per KBK, the current amount with the amount in the previous
        // year's December files.
        if (reportName == "mo_din_nedoimka")
        {
            string sumColumns = "";
            // Here the code selects N40xxx columns into a single NachUm. Code 06 sums the constant
            // 0, so every KBK then shows zero amounts.
            if (paymentTypeShort == "01")
            {
                sumColumns = """
                                     sum((0+("N40200")+("N40300")+("N40400")+(0))) AS NachUm
                """;
            }
            if (paymentTypeShort == "02")
            {
                sumColumns = """
                                     sum((("N40200"))) AS NachUm
                """;
            }
            if (paymentTypeShort == "03")
            {
                sumColumns = """
                                    sum((0+("N40300")+("N40400"))) AS NachUm
                """;
            }
            if (paymentTypeShort == "04")
            {
                sumColumns = """
                                     sum((("N40300"))) AS NachUm
                """;
            }
            if (paymentTypeShort == "05")
            {
                sumColumns = """
                                     sum((("N40400"))) AS NachUm
                """;
            }
            if (paymentTypeShort == "06")
            {
                sumColumns = """
                                     sum((0)) AS NachUm
                """;
            }

            // For the current period the month filter is equality, not <=, so one month's files
            // are summed. An empty month sums all of the year's files together. Rows with a null
            // or empty KBK are excluded, and grouping yields one row per KBK.
            string frmLvl1 = $"""
                              (SELECT "S20300" KBK,
                                              {sumColumns}  
                                           FROM  (
                                              SELECT coalesce(a."S20200",'--------') as OKTMO,a.*	
                                              FROM  {forJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}
                                                  and coalesce(a."S20300",'') != '' 
                                                  {(string.IsNullOrEmpty(oktmoFilter) ? "" : " and a.\"S20200\"='" + oktmoFilter + "' ")}
                                                  {(string.IsNullOrEmpty(kbkFilter) ? "" : " and a.\"S20300\"='" + kbkFilter + "' ")}
                                                  {(string.IsNullOrEmpty(kbkList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + kbkList + "') ")}
                                                  {(string.IsNullOrEmpty(npCodeShort) ? "" : " and a.\"S10300\"='" + npCodeShort + "' ")}
                                                  {(string.IsNullOrEmpty(NPStatus) ? "" : " and a.\"S10200\" in (" + NPStatus + ") ")}
                                                  {(string.IsNullOrEmpty(KBKElementCode) ? "" : $" and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}
                                              ) t  
                                              group by "S20300" )
                              """;

            // The comparison period applies the same filters to the December files of the previous
            // year. year - 1 is computed by the database, which again requires numeric year text.
            string frmLvl2 = $"""
                              (SELECT "S20300" KBK,
                                              {sumColumns}  
                                           FROM  (
                                              SELECT coalesce(a."S20200",'--------') as OKTMO,a.*	
                                              FROM  {forJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} - 1 and f.file_month = 12
                                                  and coalesce(a."S20300",'') != '' 
                                                  {(string.IsNullOrEmpty(oktmoFilter) ? "" : " and a.\"S20200\"='" + oktmoFilter + "' ")}
                                                  {(string.IsNullOrEmpty(kbkFilter) ? "" : " and a.\"S20300\"='" + kbkFilter + "' ")}
                                                  {(string.IsNullOrEmpty(kbkList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + kbkList + "') ")}
                                                  {(string.IsNullOrEmpty(npCodeShort) ? "" : " and a.\"S10300\"='" + npCodeShort + "' ")}
                                                  {(string.IsNullOrEmpty(NPStatus) ? "" : " and a.\"S10200\" in (" + NPStatus + ") ")}
                                                  {(string.IsNullOrEmpty(KBKElementCode) ? "" : $" and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}
                                              ) t  
                                              group by "S20300" )
                              """;
            // KBKs come from the current period, so a code present only in the previous December
            // does not appear. Procent from 200 to 250 is 250*100/200 - 100 = 25. A zero start
            // gives 100 - 100 = 0 through the case. A missing start row makes the comparison null,
            // so coalesce supplies 100 and again yields 0. summ counts a missing side as 0. Names
            // come from max(NAIM) per KOD, so each code joins to at most one name and rows are not
            // duplicated.
            query = $"""
                      select n_date.KBK,b.NAIM, coalesce(ROUND(n_jan.NachUm/{divide},{round}),0) as NachUmJan,coalesce(ROUND(n_date.NachUm/{divide},{round}),0) as NachUmDate
                      				, (case when n_jan.NachUm = 0 then 100 else coalesce(n_date.NachUm*100/n_jan.NachUm,100) end) - 100 Procent
                                      , ROUND((coalesce(n_date.NachUm,0)-coalesce(n_jan.NachUm,0))/{divide},{round}) summ
                      			from {frmLvl1} n_date
                      			left join {frmLvl2} n_jan on n_date.KBK = n_jan.KBK
                      			LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = n_date.KBK 
                      			ORDER BY n_date.KBK,b.NAIM
                      """;
        }




        // Any exception from running the query is logged and swallowed. dt_result then stays the
        // empty table created at the start, and the caller treats it like a sheet with no data.
        PgSQLWorker pgSQLWorker = new PgSQLWorker();
        try
        {
            dt_result = await pgSQLWorker.GetDataAsync(query); 
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
        }
        return dt_result;
    }
}
