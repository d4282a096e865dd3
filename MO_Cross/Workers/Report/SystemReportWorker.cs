/*
 * Fills a spreadsheet report template with totals computed in SQL and saves the result under the
 * requested output path. GenerateReportAsync loads Templates/<reportName>.xlsx and writes the
 * filter values into the parameter sheet. It then walks the data sheets from index 1 up to a count
 * fixed per report name, asking GetReportsDataAsync for each sheet's rows (part 1) and, on reports
 * other than ba1NM08, a totals query (part 2) whose row is written except on mo_k4nm1.
 * GetReportsDataAsync turns the Entity.Report filter into one SQL string chosen by report name,
 * sheet number and part, runs it through PgSQLWorker, and returns a DataTable that stays empty
 * when the query throws. Once the sheets are filled, formulas are recalculated and the workbook is
 * written to reportFilter.outputPath; the two methods share only the filter object and the sheet
 * number passed between them.
 */
using MO_Cross.Services;
using MO_Cross.Workers;
using NPOI.HSSF.UserModel;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using NPOI.SS.Formula.UDF;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace MO_Cross.Workers.Report
{
    /// <summary>
    /// Has only static members and no fields, so each call works on its own workbook, filter object
    /// and query results and nothing carries over between report runs.
    /// </summary>
    internal class SystemReportWorker
    {
        /// <summary>
        /// Построение отчета
        /// </summary>
        /// <param name="reportFilter"></param>
        public static async Task GenerateReportAsync(Entity.Report reportFilter)
        {
            // The workbook is built from the template stream inside the using block below. Every
            // later edit and the final Write act on this in-memory object. The template stream is
            // opened read-only, so nothing is written back through it.
            XSSFWorkbook workbook;

            // The path is relative: the folder Templates, the platform's directory separator, then
            // the report name plus .xlsx. The process's current directory must therefore hold a
            // Templates folder with one file per report name. A missing file makes FileMode.Open
            // throw before any query runs.
            using (FileStream fileExcel = new FileStream(@$"Templates{Path.DirectorySeparatorChar}{reportFilter.reportName}.xlsx", FileMode.Open, FileAccess.Read))
            {
                workbook = new XSSFWorkbook(fileExcel, false);
            }

            // The "as of" date is the first day of the month after the chosen period. With year Y
            // and month "3" it is the first of April of Y. With an empty or null month the whole
            // year is meant, so December is used and the result rolls over to the first of January
            // of Y+1. Year and month must parse as integers, or Convert.ToInt32 throws here.
            DateTime reportValidDate;
            if (String.IsNullOrEmpty(reportFilter.reportParam.month))
            {
                reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 01).AddMonths(1);
            }
            else
            {
                reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 01).AddMonths(1);
            }

            // GetSheet matches the sheet name exactly, so the template must contain a sheet with
            // this Cyrillic name. Otherwise paramSheet is null and the next statement throws a
            // NullReferenceException.
            ISheet paramSheet = workbook.GetSheet("Параметры");

            // Row and cell indexes are zero-based, so GetRow(1).GetCell(0) is cell A2. GetRow and
            // GetCell return null for rows or cells the template never created, so every cell
            // addressed on this sheet must already exist in the template.
            paramSheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
            // Year and month are copied as text, exactly as received in the filter. With an empty
            // month the cell E3 receives an empty string, even though the SQL then covers the
            // whole year.
            paramSheet.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);
            paramSheet.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);
            // The optional filters below are written only when set, so a cell keeps whatever the
            // template holds when its filter is absent. Payment type goes to C4.
            if (!string.IsNullOrEmpty(reportFilter.reportParam.paymentType))
            {
                paramSheet.GetRow(3).GetCell(2).SetCellValue(reportFilter.reportParam.paymentType);
            }
            // npCode goes to H4 and npStatus to H3. These are the raw filter values, not the
            // SQL-ready forms that GetReportsDataAsync derives from them through the Prepare
            // helpers.
            if (!string.IsNullOrEmpty(reportFilter.reportParam.npCode))
            {
                paramSheet.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
            }
            if (!string.IsNullOrEmpty(reportFilter.reportParam.npStatus))
            {
                paramSheet.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
            }
            // The OKTMO list identifier goes to C6 and the single OKTMO code to C7.
            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMOList))
            {
                paramSheet.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);
            }
            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMO))
            {
                paramSheet.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);
            }
            // mo_k4nm1 has two extra parameter rows, C9 and C10, for the OKVED list and code. That
            // pushes its creation date and unit cells from row index 7 down to row index 10. The
            // two if blocks test the same name with == and !=, so exactly one of them runs for any
            // report name.
            if (reportFilter.reportName == "mo_k4nm1")
            {
                if (!string.IsNullOrEmpty(reportFilter.reportParam.OKVEDList))
                {
                    paramSheet.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);
                }
                if (!string.IsNullOrEmpty(reportFilter.reportParam.OKVED))
                {
                    paramSheet.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);
                }
                paramSheet.GetRow(10).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));
                paramSheet.GetRow(10).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);
            }
            if (reportFilter.reportName != "mo_k4nm1")
            {
                paramSheet.GetRow(7).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));
                paramSheet.GetRow(7).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);
            }

            // defaultFont is set on the shared data style of ba1NM08 sheets. Other reports keep
            // the font of the template cell whose style they reuse.
            XSSFFont defaultFont = (XSSFFont)workbook.CreateFont();
            defaultFont.FontHeightInPoints = 8;
            defaultFont.FontName = "Arial Cyr";

            XSSFFont boldFont = (XSSFFont)workbook.CreateFont();
            boldFont.IsBold = true;
            boldFont.FontHeightInPoints = 8;
            boldFont.FontName = "Arial Cyr";

            ICellStyle centerBorderFont = workbook.CreateCellStyle();
            centerBorderFont.BorderBottom = BorderStyle.Thin;
            centerBorderFont.BorderTop = BorderStyle.Thin;
            centerBorderFont.BorderLeft = BorderStyle.Thin;
            centerBorderFont.BorderRight = BorderStyle.Thin;
            centerBorderFont.SetFont(boldFont);


            ICellStyle centerBorderFont2 = workbook.CreateCellStyle();
            centerBorderFont2.BorderBottom = BorderStyle.Thick;
            centerBorderFont2.BorderTop = BorderStyle.Thick;
            centerBorderFont2.BorderLeft = BorderStyle.Thick;
            centerBorderFont2.BorderRight = BorderStyle.Thick;


            ICellStyle centerBorderFont3 = workbook.CreateCellStyle();
            centerBorderFont3.BorderBottom = BorderStyle.Thin;
            centerBorderFont3.BorderTop = BorderStyle.Thin;
            centerBorderFont3.BorderLeft = BorderStyle.Thin;
            centerBorderFont3.BorderRight = BorderStyle.Thin;


            // Number of data sheets to fill, counted from workbook sheet index 1: 3 for mo_k4nm1
            // and ba1NM08, 6 for rmo_anom1, 5 for rmo_anom41 and rmo_anom42, and 1 for any other
            // name. The loop passes each sheet number as list to GetReportsDataAsync, whose SQL
            // branches are written per sheet number, so these counts and those branches must
            // agree. The template needs at least listCount+1 sheets, or GetSheetAt throws.
            int listCount = 1;
            if (reportFilter.reportName == "mo_k4nm1")
            {
                listCount = 3;
            }
            if (reportFilter.reportName == "ba1NM08")
            { 
                listCount = 3;
            }
            if (reportFilter.reportName == "rmo_anom1")
            {
                listCount = 6;
            }
            if (reportFilter.reportName == "rmo_anom41" || reportFilter.reportName == "rmo_anom42")
            {
                listCount = 5;
            }

            // Both flags depend on the exact literal "Да"; any other value, null included, means
            // no thousands separator and two decimals. isInt is the numeric part of a display
            // format, combined later into "#,##0", "#,##0.00", "0" or "0.00". These formats change
            // only how cells look. The rounding itself happens in SQL through the round value
            // derived from the same isInteger field.
            var isSep = reportFilter.reportParam.isSeparator == "Да" ? true : false;
            var isInt = reportFilter.reportParam.isInteger == "Да" ? "0" : "0.00";
            int listNum = 1;
            // listNum runs 1..listCount, so sheet index 0 is never touched by this loop. Each pass
            // finishes its queries before the next sheet starts, because each call is awaited in
            // turn.
            while (listNum <= listCount)
            {
                // Sheets are taken by position, not name, so the template's sheet order must match
                // the list numbers the SQL branches expect.
                ISheet sheet = workbook.GetSheetAt(listNum);

                // Each data sheet repeats the same "as of" text in its own A2, so that cell must
                // exist on every data sheet as well.
                sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));

                // ba1NM08 builds its rows from scratch below the header instead of filling
                // prepared template rows. It never asks for a totals query.
                if (reportFilter.reportName == "ba1NM08")
                {

                    DataTable dt = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);

                    // An empty table, which is what GetReportsDataAsync returns after a logged
                    // query failure, leaves the sheet with only its template content and the date
                    // line.
                    if (dt != null && dt.Rows.Count > 0)
                    {

                        // One new style with thick borders is created per sheet and assigned to
                        // every cell written below. Because the object is shared, the font and
                        // data format set on it inside the loops apply to all cells that carry it.
                        ICellStyle dataStyle = workbook.CreateCellStyle();
                        dataStyle.BorderBottom = BorderStyle.Thick;
                        dataStyle.BorderTop = BorderStyle.Thick;
                        dataStyle.BorderLeft = BorderStyle.Thick;
                        dataStyle.BorderRight = BorderStyle.Thick;

                        for (int j = 0; j < dt.Rows.Count; j++)
                        {
                            // Rows are created at index j+6, so the first result row lands on
                            // sheet row 7 and result row j on row 7+j. CreateRow replaces any row
                            // the template had at that index, cells included.
                            IRow row = sheet.CreateRow(j + 6);

                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                // Column 0 gets the plain "0" format, and every other column gets
                                // the configured one. For example, isSep true with isInt "0.00"
                                // gives "#,##0.00".
                                if (i > 0)
                                {
                                    dataStyle.DataFormat = workbook.CreateDataFormat().GetFormat(isSep ? "#,##" + isInt : isInt);
                                }
                                else
                                {
                                    dataStyle.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                                }
                                dataStyle.SetFont(defaultFont);

                                ICell cell = row.CreateCell(i);
                                try
                                {
                                    // Column 0, and any value whose text is longer than 16
                                    // characters, are written as text. In ba1NM08 results column 0
                                    // is the name from mo_dict.KBK, and column 1 is the
                                    // 20-character code S20300. As a double, that code would lose
                                    // digits past about 15 significant places and show in exponent
                                    // form, so text keeps it exact.
                                    cell.SetCellType(CellType.Numeric);
                                    if (dt.Rows[j][i].ToString().Length > 16 || i == 0)
                                    {
                                        cell.SetCellValue(dt.Rows[j][i].ToString());
                                    }
                                    else
                                    {
                                        cell.SetCellValue(Convert.ToDouble(dt.Rows[j][i].ToString()));
                                    }
                                }
                                catch (Exception)
                                {
                                    cell.SetCellType(CellType.String);
                                    cell.SetCellValue(dt.Rows[j][i].ToString());
                                }

                                cell.CellStyle = dataStyle;

                            }
                        }

                    }
                }
                else
                {
                    // Other reports reuse the style of template cell D9 (row 8, column 3) for
                    // every value written on the sheet, so that cell must exist and its borders
                    // and font set the look of the data area. The returned object is the
                    // workbook's own style, so changing its DataFormat on the next line also
                    // changes every template cell already sharing that style.
                    XSSFCellStyle defaultCellStyle = (XSSFCellStyle)sheet.GetRow(8).GetCell(3).CellStyle;
                    defaultCellStyle.DataFormat = workbook.CreateDataFormat().GetFormat(isSep ? "#,##" + isInt : isInt);

                    // Part 1 returns the body rows: one row per union branch for mo_k4nm1, and one
                    // row per okved_system entry for the rmo_anom reports.
                    DataTable dtReport = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);

                    if (dtReport != null && dtReport.Rows.Count > 0)
                    {

                        // The totals query runs only when body rows came back. For mo_k4nm1,
                        // GetReportsDataAsync picks its SQL by sheet number alone, and the totals
                        // block below is skipped for that report.
                        DataTable dtTotal = await GetReportsDataAsync(reportFilter.reportName, listNum, 2, reportFilter);

                        for (int j = 0; j < dtReport.Rows.Count; j++)
                        {
                            for (int i = 0; i < dtReport.Columns.Count; i++)
                            {
                                // mo_k4nm1 is transposed. Result row j, one per union-all branch
                                // because each branch is an ungrouped aggregate with exactly one
                                // row, becomes sheet column j+3. Result column i becomes sheet row
                                // i+8. Sheet 1 has 14 branches of 21 columns each, so it fills
                                // columns D through Q and rows 9 through 29.
                                if (reportFilter.reportName == "mo_k4nm1")
                                {
                                    IRow row = sheet.GetRow(i + 8);

                                    // Rows missing from the template are created, while existing
                                    // rows are kept, so the labels the template has in columns A
                                    // to C stay in place.
                                    if (row == null)
                                        row = sheet.CreateRow(i + 8);

                                    // CreateCell replaces any template cell at that index. Only
                                    // the style survives, and it does so through defaultCellStyle,
                                    // which is reassigned after the value.
                                    row.CreateCell(j + 3);
                                    try
                                    {
                                        row.GetCell(j + 3).SetCellValue(Convert.ToDouble(dtReport.Rows[j][i].ToString()));
                                    }
                                    catch (Exception)
                                    {
                                        sheet.GetRow(i + 8).GetCell(j + 3).SetCellValue(dtReport.Rows[j][i].ToString());
                                    }
                                    sheet.GetRow(i + 8).GetCell(j + 3).CellStyle = defaultCellStyle;
                                }
                                else
                                {
                                    // Other reports place result row j on sheet row j+8 (index
                                    // j+7) and result column i in column i+3, starting at D. For
                                    // the rmo_anom reports the rows come ordered by okved_system
                                    // id, so the template's labelled rows must follow that same
                                    // order.
                                    IRow row = sheet.GetRow(j + 7);

                                    if (row == null)
                                        row = sheet.CreateRow(j + 7);

                                    row.CreateCell(i + 3);
                                    try
                                    {
                                        // Non-numeric results, such as a null sum read back as an
                                        // empty string, fall into the catch and are written as
                                        // text.
                                        row.GetCell(i + 3).SetCellValue(Convert.ToDouble(dtReport.Rows[j][i].ToString()));
                                    }
                                    catch (Exception)
                                    {
                                        row.GetCell(i + 3).SetCellValue(dtReport.Rows[j][i].ToString());
                                    }
                                    row.GetCell(i + 3).CellStyle = defaultCellStyle;

                                }
                            }
                        }

                        // Totals go to sheet.LastRowNum, the highest row index present after the
                        // data was written. The template must therefore end with a totals row
                        // below the data area whose cells from column D already exist. Only the
                        // first row of dtTotal is read, and this path has no text fallback, so an
                        // empty total table or a non-numeric total throws here.
                        if (reportFilter.reportName != "mo_k4nm1")
                        {
                            int Total = sheet.LastRowNum;
                            for (int i = 0; i < dtTotal.Columns.Count; i++)
                            {
                                sheet.GetRow(Total).GetCell(i + 3).SetCellValue(Convert.ToDouble(dtTotal.Rows[0][i].ToString()));
                                sheet.GetRow(Total).GetCell(i + 3).CellStyle = defaultCellStyle;
                            }
                        }                       
                    }

                }

                listNum++;
            }

            // Подключаем формулы
            new XSSFFormulaEvaluator(workbook).EvaluateAll();



            // EvaluateAll has just recalculated every formula in the workbook, so template
            // formulas that reference the written cells are saved with current cached values.
            string path = reportFilter.outputPath;

            if (!File.Exists(path))
            {
                File.Delete(path);
            }
            // FileMode.Create makes a new file or truncates an existing one, so a previous report
            // at the same path is overwritten. A directory in outputPath that does not exist makes
            // the FileStream constructor throw.
            using (FileStream fileExcel = new FileStream(@$"{path}", FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fileExcel);
            }

            await Task.CompletedTask;
        }
        /// <summary>
        /// Получение данных для запроса
        /// </summary>
        /// <param name="list"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        private static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter)
        {
            // Starts as an empty table, so a failed query still hands the caller a non-null result
            // with zero rows. sql is set by at most one report branch below, since the branches
            // test different report names. The choice depends on reportName, list (the 1-based
            // sheet number) and, for the rmo_anom reports, part (1 for body rows, 2 for the totals
            // row). For a combination no branch covers, the empty string is what reaches
            // GetDataAsync.
            DataTable dt_result = new DataTable();
            string sql = "";

            // Filter values are placed into the SQL text itself, so single quotes are doubled for
            // every value used inside a '...' literal; O'K becomes O''K. The ?. keeps the result
            // null when the Prepare helper returns null, and the later String.IsNullOrEmpty checks
            // then drop the matching condition.
            var KBK = Prepare.prepareParamName(reportFilter.reportParam.KBK)?.Replace("'", "''");
            var OKTMO = Prepare.prepareParamName(reportFilter.reportParam.OKTMO)?.Replace("'", "''");
            var OKVED = Prepare.prepareOkvedCode(reportFilter.reportParam.OKVED)?.Replace("'", "''");
            // The first two characters of paymentType choose which numbered N columns each report
            // sums, so "03..." gives "03". A paymentType shorter than two characters makes
            // Substring throw. Values outside the codes each branch handles leave that branch's
            // cond_NA empty.
            var nachisl = String.IsNullOrEmpty(reportFilter.reportParam.paymentType) ? "" : reportFilter.reportParam.paymentType.Substring(0, 2);

            var KBKList = Prepare.prepareParamName(reportFilter.reportParam.KBKList)?.Replace("'", "''");
            // KBKElementCode and npStatus are used as returned by their Prepare helpers, without
            // quote doubling. They go straight into "in (...)" conditions, so they must already be
            // a comma-separated list in SQL form.
            var KBKElementCode = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);

            var npCode = Prepare.prepareParamName(reportFilter.reportParam.npCode)?.Replace("'", "''");
            var npStatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);

            // Every amount is divided by divide and rounded to round decimals inside the SQL. With
            // measureUnit equal to the thousands-of-roubles label and isInteger "Да", a group sum
            // of 1234567.40 becomes ROUND(1234567.40/1000, 0) = 1235. Any other unit keeps divide
            // at 1, and any other isInteger value keeps two decimals.
            int divide = reportFilter.reportParam.measureUnit == "Тыс. рублей" ? 1000 : 1;
            int round = reportFilter.reportParam.isInteger == "Да" ? 0 : 2;
            var isNull = reportFilter.reportParam.isNull == "Да" ? true : false;

            if (reportFilter.reportParam.reportForm == Entity.ReportForm.KBK_OKTMO)
            {
                var pInt = !String.IsNullOrEmpty(reportFilter.reportParam.OKTMO);
            }

            // Builds a quoted, comma-separated list for an SQL "in" condition. Items ["A", "B'C"]
            // become 'A','B''C', and a null item becomes ''. The Count check is made directly on
            // KBKFilterList, so the list itself must not be null.
            var KBK_in = "";
            if (reportFilter.reportParam.KBKFilterList.Count > 0)
            {

                foreach (var item in reportFilter.reportParam.KBKFilterList)
                {
                    KBK_in += "'" + item?.Replace("'", "''") + "'" + ",";
                }

                // Drops the trailing comma left by the loop. The Count > 0 guard ensures at least
                // one entry exists, so the length is never zero here.
                KBK_in = KBK_in.Substring(0, KBK_in.Length - 1);
            }

            // The same construction for the exclusion list, which later becomes a "not in (...)"
            // condition.
            var KBK_in_exept = "";
            if (reportFilter.reportParam.IgnoreKBKFilterList.Count > 0)
            {

                foreach (var item in reportFilter.reportParam.IgnoreKBKFilterList)
                {
                    KBK_in_exept += "'" + item?.Replace("'", "''") + "'" + ",";
                }

                KBK_in_exept = KBK_in_exept.Substring(0, KBK_in_exept.Length - 1);
            }




            // mo_k4nm1 builds one query per sheet from three layers. cond_NA picks which N columns
            // feed the 19 Gr amounts for the payment type. condBC_F groups bc_kls rows by KBK,
            // OKTMO, Kod_np, okved and status and attaches budget shares. reg01 to reg04 then
            // collapse one KBK selection into a single output row. The part argument plays no role
            // in this branch.
            if (reportName == "mo_k4nm1")
            {

                string cond_NA = "";
                // Payment type 01 adds up every component of each group, for example
                // N40110+N40120+N40130+N40140 for Gr0010. Types 02 to 06 each keep a single
                // component. Type 03 keeps the first two, and type 06 has no counterpart among the
                // N402xx to N408xx columns, so those Gr columns are sum(0). Several Gr aliases
                // share one expression; they differ only later, through the Kod_np and status
                // filters in condBC_F.
                if (nachisl == "01")
                {
                    cond_NA = @"	sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0010,
									sum(a.""N40200"" + a.""N40300"" + a.""N40400"" + 0) Gr0020,
									sum(a.""N40200"" + a.""N40300"" + a.""N40400"" + 0) Gr0021,
									sum(a.""N40200"" + a.""N40300"" + a.""N40400"" + 0) Gr0023,
									sum(a.""N40200"" + a.""N40300"" + a.""N40400"" + 0) Gr0025,
									sum(a.""N40200"" + a.""N40300"" + a.""N40400"" + 0) Gr0027,
									sum(a.""N40710"" + a.""N40720"" + a.""N40730"" + 0) Gr0050,
									sum(a.""N40610"" + a.""N40620"" + a.""N40630"" + 0) Gr0060,
									sum(a.""N40810"" + a.""N40820"" + a.""N40830"" + 0) Gr0070,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0201,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0203,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0205,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0207,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0210,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0211,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0212,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0214,
									sum(a.""N40110"" + a.""N40120"" + a.""N40130"" + a.""N40140"") Gr0215,
									sum(a.""N50100"" + a.""N50200"" + a.""N50300"" + a.""N50400"") Gr0220";
                }
                if (nachisl == "02")
                {
                    // Only the first component of each group is summed, so Gr0010 and the Gr02xx
                    // columns all start from N40110, and Gr0220 from N50100.
                    cond_NA = @"   sum(a.""N40110"") Gr0010,
									sum(a.""N40200"") Gr0020,
									sum(a.""N40200"") Gr0021,
									sum(a.""N40200"") Gr0023,
									sum(a.""N40200"") Gr0025,
									sum(a.""N40200"") Gr0027,
									sum(a.""N40710"") Gr0050,
									sum(a.""N40610"") Gr0060,
									sum(a.""N40810"") Gr0070,
									sum(a.""N40110"") Gr0201,
									sum(a.""N40110"") Gr0203,
									sum(a.""N40110"") Gr0205,
									sum(a.""N40110"") Gr0207,
									sum(a.""N40110"") Gr0210,
									sum(a.""N40110"") Gr0211,
									sum(a.""N40110"") Gr0212,
									sum(a.""N40110"") Gr0214,
									sum(a.""N40110"") Gr0215,
									sum(a.""N50100"") Gr0220";
                }
                if (nachisl == "03")
                {
                    cond_NA = @"   sum(a.""N40110"" + a.""N40120"") Gr0010,
									sum(a.""N40200"" + a.""N40300"") Gr0020,
									sum(a.""N40200"" + a.""N40300"") Gr0021,
									sum(a.""N40200"" + a.""N40300"") Gr0023,
									sum(a.""N40200"" + a.""N40300"") Gr0025,
									sum(a.""N40200"" + a.""N40300"") Gr0027,
									sum(a.""N40710"" + a.""N40720"") Gr0050,
									sum(a.""N40610"" + a.""N40620"") Gr0060,
									sum(a.""N40810"" + a.""N40820"") Gr0070,
									sum(a.""N40110"" + a.""N40120"") Gr0201,
									sum(a.""N40110"" + a.""N40120"") Gr0203,
									sum(a.""N40110"" + a.""N40120"") Gr0205,
									sum(a.""N40110"" + a.""N40120"") Gr0207,
									sum(a.""N40110"" + a.""N40120"") Gr0210,
									sum(a.""N40110"" + a.""N40120"") Gr0211,
									sum(a.""N40110"" + a.""N40120"") Gr0212,
									sum(a.""N40110"" + a.""N40120"") Gr0214,
									sum(a.""N40110"" + a.""N40120"") Gr0215,
									sum(a.""N50100"" + a.""N50200"") Gr0220";
                }
                if (nachisl == "04")
                {
                    // Only the second component of each group is summed. Gr0010 uses N40120,
                    // Gr0020 to Gr0027 use N40300, and Gr0220 uses N50200.
                    cond_NA = @"   sum(a.""N40120"") Gr0010,
									sum(a.""N40300"") Gr0020,
									sum(a.""N40300"") Gr0021,
									sum(a.""N40300"") Gr0023,
									sum(a.""N40300"") Gr0025,
									sum(a.""N40300"") Gr0027,
									sum(a.""N40720"") Gr0050,
									sum(a.""N40620"") Gr0060,
									sum(a.""N40820"") Gr0070,
									sum(a.""N40120"") Gr0201,
									sum(a.""N40120"") Gr0203,
									sum(a.""N40120"") Gr0205,
									sum(a.""N40120"") Gr0207,
									sum(a.""N40120"") Gr0210,
									sum(a.""N40120"") Gr0211,
									sum(a.""N40120"") Gr0212,
									sum(a.""N40120"") Gr0214,
									sum(a.""N40120"") Gr0215,
									sum(a.""N50200"") Gr0220";
                }
                if (nachisl == "05")
                {
                    cond_NA = @"   sum(a.""N40130"") Gr0010,
									sum(a.""N40400"") Gr0020,
									sum(a.""N40400"") Gr0021,
									sum(a.""N40400"") Gr0023,
									sum(a.""N40400"") Gr0025,
									sum(a.""N40400"") Gr0027,
									sum(a.""N40730"") Gr0050,
									sum(a.""N40630"") Gr0060,
									sum(a.""N40830"") Gr0070,
									sum(a.""N40130"") Gr0201,
									sum(a.""N40130"") Gr0203,
									sum(a.""N40130"") Gr0205,
									sum(a.""N40130"") Gr0207,
									sum(a.""N40130"") Gr0210,
									sum(a.""N40130"") Gr0211,
									sum(a.""N40130"") Gr0212,
									sum(a.""N40130"") Gr0214,
									sum(a.""N40130"") Gr0215,
									sum(a.""N50300"") Gr0220";
                }
                if (nachisl == "06")
                {
                    // Gr0020 to Gr0070 are fixed at zero for this type, while the Gr0010 and
                    // Gr02xx columns and Gr0220 still carry their single component.
                    cond_NA = @"   sum(a.""N40140"") Gr0010,
									sum(0) Gr0020,
									sum(0) Gr0021,
									sum(0) Gr0023,
									sum(0) Gr0025,
									sum(0) Gr0027,
									sum(0) Gr0050,
									sum(0) Gr0060,
									sum(0) Gr0070,
									sum(a.""N40140"") Gr0201,
									sum(a.""N40140"") Gr0203,
									sum(a.""N40140"") Gr0205,
									sum(a.""N40140"") Gr0207,
									sum(a.""N40140"") Gr0210,
									sum(a.""N40140"") Gr0211,
									sum(a.""N40140"") Gr0212,
									sum(a.""N40140"") Gr0214,
									sum(a.""N40140"") Gr0215,
									sum(a.""N50400"") Gr0220";
                }

                // The outer select replaces null group keys with fixed placeholders, so later kbk
                // comparisons still see a value. It also zeroes the split columns by taxpayer
                // code: a row with Kod_np '17' keeps Gr0023 and Gr0203, but shows 0 in Gr0021,
                // Gr0025, Gr0027 and the other Gr020x columns. Gr0210 to Gr0215 are kept per
                // status value instead. The first union half takes KBKs found in neither budget
                // table, with shares fixed at 1. The second takes KBKs found in one of them. Their
                // codes are merged with union, not union all, so a code listed in both tables
                // joins once and its sums are not doubled.
                var condBC_F = $@"
						(		
							select coalesce(kbk,'00000000000000000000') kbk, coalesce(oktmo,'00000000') oktmo,coalesce(Kod_np,'') Kod_np,coalesce(okved,'00.00.00') okved,coalesce(status,'00') status,
										Gr0010,
										Gr0020,
										case when Kod_np = '16' then Gr0021 else 0 end Gr0021,
										case when Kod_np = '17' then Gr0023 else 0 end Gr0023,
										case when Kod_np = '18' then Gr0025 else 0 end Gr0025,
										case when Kod_np = '19' then Gr0027 else 0 end Gr0027,
										Gr0050,
										Gr0060,
										Gr0070,
										case when Kod_np = '16' then Gr0201 else 0 end Gr0201,
										case when Kod_np = '17' then Gr0203 else 0 end Gr0203,
										case when Kod_np = '18' then Gr0205 else 0 end Gr0205,
										case when Kod_np = '19' then Gr0207 else 0 end Gr0207,										
										case when status = '01' then Gr0210 else 0 end Gr0210,
										case when status = '02' then Gr0211 else 0 end Gr0211,
										case when status = '09' then Gr0212 else 0 end Gr0212,
										case when status in ('10','11') then Gr0214 else 0 end Gr0214,
										case when status = '13' then Gr0215 else 0 end Gr0215,
										Gr0220,
                                        fed_bud,reg_bud,local_bud
								from( select  a.""S20300"" KBK,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{cond_NA}
											,1 fed_bud,1 reg_bud,1 local_bud
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id 
									left join (select kod from mo_dict.fed_budget union select kod from mo_dict.reg_budget) b on a.""S20300"" = b.kod
									where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}
										and b.kod is null
									group by a.""S20300"", a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""
									union all
									select  a.""S20300"" KBK,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{cond_NA}
											, max(coalesce ((select b.fed_bud from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1),0)/100) fed_bud
											, max(coalesce (
														(select b.reg_bud from mo_dict.reg_budget b where b.kod = ""S20300"" and OKTMO = ""S20200"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.reg_bud from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.reg_bud from mo_dict.reg_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} order by ""S20200"" limit 1),
														80)/100) reg_bud
											, max(coalesce (
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = ""S20300"" and OKTMO = ""S20200"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1) ,
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} order by ""S20200"" limit 1),
														20)/100) local_bud
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id 
                                    join (select kod from mo_dict.fed_budget union select kod from mo_dict.reg_budget) b on a.""S20300"" = b.kod
									where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}	
									group by a.""S20300"", a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""
									)  t ) t
				";

                // reg01 returns full amounts, while reg02, reg03 and reg04 multiply by fed_bud,
                // reg_bud and local_bud. Each gives 21 columns: 19 amounts plus the one-space
                // spacers space0 and space1. The shares are looked up per KBK for the report year
                // and divided by 100. fed_bud defaults to 0. reg_bud tries the regional row for
                // the same OKTMO, then the federal table, then the first regional row, then 80.
                // local_bud sums the bud_m columns the same way, defaulting to 20. So 2500000 with
                // reg_bud 80 gives 2000000, shown as 2000.00 in thousands with two decimals.
                var reg01 = $@"coalesce(ROUND(SUM(GR0010)/{divide},{round}),0) as GR0010, coalesce(ROUND(SUM(GR0020)/{divide},{round}),0) as GR0020,' ' space0,coalesce(ROUND(SUM(GR0021)/{divide},{round}),0) as GR0021, coalesce(ROUND(SUM(GR0023)/{divide},{round}),0) as GR0023,coalesce(ROUND(SUM(GR0025)/{divide},{round}),0) as GR0025, coalesce(ROUND(SUM(GR0027)/{divide},{round}),0) as GR0027,coalesce(ROUND(SUM(GR0050)/{divide},{round}),0) as GR0050, coalesce(ROUND(SUM(GR0060)/{divide},{round}),0) as GR0060,coalesce(ROUND(SUM(GR0070)/{divide},{round}),0) as GR0070,' ' space1 , coalesce(ROUND(SUM(GR0201)/{divide},{round}),0) as GR0201,coalesce(ROUND(SUM(GR0203)/{divide},{round}),0) as GR0203, coalesce(ROUND(SUM(GR0205)/{divide},{round}),0) as GR0205,coalesce(ROUND(SUM(GR0207)/{divide},{round}),0) as GR0207, coalesce(ROUND(SUM(GR0210)/{divide},{round}),0) as GR0210,coalesce(ROUND(SUM(GR0211)/{divide},{round}),0) as GR0211, coalesce(ROUND(SUM(GR0212)/{divide},{round}),0) as GR0212,coalesce(ROUND(SUM(GR0214)/{divide},{round}),0) as GR0214, coalesce(ROUND(SUM(GR0215)/{divide},{round}),0) as GR0215,coalesce(ROUND(SUM(GR0220)/{divide},{round}),0) as GR0220 ";
                var reg02 = $@"coalesce(ROUND(SUM(GR0010 * fed_bud)/{divide},{round}),0) as GR0010, coalesce(ROUND(SUM(GR0020 * fed_bud)/{divide},{round}),0) as GR0020,' ' space0,coalesce(ROUND(SUM(GR0021 * fed_bud)/{divide},{round}),0) as GR0021, coalesce(ROUND(SUM(GR0023 * fed_bud)/{divide},{round}),0) as GR0023,coalesce(ROUND(SUM(GR0025 * fed_bud)/{divide},{round}),0) as GR0025, coalesce(ROUND(SUM(GR0027 * fed_bud)/{divide},{round}),0) as GR0027,coalesce(ROUND(SUM(GR0050 * fed_bud)/{divide},{round}),0) as GR0050, coalesce(ROUND(SUM(GR0060 * fed_bud)/{divide},{round}),0) as GR0060,coalesce(ROUND(SUM(GR0070 * fed_bud)/{divide},{round}),0) as GR0070,' ' space1 , coalesce(ROUND(SUM(GR0201 * fed_bud)/{divide},{round}),0) as GR0201,coalesce(ROUND(SUM(GR0203 * fed_bud)/{divide},{round}),0) as GR0203, coalesce(ROUND(SUM(GR0205 * fed_bud)/{divide},{round}),0) as GR0205,coalesce(ROUND(SUM(GR0207 * fed_bud)/{divide},{round}),0) as GR0207, coalesce(ROUND(SUM(GR0210 * fed_bud)/{divide},{round}),0) as GR0210,coalesce(ROUND(SUM(GR0211 * fed_bud)/{divide},{round}),0) as GR0211, coalesce(ROUND(SUM(GR0212 * fed_bud)/{divide},{round}),0) as GR0212,coalesce(ROUND(SUM(GR0214 * fed_bud)/{divide},{round}),0) as GR0214, coalesce(ROUND(SUM(GR0215 * fed_bud)/{divide},{round}),0) as GR0215,coalesce(ROUND(SUM(GR0220 * fed_bud)/{divide},{round}),0) as GR0220 ";
                var reg03 = $@"coalesce(ROUND(SUM(GR0010 * reg_bud)/{divide},{round}),0) as GR0010, coalesce(ROUND(SUM(GR0020 * reg_bud)/{divide},{round}),0) as GR0020,' ' space0,coalesce(ROUND(SUM(GR0021 * reg_bud)/{divide},{round}),0) as GR0021, coalesce(ROUND(SUM(GR0023 * reg_bud)/{divide},{round}),0) as GR0023,coalesce(ROUND(SUM(GR0025 * reg_bud)/{divide},{round}),0) as GR0025, coalesce(ROUND(SUM(GR0027 * reg_bud)/{divide},{round}),0) as GR0027,coalesce(ROUND(SUM(GR0050 * reg_bud)/{divide},{round}),0) as GR0050, coalesce(ROUND(SUM(GR0060 * reg_bud)/{divide},{round}),0) as GR0060,coalesce(ROUND(SUM(GR0070 * reg_bud)/{divide},{round}),0) as GR0070,' ' space1 , coalesce(ROUND(SUM(GR0201 * reg_bud)/{divide},{round}),0) as GR0201,coalesce(ROUND(SUM(GR0203 * reg_bud)/{divide},{round}),0) as GR0203, coalesce(ROUND(SUM(GR0205 * reg_bud)/{divide},{round}),0) as GR0205,coalesce(ROUND(SUM(GR0207 * reg_bud)/{divide},{round}),0) as GR0207, coalesce(ROUND(SUM(GR0210 * reg_bud)/{divide},{round}),0) as GR0210,coalesce(ROUND(SUM(GR0211 * reg_bud)/{divide},{round}),0) as GR0211, coalesce(ROUND(SUM(GR0212 * reg_bud)/{divide},{round}),0) as GR0212,coalesce(ROUND(SUM(GR0214 * reg_bud)/{divide},{round}),0) as GR0214, coalesce(ROUND(SUM(GR0215 * reg_bud)/{divide},{round}),0) as GR0215,coalesce(ROUND(SUM(GR0220 * reg_bud)/{divide},{round}),0) as GR0220 ";
                var reg04 = $@"coalesce(ROUND(SUM(GR0010 * local_bud)/{divide},{round}),0) as GR0010, coalesce(ROUND(SUM(GR0020 * local_bud)/{divide},{round}),0) as GR0020,' ' space0,coalesce(ROUND(SUM(GR0021 * local_bud)/{divide},{round}),0) as GR0021, coalesce(ROUND(SUM(GR0023 * local_bud)/{divide},{round}),0) as GR0023,coalesce(ROUND(SUM(GR0025 * local_bud)/{divide},{round}),0) as GR0025, coalesce(ROUND(SUM(GR0027 * local_bud)/{divide},{round}),0) as GR0027,coalesce(ROUND(SUM(GR0050 * local_bud)/{divide},{round}),0) as GR0050, coalesce(ROUND(SUM(GR0060 * local_bud)/{divide},{round}),0) as GR0060,coalesce(ROUND(SUM(GR0070 * local_bud)/{divide},{round}),0) as GR0070,' ' space1 , coalesce(ROUND(SUM(GR0201 * local_bud)/{divide},{round}),0) as GR0201,coalesce(ROUND(SUM(GR0203 * local_bud)/{divide},{round}),0) as GR0203, coalesce(ROUND(SUM(GR0205 * local_bud)/{divide},{round}),0) as GR0205,coalesce(ROUND(SUM(GR0207 * local_bud)/{divide},{round}),0) as GR0207, coalesce(ROUND(SUM(GR0210 * local_bud)/{divide},{round}),0) as GR0210,coalesce(ROUND(SUM(GR0211 * local_bud)/{divide},{round}),0) as GR0211, coalesce(ROUND(SUM(GR0212 * local_bud)/{divide},{round}),0) as GR0212,coalesce(ROUND(SUM(GR0214 * local_bud)/{divide},{round}),0) as GR0214, coalesce(ROUND(SUM(GR0215 * local_bud)/{divide},{round}),0) as GR0215,coalesce(ROUND(SUM(GR0220 * local_bud)/{divide},{round}),0) as GR0220 ";
                // Sheet 1 has 14 union-all branches, and their order is the column order D to Q on
                // the sheet. Most branches take KBKs from listkbk2 entries with the fixed Data_End
                // value under given idparent ids. Some also add codes by an eight-character prefix
                // through OR. Because each branch is an aggregate without GROUP BY, each yields
                // exactly one row even when nothing matches, and coalesce turns its sums into 0.
                if (list == 1)
                {
                    sql = $@"
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (10,13,17,20)) union all
							select {reg02} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (10)) and kbk not like '18210102%'  union all
							select {reg02} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (11)) union all
							select {reg03} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (13)) or left(kbk, 8) in ('18210102','18210101','18210901') union all
							select {reg03} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (14)) union all
							select {reg03} from {condBC_F} where left(kbk, 8) in ('18210101','18210901') union all
							select {reg03} from {condBC_F} where left(kbk, 8) in ('18210102') union all
							select {reg03} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (15)) union all
							select {reg03} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (16)) union all
							select {reg04} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (17)) or left(kbk, 8) in ('18210102') union all
							select {reg04} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (18)) union all
							select {reg04} from {condBC_F} where left(kbk, 8) in ('18210102') union all
							select {reg04} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (19)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (20))
							";
                }

                // Sheet 2 has 12 branches for idparent 21 to 32, all at full amounts through
                // reg01, so the sheet fills columns D to O.
                if (list == 2)
                {
                    sql = $@"
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (21)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (22)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (23)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (24)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (25)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (26)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (27)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (28)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (29)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (30)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (31)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (32))
							";
                }

                // Sheet 3 also has 12 branches. The order is idparent 39 to 44 first, then 33 to
                // 38, and the sheet columns follow that written order, not the id order.
                if (list == 3)
                {
                    sql = $@"
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (39)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (40)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (41)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (42)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (43)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (44)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (33)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (34)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (35)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (36)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (37)) union all
							select {reg01} from {condBC_F} where kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (38))
							";
                }


            }

            // rmo_anom1 has six sheets. Sheets 1 to 3 read the gr01 family, the sum of N1. Sheets
            // 4 to 6 read the gr01_ family, the sum of N2 minus N3. Each sheet selects its column
            // set through a name suffix, and each body row is one okved_system entry.
            if (reportName == "rmo_anom1")
            {
                // The suffix is appended to column names. Sheet 5 gets "_2", so the query reads
                // GR02_2, GR03_2 and so on up to GR12_2, and sheet 2 reads GR022 to GR122. A list
                // value outside 1 to 6 leaves the suffix empty.
                string admData_F = "";
                if (list == 1)
                {
                    admData_F = "1";
                }
                if (list == 2)
                {
                    admData_F = "2";
                }
                if (list == 3)
                {
                    admData_F = "3";
                }
                if (list == 4)
                {
                    admData_F = "_1";
                }
                if (list == 5)
                {
                    admData_F = "_2";
                }
                if (list == 6)
                {
                    admData_F = "_3";
                }


                // condBC_F_ is the expression for the first result column. Sheet 1 adds
                // gr021+gr041+gr101+gr141, and sheet 4 adds gr02_1+gr05_1+gr09_1+gr12_1. Sheets 2
                // and 5 add all eleven columns from gr02 to gr12 with their suffix, and sheets 3
                // and 6 take only gr013 or gr01_3.
                string condBC_F_ = "";
                if (list == 1)
                {
                    condBC_F_ = $"gr02{admData_F}+gr04{admData_F}+gr10{admData_F}+gr14{admData_F}";
                }
                if (list == 4)
                {
                    condBC_F_ = $"gr02{admData_F}+gr05{admData_F}+gr09{admData_F}+gr12{admData_F}";
                }
                if (list == 2 || list == 5)
                {
                    condBC_F_ = $"gr02{admData_F}+gr03{admData_F}+gr04{admData_F}+gr05{admData_F}+gr06{admData_F}+gr07{admData_F}+gr08{admData_F}+gr09{admData_F}+gr10{admData_F}+gr11{admData_F}+gr12{admData_F}";
                }
                if (list == 3 || list == 6)
                {
                    condBC_F_ = $"gr01{admData_F}";
                }

                // Optional trailing columns: gr13 on sheets 1 and 6, and gr14 on sheet 1 only.
                // Sheet 1 therefore returns 15 columns, sheet 6 returns 13, and the rest return
                // 12. The totals query appends sum(gr13) and sum(gr14) under the same conditions,
                // so body and totals keep the same column count and line up from column D.
                string cond2BC_F_ = "";
                string cond3BC_F_ = "";
                if (list == 6)
                {
                    cond2BC_F_ = $", ROUND(SUM(coalesce(gr13_3,0))/{divide},{round}) gr13";
                }
                if (list == 1)
                {
                    cond2BC_F_ = $", ROUND(SUM(coalesce(gr131,0))/{divide},{round}) gr13";
                }
                if (list == 1)
                {
                    cond3BC_F_ = $", ROUND(SUM(coalesce(gr141,0))/{divide},{round}) gr14";
                }

                // The chosen type yields three sums named N1, N2 and N3. Later gr01 becomes
                // SUM(N1) and gr01_ becomes SUM(N2 - N3). Type 03 adds the 20 and 30 sub-columns
                // together, and types 02, 04, 05 and 06 each keep one sub-column.
                string cond_NA = "";
                if (nachisl == "01")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(a.\"N30100\") \"N1\",\r\n\t\t\t\t\t\t\tsum(a.\"N30200\") \"N2\",\r\n\t\t\t\t\t\t\tsum(a.\"N30300\") \"N3\"\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }
                if (nachisl == "02")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(a.\"N30110\") \"N1\",\r\n\t\t\t\t\t\t\tsum(a.\"N30210\") \"N2\",\r\n\t\t\t\t\t\t\tsum(a.\"N30310\") \"N3\"\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }
                if (nachisl == "03")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(a.\"N30120\"+a.\"N30130\") \"N1\",\r\n\t\t\t\t\t\t\tsum(a.\"N30220\"+a.\"N30230\") \"N2\",\r\n\t\t\t\t\t\t\tsum(a.\"N30320\"+a.\"N30330\") \"N3\"\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }
                if (nachisl == "04")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(a.\"N30120\") \"N1\",\r\n\t\t\t\t\t\t\tsum(a.\"N30220\") \"N2\",\r\n\t\t\t\t\t\t\tsum(a.\"N30320\") \"N3\"\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }
                if (nachisl == "05")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(a.\"N30130\") \"N1\",\r\n\t\t\t\t\t\t\tsum(a.\"N30230\") \"N2\",\r\n\t\t\t\t\t\t\tsum(a.\"N30330\") \"N3\"\t\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }
                if (nachisl == "06")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(a.\"N30140\") \"N1\",\r\n\t\t\t\t\t\t\tsum(a.\"N30240\") \"N2\",\r\n\t\t\t\t\t\t\tsum(a.\"N30340\") \"N3\"\t\t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }

                // KBKs are first normalised by replacing characters 14 to 17 with 0000, so
                // abcdefghijklmWXYZxyz becomes abcdefghijklm0000xyz, and rows that differ only
                // there are grouped together. One union half takes codes outside a fixed list of
                // eight-character prefixes, with shares 1. The other half takes codes with those
                // prefixes and uses the looked-up shares. Both keep only normalised codes under
                // listkbk1 idl 10, 13, 17 or 20. Null Kod_np and status become '99'. The outer
                // CASE columns then route gr01 or gr01_, sometimes multiplied by a share, into
                // each grXY column by idl membership.
                var condBC_F = $@"
						(select kbk, oktmo, Kod_np,okved, status
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=47)) then 0
								when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) and left(kbk, 8) not in ('18210102') then gr01 else 0 end gr021
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=40)) then gr01 else 0 end gr022
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=21)) then gr01 else 0 end gr023
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) then gr01_ else 0 end gr02_1
							,case when kbk in ('18210302011010000110','18210402011010000110') then gr01_ else 0 end gr02_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=40)) then gr01_ else 0 end gr02_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr01 * fed_bud else 0 end gr031
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=23)) then gr01 else 0 end gr032
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=41)) then gr01 else 0 end gr033
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr01_ else 0 end gr03_1
							,case when kbk in ('18210302020010000110','18210402020010000110') then gr01_ else 0 end gr03_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=41)) then gr01_ else 0 end gr03_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) or left(kbk, 8) in ('18210102','18210101','18210901') then gr01 * reg_bud else 0 end gr041
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=24)) then gr01 else 0 end gr042
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=42)) then gr01 else 0 end gr043
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr01_ else 0 end gr04_1
							,case when kbk in ('18210302041010000110','18210402041010000110') then gr01_ else 0 end gr04_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=42)) then gr01_ else 0 end gr04_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr01 * reg_bud else 0 end gr051
							,case when kbk in ('18210302070010000110','18210402070010000110') then gr01 else 0 end gr052
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=43)) then gr01 else 0 end gr053
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr01_ else 0 end gr05_1
							,case when kbk in ('18210302070010000110','18210402070010000110') then gr01_ else 0 end gr05_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=43)) then gr01_ else 0 end gr05_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr01 else 0 end gr061
							,case when kbk in ('18210302080010000110','18210402080010000110') then gr01 else 0 end gr062
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=44)) then gr01 else 0 end gr063
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr01_ else 0 end gr06_1
							,case when kbk in ('18210302080010000110','18210402080010000110') then gr01_ else 0 end gr06_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=44)) then gr01_ else 0 end gr06_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr01 else 0 end gr071
							,case when kbk in ('18210302090010000110','18210402090010000110') then gr01 else 0 end gr072
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=33)) then gr01 else 0 end gr073
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr01_ else 0 end gr07_1
							,case when kbk in ('18210302090010000110','18210402090010000110') then gr01_ else 0 end gr07_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=42)) then gr01_ else 0 end gr07_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr01 else 0 end gr081
							,case when kbk in ('18210302100010000110','18210402100010000110') then gr01 else 0 end gr082
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=34)) then gr01 else 0 end gr083
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr01_ else 0 end gr08_1
							,case when kbk in ('18210302100010000110','18210402100010000110') then gr01_ else 0 end gr08_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=33)) then gr01_ else 0 end gr08_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr01 * reg_bud else 0 end gr091
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=29)) then gr01 else 0 end gr092
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=35)) then gr01 else 0 end gr093
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr01_ else 0 end gr09_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=29)) then gr01_ else 0 end gr09_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=34)) then gr01_ else 0 end gr09_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) or left(kbk, 8) in ('18210102') then gr01 * local_bud else 0 end gr101
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=30)) then gr01 else 0 end gr102
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=36)) then gr01 else 0 end gr103
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr01_ else 0 end gr10_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=30)) then gr01_ else 0 end gr10_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=35)) then gr01_ else 0 end gr10_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr01 else 0 end gr111
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=31)) then gr01 else 0 end gr112
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=37)) then gr01 else 0 end gr113
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr01_ else 0 end gr11_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=31)) then gr01_ else 0 end gr11_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=36)) then gr01_ else 0 end gr11_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr01 * local_bud else 0 end gr121
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=32)) then gr01 else 0 end gr122
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=38)) then gr01 else 0 end gr123
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr01_ else 0 end gr12_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=32)) then gr01_ else 0 end gr12_2
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=37)) then gr01_ else 0 end gr12_3
                            
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr01 else 0 end gr131
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=38)) then gr01_ else 0 end gr13_3
							
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=39)) then gr01_ else 0 end gr013
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=39)) then gr01_ else 0 end gr01_3

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr01 else 0 end gr141

							,(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
																when length(ltrim(rtrim(okved)))=1 then concat('0',ltrim(rtrim(okved)),'0000')
																when length(ltrim(rtrim(okved)))=2 then concat(ltrim(rtrim(okved)),'0000')
																when length(ltrim(rtrim(okved)))=4 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,1),'000')
																when length(ltrim(rtrim(okved)))=5 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,2),'00' )
																when length(ltrim(rtrim(okved)))=7 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,2),
																							  substring(ltrim(rtrim(okved)),7,1),'0' )
																when length(ltrim(rtrim(okved)))=8 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,2),
																							  substring(ltrim(rtrim(okved)),7,2))
																else okved end) nokved

							from(
								select kbk, oktmo,coalesce(Kod_np,'99') Kod_np,okved,coalesce(status,'99') status,
										   sum(""N1"") gr01,
										   sum(""N2""-""N3"") gr01_
										   ,max(fed_bud) fed_bud,max(reg_bud) reg_bud,max(local_bud) local_bud
								from( select concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)) kbk,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{cond_NA}
											,1 fed_bud,1 reg_bud,1 local_bud
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}
										and left(a.""S20300"", 8) not in ('18210102','18210101','18210901')
									group by concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)), a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""									
									having concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)) in ( select kbk from mo_dict.listkbk2  where  idparent in (select id from mo_dict.listkbk1  where idl in (10,13,17,20)))
									union all
									select concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)) KBK,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{cond_NA}
											, max(coalesce ((select b.fed_bud from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1),0)/100) fed_bud
											, max(coalesce (
														(select b.reg_bud from mo_dict.reg_budget b where b.kod = ""S20300"" and OKTMO = ""S20200"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.reg_bud from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.reg_bud from mo_dict.reg_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} order by ""S20200"" limit 1),
														80)/100) reg_bud
											, max(coalesce (
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = ""S20300"" and OKTMO = ""S20200"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1) ,
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} order by ""S20200"" limit 1),
														20)/100) local_bud
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}  
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}	
										and left(a.""S20300"", 8) in ('18210102','18210101','18210901')
									group by concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)), a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""									
									having concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)) in ( select kbk from mo_dict.listkbk2  where  idparent in (select id from mo_dict.listkbk1  where idl in (10,13,17,20)))
									)  t
								group by kbk,oktmo,okved,Kod_np,status) t ) t 
				";

                // Part 1 gives one row per okved_system entry, ordered by id. The right join keeps
                // entries with no matching data, and there SUM(coalesce(...,0)) yields 0, so the
                // row count and order always follow the dictionary. That is the order the
                // template's rows must follow.
                if (part == 1)
                {
                    // nokved is matched against the range nachalo to konec. An empty OKVED
                    // ('000000') with status other than '13' and Kod_np other than '19' goes to
                    // the row with kod_str 1500, other empty ones go to 1510, and all empty ones
                    // also go to 1010, still within that row's range. Non-empty codes match by
                    // range alone.
                    sql = $@"
                    select ROUND(SUM(coalesce({condBC_F_},0))/{divide},{round})
						,ROUND(SUM(coalesce(GR02{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR03{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR04{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR05{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR06{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR07{admData_F},0))/{divide},{round})
						,ROUND(SUM(coalesce(GR08{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR09{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR10{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR11{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR12{admData_F},0))/{divide},{round})
						{cond2BC_F_}{cond3BC_F_}
					from {condBC_F} 
					right join mo_dict.okved_system o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and (case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str or (t.nokved = '000000' and o.kod_str = '1010'))
					group by o.name_str,o.okved,o.kod_str,o.id
					order by o.id
                            ";
                }
                // Part 2 returns a single totals row. It sums the already rounded per-row values
                // of the same grouped query, so the total equals the sum of the figures shown on
                // the sheet rather than a separately rounded grand total.
                if (part == 2)
                {
                    sql = $@" 
					select sum(gr1),sum(gr2),sum(gr3),sum(gr4),sum(gr5),sum(gr6),sum(gr7),sum(gr8),sum(gr9),sum(gr10),sum(gr11),sum(gr12){(string.IsNullOrEmpty(cond2BC_F_) ? "" : ",sum(gr13)")}{(string.IsNullOrEmpty(cond3BC_F_) ? "" : ",sum(gr14)")}
					from (select ROUND(SUM(coalesce({condBC_F_},0))/{divide},{round}) gr1
							,ROUND(SUM(coalesce(GR02{admData_F},0))/{divide},{round})  gr2,ROUND(SUM(coalesce(GR03{admData_F},0))/{divide},{round}) gr3,ROUND(SUM(coalesce(GR04{admData_F},0))/{divide},{round}) gr4,ROUND(SUM(coalesce(GR05{admData_F},0))/{divide},{round}) gr5,ROUND(SUM(coalesce(GR06{admData_F},0))/{divide},{round}) gr6,ROUND(SUM(coalesce(GR07{admData_F},0))/{divide},{round}) gr7
							,ROUND(SUM(coalesce(GR08{admData_F},0))/{divide},{round}) gr8,ROUND(SUM(coalesce(GR09{admData_F},0))/{divide},{round}) gr9,ROUND(SUM(coalesce(GR10{admData_F},0))/{divide},{round}) gr10,ROUND(SUM(coalesce(GR11{admData_F},0))/{divide},{round}) gr11,ROUND(SUM(coalesce(GR12{admData_F},0))/{divide},{round}) gr12
							{cond2BC_F_}{cond3BC_F_}
						from {condBC_F} 
						right join mo_dict.okved_system o on t.nokved >= o.nachalo and  t.nokved<=o.konec
												and (case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
														 when t.nokved = '000000' then '1510'
													else o.kod_str end = o.kod_str or (t.nokved = '000000' and o.kod_str = '1010'))
						group by o.name_str,o.okved,o.kod_str,o.id) t
                            ";
                }
            }

            // rmo_anom41 and rmo_anom42 share one query with five sheets. The suffix picks which
            // of the five measures every column reads. "1" reads gr01, "2" reads gr02, "3" reads
            // gr03, "_1" reads gr04 and "_2" reads gr05. With payment type 02, sheet 3 therefore
            // shows the N40710 sums, weighted by the share each column applies.
            if (reportName == "rmo_anom41" || reportName == "rmo_anom42")
            {
                string admData_F = "";
                if (list == 1)
                {
                    admData_F = "1";
                }
                if (list == 2)
                {
                    admData_F = "2";
                }
                if (list == 3)
                {
                    admData_F = "3";
                }
                if (list == 4)
                {
                    admData_F = "_1";
                }
                if (list == 5)
                {
                    admData_F = "_2";
                }

                // Only payment types 02 and 03 are handled here, each producing gr01 to gr05 from
                // five column groups. Type 03 adds the 20 and 30 sub-columns. Any other type
                // leaves cond_NA empty.
                string cond_NA = "";
                if (nachisl == "02")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\t  sum(\"N40110\") gr01, \r\n\t\t\t\t\t\t\t  sum(\"N40200\") gr02, \r\n\t\t\t\t\t\t\t  sum(\"N40710\") gr03, \r\n\t\t\t\t\t\t\t  sum(\"N40610\") gr04, \r\n\t\t\t\t\t\t\t  sum(\"N40810\") gr05  \t\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }
                if (nachisl == "03")
                {
                    cond_NA = "  \r\n\t\t\t\t\t\t\tsum(\"N40120\" + \"N40130\") gr01,  \r\n\t\t\t\t\t\t\tsum(\"N40300\" + \"N40400\") gr02,  \r\n\t\t\t\t\t\t\tsum(\"N40720\" + \"N40730\") gr03,  \r\n\t\t\t\t\t\t\tsum(\"N40620\" + \"N40630\") gr04,  \r\n\t\t\t\t\t\t\tsum(\"N40820\" + \"N40830\") gr05\t\t\t\t\t\t\r\n\t\t\t\t\t\t\t";
                }

                // Uses the same KBK normalisation and prefix split as rmo_anom1, but without the
                // HAVING filter. Some idl groups feed more than one column. idl 13 counts in both
                // gr04X and gr05X, and idl 12 counts in gr04X, gr10X and gr12X. nokved turns OKVED
                // text into six digits: '5' gives 050000, '47' gives 470000, '47.1' gives 471000,
                // '47.11' gives 471100, '47.11.1' gives 471110 and '47.11.12' gives 471112. Other
                // lengths stay as they are.
                var condBC_F = $@"
						(select kbk, oktmo, Kod_np,okved, status
							,gr01,gr02,gr03,gr04,gr05

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) and left(kbk, 8) not in ('18210102') then gr01 * fed_bud else 0 end gr021
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) and left(kbk, 8) not in ('18210102') then gr02 * fed_bud else 0 end gr022
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) and left(kbk, 8) not in ('18210102') then gr03 * fed_bud else 0 end gr023
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) and left(kbk, 8) not in ('18210102') then gr04 * fed_bud else 0 end gr02_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) and left(kbk, 8) not in ('18210102') then gr05 * fed_bud else 0 end gr02_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr01 * fed_bud else 0 end gr031
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr02 * fed_bud else 0 end gr032
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr03 * fed_bud else 0 end gr033
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr04 * fed_bud else 0 end gr03_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr05 * fed_bud else 0 end gr03_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (11,12,13))) then gr01 * reg_bud else 0 end gr041
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (11,12,13))) then gr02 * reg_bud else 0 end gr042
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (11,12,13))) then gr03 * reg_bud else 0 end gr043
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (11,12,13))) then gr04 * reg_bud else 0 end gr04_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (11,12,13))) then gr05 * reg_bud else 0 end gr04_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr01 * reg_bud else 0 end gr051
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr02 * reg_bud else 0 end gr052
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr03 * reg_bud else 0 end gr053
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr04 * reg_bud else 0 end gr05_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr05 * reg_bud else 0 end gr05_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr01 else 0 end gr061
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr02 else 0 end gr062
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr03 else 0 end gr063
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr04 else 0 end gr06_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr05 else 0 end gr06_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr01 else 0 end gr071
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr02 else 0 end gr072
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr03 else 0 end gr073
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr04 else 0 end gr07_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr05 else 0 end gr07_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr01 else 0 end gr081
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr02 else 0 end gr082
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr03 else 0 end gr083
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr04 else 0 end gr08_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr05 else 0 end gr08_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr01 * reg_bud else 0 end gr091
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr02 * reg_bud else 0 end gr092
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr03 * reg_bud else 0 end gr093
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr04 * reg_bud else 0 end gr09_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr05 * reg_bud else 0 end gr09_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (12,17))) then gr01 * local_bud else 0 end gr101
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (12,17))) then gr02 * local_bud else 0 end gr102
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (12,17))) then gr03 * local_bud else 0 end gr103
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (12,17))) then gr04 * local_bud else 0 end gr10_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (12,17))) then gr05 * local_bud else 0 end gr10_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr01 else 0 end gr111
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr02 else 0 end gr112
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr03 else 0 end gr113
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr04 else 0 end gr11_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr05 else 0 end gr11_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr01 * local_bud else 0 end gr121
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr02 * local_bud else 0 end gr122
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr03 * local_bud else 0 end gr123
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr04 * local_bud else 0 end gr12_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr05 * local_bud else 0 end gr12_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr01 else 0 end gr131
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr02 else 0 end gr132
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr03 else 0 end gr133
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr04 else 0 end gr13_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr05 else 0 end gr13_2

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr01 else 0 end gr141
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr02 else 0 end gr142
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr03 else 0 end gr143
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr04 else 0 end gr14_1
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=20)) then gr05 else 0 end gr14_2

							,(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
																when length(ltrim(rtrim(okved)))=1 then concat('0',ltrim(rtrim(okved)),'0000')
																when length(ltrim(rtrim(okved)))=2 then concat(ltrim(rtrim(okved)),'0000')
																when length(ltrim(rtrim(okved)))=4 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,1),'000')
																when length(ltrim(rtrim(okved)))=5 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,2),'00' )
																when length(ltrim(rtrim(okved)))=7 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,2),
																							  substring(ltrim(rtrim(okved)),7,1),'0' )
																when length(ltrim(rtrim(okved)))=8 then concat(substring(ltrim(rtrim(okved)),1,2),
																							  substring(ltrim(rtrim(okved)),4,2),
																							  substring(ltrim(rtrim(okved)),7,2))
																else okved end) nokved

							from(
								select kbk, oktmo,coalesce(Kod_np,'99') Kod_np,okved,coalesce(status,'99') status,
										sum(Gr01) as Gr01,
										sum(Gr02) as Gr02,
										sum(Gr03) as Gr03,
										sum(Gr04) as Gr04,
										sum(Gr05) as Gr05,
										max(fed_bud) fed_bud,max(reg_bud) reg_bud,max(local_bud) local_bud
								from( select concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)) KBK,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{cond_NA}
											,1 fed_bud,1 reg_bud,1 local_bud
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}	
										and left(a.""S20300"", 8) not in ('18210102','18210101','18210901')
									group by concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)), a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""	
									union all	
									select concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)) KBK,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{cond_NA}
											, max(coalesce ((select b.fed_bud from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1),0)/100) fed_bud
											, max(coalesce (
														(select b.reg_bud from mo_dict.reg_budget b where b.kod = ""S20300"" and OKTMO = ""S20200"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.reg_bud from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.reg_bud from mo_dict.reg_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} order by ""S20200"" limit 1),
														80)/100) reg_bud
											, max(coalesce (
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = ""S20300"" and OKTMO = ""S20200"" and b.year = {reportFilter.reportParam.year} limit 1),
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} limit 1) ,
														(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = ""S20300"" and b.year = {reportFilter.reportParam.year} order by ""S20200"" limit 1),
														20)/100) local_bud
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}  
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}	
										and left(a.""S20300"", 8) in ('18210102','18210101','18210901')
									group by concat(left(a.""S20300"",13),'0000',right(a.""S20300"",3)), a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""
									)  t
								group by kbk,oktmo,okved,Kod_np,status) t ) t 
				";

                if (part == 1)
                {
                    // Fourteen columns come back. The first is GR02+GR04+GR10+GR14 with the
                    // sheet's suffix, followed by GR02 to GR14 one by one. The join and ordering
                    // match rmo_anom1, so each row is one okved_system entry.
                    sql = $@"
                    select ROUND(SUM(coalesce(gr02{admData_F}+gr04{admData_F}+gr10{admData_F}+gr14{admData_F},0))/{divide},{round})
						,ROUND(SUM(coalesce(GR02{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR03{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR04{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR05{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR06{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR07{admData_F},0))/{divide},{round})
						,ROUND(SUM(coalesce(GR08{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR09{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR10{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR11{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR12{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR13{admData_F},0))/{divide},{round}),ROUND(SUM(coalesce(GR14{admData_F},0))/{divide},{round})
					from {condBC_F} 
					right join mo_dict.okved_system o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and (case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str or (t.nokved = '000000' and o.kod_str = '1010'))
					group by o.name_str,o.okved,o.kod_str,o.id
					order by o.id
                            ";
                }
                if (part == 2)
                {
                    // The totals row sums the fourteen rounded per-row columns of the same grouped
                    // query, one value per sheet column from D onward.
                    sql = $@" 
					select sum(gr1),sum(gr2),sum(gr3),sum(gr4),sum(gr5),sum(gr6),sum(gr7),sum(gr8),sum(gr9),sum(gr10),sum(gr11),sum(gr12),sum(gr13),sum(gr14)
					from (select ROUND(SUM(coalesce(gr02{admData_F}+gr04{admData_F}+gr10{admData_F}+gr14{admData_F},0))/{divide},{round}) gr1
							,ROUND(SUM(coalesce(GR02{admData_F},0))/{divide},{round})  gr2,ROUND(SUM(coalesce(GR03{admData_F},0))/{divide},{round}) gr3,ROUND(SUM(coalesce(GR04{admData_F},0))/{divide},{round}) gr4,ROUND(SUM(coalesce(GR05{admData_F},0))/{divide},{round}) gr5,ROUND(SUM(coalesce(GR06{admData_F},0))/{divide},{round}) gr6,ROUND(SUM(coalesce(GR07{admData_F},0))/{divide},{round}) gr7
							,ROUND(SUM(coalesce(GR08{admData_F},0))/{divide},{round}) gr8,ROUND(SUM(coalesce(GR09{admData_F},0))/{divide},{round}) gr9,ROUND(SUM(coalesce(GR10{admData_F},0))/{divide},{round}) gr10,ROUND(SUM(coalesce(GR11{admData_F},0))/{divide},{round}) gr11,ROUND(SUM(coalesce(GR12{admData_F},0))/{divide},{round}) gr12,ROUND(SUM(coalesce(GR13{admData_F},0))/{divide},{round}) gr13,ROUND(SUM(coalesce(GR14{admData_F},0))/{divide},{round}) gr14
						from {condBC_F} 
						right join mo_dict.okved_system o on t.nokved >= o.nachalo and  t.nokved<=o.konec
												and (case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
														 when t.nokved = '000000' then '1510'
													else o.kod_str end = o.kod_str or (t.nokved = '000000' and o.kod_str = '1010'))
						group by o.name_str,o.okved,o.kod_str,o.id) t
                            ";
                }
            }

            // ba1NM08 ignores part, and its caller never asks for part 2. It filters bc_kls by the
            // same conditions plus OKVED, sums the accrued and the received-minus-refunded amounts
            // per code, and lists one row per KBK. The name comes first, the code second and an
            // empty column third.
            if (reportName == "ba1NM08")
            {
                string cond_NA = "";
                // Rows with an empty S20300 are left out before grouping, so they never form a row
                // of their own on the sheet.
                var sourceTable = " (select * from mo_data.bc_kls where \"S20300\" != '') ";
                if (nachisl == "01")
                {
                    // Each type selects the grouping columns plus NachUm from the N301xx columns
                    // and PostVoz as N302xx minus N303xx. Type 01 uses the totals N30100 to
                    // N30300, and type 03 adds the 20 and 30 sub-columns.
                    cond_NA = @"  ""S10100"",""S10200"",""S10300"", ""S20300"",OKTMO, 
									SUM(""N30100"") as NachUm, 
									SUM(""N30200""-""N30300"") as PostVoz 
								";
                }
                if (nachisl == "02")
                {
                    cond_NA = @"  ""S10100"",""S10200"",""S10300"", ""S20300"",OKTMO, 
									SUM(((""N30110""))) as NachUm, 
									SUM(((""N30210"")-(""N30310""))) as PostVoz 
								";
                }
                if (nachisl == "03")
                {
                    cond_NA = @"  ""S10100"",""S10200"",""S10300"", ""S20300"",OKTMO, 
									SUM((0+(""N30120"")+(""N30130""))) as NachUm, 
									SUM((0+(""N30220"")+(""N30230"")-(0+(""N30320"")+(""N30330"")))) as PostVoz 
								";
                }
                if (nachisl == "04")
                {
                    cond_NA = @"  ""S10100"",""S10200"",""S10300"", ""S20300"",OKTMO, 
									SUM(((""N30120""))) as NachUm, 
									SUM(((""N30220"")-(""N30320""))) as PostVoz 
								";
                }
                if (nachisl == "05")
                {
                    cond_NA = @"  ""S10100"",""S10200"",""S10300"", ""S20300"",OKTMO, 
									SUM(((""N30130""))) as NachUm, 
									SUM(((""N30230"")-(""N30330""))) as PostVoz 
								";
                }
                if (nachisl == "06")
                {
                    cond_NA = @"  ""S10100"",""S10200"",""S10300"", ""S20300"",OKTMO, 
									SUM(((""N30140""))) as NachUm, 
									SUM(((""N30240"")-(""N30340""))) as PostVoz 
								";
                }

                // OKTMO is coalesced to a placeholder, so rows without it group together. The
                // OKVED filter compares for equality when the prepared value is "0" and uses a
                // prefix LIKE otherwise. The outer layer regroups by the same five keys and adds
                // the constant zero columns PostVoz_2 to PostVoz_8.
                var Ba1NM = $@"
								(	 
	                            SELECT ""S20300"",""S10100"",OKTMO, 
	                             SUM(NachUm) as NachUm, 
	                             SUM(PostVoz) as PostVoz, 
	                             0 as PostVoz_2, 
	                             0 as PostVoz_3, 
	                             0 as PostVoz_4, 
	                             0 as PostVoz_5, 
	                             0 as PostVoz_6, 
	                             0 as PostVoz_7, 
	                             0 as PostVoz_8 
	                             FROM (
										SELECT {cond_NA}  
										 FROM  (
											SELECT coalesce(a.""S20200"",'--------') as OKTMO,a.""S10100"",a.""S10200"",a.""S10300"",a.""S20200"",a.""S20300"", a.""N30100"", a.""N30200"", a.""N30300"", a.""N30110"" AS ""N30110"", a.""N30120"" AS ""N30120"", a.""N30130"" AS ""N30130"", a.""N30140"" AS ""N30140"", a.""N30210"" AS ""N30210"", a.""N30220"" AS ""N30220"", a.""N30230"" AS ""N30230"", a.""N30240"" AS ""N30240"", a.""N30310"" AS ""N30310"", a.""N30320"" AS ""N30320"", a.""N30330"" AS ""N30330"", a.""N30340"" AS ""N30340"" 
											FROM  {sourceTable} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
												{(String.IsNullOrEmpty(OKTMO) ? "" : " and a.\"S20200\"='" + OKTMO + "' ")}
												{(String.IsNullOrEmpty(KBK) ? "" : " and a.\"S20300\"='" + KBK + "' ")}
												{(String.IsNullOrEmpty(KBK_in) ? "" : " and a.\"S20300\" in (" + KBK_in + ") ")}
												{(String.IsNullOrEmpty(KBK_in_exept) ? "" : " and a.\"S20300\" not in (" + KBK_in_exept + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(OKVED) ? "" : OKVED == "0" ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + OKVED + "%' ")}
												{(String.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\"='" + npCode + "' ")}
												{(String.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}
												{(String.IsNullOrEmpty(KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElementCode + ") ")}

										) t 
										 GROUP BY  ""S20300"",""S10100"",OKTMO,""S10200"",""S10300"" ) t
	                             GROUP BY ""S20300"",""S10100"",OKTMO,""S10300"",""S10200"" ) t
				";

                // Sheet 1 lists every code, sorted by S20300, with 7 columns: name, code, the
                // empty column, NachUm and PostVoz repeated three times. The dictionary join takes
                // max(NAIM) per KOD, so a code with several names still gives one row. A code with
                // no name keeps a null name, written as empty text.
                if (list == 1)
                {
                    sql = $@"
                            SELECT b.NAIM, ""S20300"",'',coalesce(ROUND(SUM(NachUm)/{divide},{round}),0) gr01,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr02,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr03,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr04
                            FROM {Ba1NM} LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD =""S20300"" 
							GROUP BY ""S20300"",b.NAIM  
							ORDER BY ""S20300"",b.NAIM 
                            ";
                }

                if (list == 2)
                {
                    // Sheet 2 is limited to a fixed list of seven codes. Filtering on b.KOD after
                    // the left join drops codes missing from mo_dict.KBK.
                    sql = $@"
                            SELECT b.NAIM, ""S20300"",'',coalesce(ROUND(SUM(NachUm)/{divide},{round}),0) gr01,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr02
                            FROM {Ba1NM} LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD =""S20300"" 
							where b.KOD in ('18210909000000000110','18210909010010000110','18210909020070000110','18210909030080000110','18210908020060000140','18210908030070000140','18210908040080000140')
							GROUP BY ""S20300"",b.NAIM  
							ORDER BY ""S20300"",b.NAIM 
                            ";
                }
                if (list == 3)
                {
                    // Sheet 3 is limited to a fixed list of 24 codes and returns 10 columns, the
                    // last seven all carrying PostVoz.
                    sql = $@"
                            SELECT b.NAIM, ""S20300"",'',coalesce(ROUND(SUM(NachUm)/{divide},{round}),0) gr01,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr02,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr03,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr04,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr05,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr06,coalesce(ROUND(SUM(PostVoz)/{divide},{round}),0) gr07
                            FROM {Ba1NM} LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD =""S20300"" 
							where b.KOD in ('18210501000000000110','18210501010010000110','18210501011010000110','18210501012010000110','18210501020010000110','18210501021010000110','18210501022010000110','18210501030010000110','18210501050010000110','18210502000020000110','18210502010020000110','18210502020020000110','18210503000010000110','18210503010010000110','18210503020010000110','18210504000020000110','18210504010020000110','18210504020020000110','18210504030020000110','18210504040020000110','18210504050020000110','18210911000020000110','18210911010020000110','18210911020020000110')
							GROUP BY ""S20300"",b.NAIM  
							ORDER BY ""S20300"",b.NAIM 
                            ";
                }

            }


            PgSQLWorker pgSQLWorker = new PgSQLWorker();

            //Выполняем запрос
            try
            {
                // Any exception from the query is logged and swallowed. dt_result then stays the
                // empty table created above, and the caller skips the sheet's data on Rows.Count
                // == 0.
                dt_result = await pgSQLWorker.GetDataAsync(sql);
            }
            catch (Exception any)
            {
                //Ошибка запроса к базе
                Services.Logger.Error(any);
            }

            return dt_result;
        }

    




    }

}
