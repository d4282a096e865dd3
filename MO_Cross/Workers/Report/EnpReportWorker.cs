/*
 * Builds an Excel report from an .xlsx template and a database query. GenerateReportAsync loads
 * the template named after the report and copies the request's filter values onto the parameter
 * sheet. It then asks GetReportsDataAsync for a table and writes its rows onto the data sheet,
 * using one of two layouts: a year-over-year comparison with a totals row, or a twelve-month
 * breakdown. GetReportsDataAsync builds the SQL text from the same filter object, applies a
 * budget-share multiplier and a unit divisor, and runs it. The two methods share no state, but the
 * sheet writer reads result columns by position, so their column orders must stay in step.
 */
using DynamicData;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Threading.Tasks;


namespace MO_Cross.Workers.Report
{
    /// <summary>
    /// Holds the two static steps of the report: loading and filling the workbook, and building and
    /// running the query that feeds it.
    /// </summary>
    class EnpReportWorker
    {

        /// <summary>
        /// Runs the whole report for one request: template load, parameter sheet, data sheet,
        /// formula recalculation, then the save to reportFilter.outputPath. Only the report names
        /// "mo_enp_lastyear" and "mo_enp_month" get data rows; any other name still gets the
        /// parameter sheet filled and the file saved. The template's cells are read with
        /// GetRow/GetCell, which return null for rows or cells the template lacks, so every
        /// addressed cell must exist in the template.
        /// </summary>
        public static async Task GenerateReportAsync(Entity.Report reportFilter)
        {
            XSSFWorkbook workbook;
            // The template path is relative to the process working directory: for reportName
            // "mo_enp_month" it opens Templates/mo_enp_month.xlsx (or Templates\... on Windows). A
            // missing file throws here, before anything else is done.
            using (FileStream fs = new FileStream(@$"Templates{ Path.DirectorySeparatorChar }{ reportFilter.reportName }.xlsx", FileMode.Open, FileAccess.Read))
            {
                // XSSFWorkbook reads the whole stream into memory, so the file can be closed as
                // soon as the using block ends while the workbook is still edited.
                workbook = new XSSFWorkbook(fs);
            }

            // The period is the first day of the month after the chosen month, or 1 January of the
            // next year when no month is given. For example, year "2023" with month "5" gives 1
            // June 2023, and year "2023" with no month gives 1 January 2024. Convert.ToInt32
            // throws if year or month is not a number.
            DateTime currPeriod;
            if (String.IsNullOrEmpty(reportFilter.reportParam.month))
                currPeriod = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 1).AddMonths(1);
            else
                currPeriod = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 1).AddMonths(1);

            // страница параметров отчета
            ISheet sheet1 = workbook.GetSheet("Параметры");
            // Parameter-sheet cells are addressed by zero-based row and column, so
            // GetRow(2).GetCell(2) is cell C3 of the template.
            sheet1.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);
            sheet1.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);
            // Each optional filter is written only when set, so the template's own contents stay
            // in any cell whose filter is empty.
            if (!String.IsNullOrEmpty(reportFilter.reportParam.npStatus))
                sheet1.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
            if (!String.IsNullOrEmpty(reportFilter.reportParam.npCode))
                sheet1.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
            if (!String.IsNullOrEmpty(reportFilter.reportParam.INN))
                sheet1.GetRow(4).GetCell(2).SetCellValue(reportFilter.reportParam.INN);
            if (!String.IsNullOrEmpty(reportFilter.reportParam.KBK))
                sheet1.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.KBK);
            // This writes to the same cell as the single KBK above, so when both are given the
            // comma-joined list replaces the single code. For example, the list ["1","2"] produces
            // "1,2".
            if (reportFilter.reportParam.KBKFilterList.Count > 0)
                sheet1.GetRow(5).GetCell(2).SetCellValue(String.Join(",", reportFilter.reportParam.KBKFilterList));
            if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKElementCode))
                sheet1.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.KBKElementCode);
            if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKList))
                sheet1.GetRow(7).GetCell(2).SetCellValue(reportFilter.reportParam.KBKList);

            if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVED))
                sheet1.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);

            if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVEDList))
                sheet1.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);

            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMO))
                sheet1.GetRow(10).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);

            if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMOList))
                sheet1.GetRow(11).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);


            if (!String.IsNullOrEmpty(reportFilter.reportParam.budget))
                sheet1.GetRow(12).GetCell(2).SetCellValue(reportFilter.reportParam.budget);
            if (!String.IsNullOrEmpty(reportFilter.reportParam.isNull))
                sheet1.GetRow(13).GetCell(2).SetCellValue(reportFilter.reportParam.isNull);
            // страница параметров отчета конец

            sheet1.GetRow(14).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));

            // measureUnit is written as given. GetReportsDataAsync reads the same string to choose
            // its divisor, so the label on the sheet and the scaling of the numbers come from one
            // value.
            sheet1.GetRow(14).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);

            // Both flags are switched on only by the exact literal "Да"; any other value,
            // including null, counts as off.
            bool isSep = reportFilter.reportParam.isSeparator == "Да" ? true : false;
            // The number format is built from these two flags. With the separator on and integer
            // mode off it becomes "#,##0.00"; with both off it is "0.00"; in integer mode it is
            // "#,##0" or "0".
            string isInt = reportFilter.reportParam.isInteger == "Да" ? "0" : "0.00";


            XSSFFont font1 = (XSSFFont)workbook.CreateFont();
            font1.FontHeightInPoints = 8;
            font1.FontName = "Arial Cyr";

            XSSFFont font2 = (XSSFFont)workbook.CreateFont();
            font2.IsBold = true;
            font2.FontHeightInPoints = 8;
            font2.FontName = "Arial Cyr";
            // define boldstyle and add to font
            ICellStyle boldStyle = workbook.CreateCellStyle();
            boldStyle.BorderBottom = BorderStyle.Thin;
            boldStyle.BorderTop = BorderStyle.Thin;
            boldStyle.BorderLeft = BorderStyle.Thin;
            boldStyle.BorderRight = BorderStyle.Thin;
            boldStyle.SetFont(font2);

            ICellStyle boldStylePayment = workbook.CreateCellStyle();
            boldStylePayment.BorderBottom = BorderStyle.Dotted;
            boldStylePayment.BorderTop = BorderStyle.Dotted;
            boldStylePayment.BorderLeft = BorderStyle.Dotted;
            boldStylePayment.BorderRight = BorderStyle.Dotted;

            // styleSumm is the bold, centred, bordered style of the totals row, and it uses the
            // same separator/decimal format as the data cells.
            ICellStyle styleSumm = workbook.CreateCellStyle();
            styleSumm.BorderBottom = BorderStyle.Thin;
            styleSumm.BorderTop = BorderStyle.Thin;
            styleSumm.BorderLeft = BorderStyle.Thin;
            styleSumm.BorderRight = BorderStyle.Thin;
            styleSumm.Alignment = HorizontalAlignment.Center;
            styleSumm.VerticalAlignment = VerticalAlignment.Center;
            styleSumm.SetFont(font2);
            styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);

            // styleRn formats the running-number column (column A) as plain integers with no
            // separator.
            ICellStyle styleRn = workbook.CreateCellStyle();
            styleRn.BorderBottom = BorderStyle.Thin;
            styleRn.BorderTop = BorderStyle.Thin;
            styleRn.BorderLeft = BorderStyle.Thin;
            styleRn.BorderRight = BorderStyle.Thin;
            styleRn.Alignment = HorizontalAlignment.Center;
            styleRn.VerticalAlignment = VerticalAlignment.Center;
            styleRn.DataFormat = workbook.CreateDataFormat().GetFormat("0");


            // проход по листам - выгрузка данных
            int listCount = 1;
            // listCount is 1, so the loop body runs once, for the workbook's sheet at index 1,
            // which is the second sheet. listNum is also passed to GetReportsDataAsync as its list
            // argument.
            for (int listNum = 1; listNum <= listCount; listNum++)
            {
                ISheet sheet = workbook.GetSheetAt(listNum);

                // Year-over-year layout. The data columns are inn, kpp, naim, kbk and the KBK name
                // (query columns 0 to 4), then summ_last, summ, otklonenie and proc (query columns
                // 5 to 8). Each query column j is written to sheet column j+1.
                if (reportFilter.reportName == "mo_enp_lastyear")
                {
                    // The header shows the previous year in G3 and the current year in H3. For
                    // example, year "2024" writes "2023" and "2024".
                    sheet.GetRow(2).GetCell(6).SetCellValue($"{ Convert.ToInt32(reportFilter.reportParam.year) - 1 }");
                    sheet.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.year ?? "");

                        DataTable dt = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);
                        // A failed query comes back from GetReportsDataAsync as an empty table, so
                        // this check skips the data rows and totals. The template and parameter
                        // sheet are still saved.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            ICellStyle cellStyleShort = workbook.CreateCellStyle();
                            cellStyleShort.BorderBottom = BorderStyle.Thin;
                            cellStyleShort.BorderTop = BorderStyle.Thin;
                            cellStyleShort.BorderLeft = BorderStyle.Thin;
                            cellStyleShort.BorderRight = BorderStyle.Thin;

                            cellStyleShort.WrapText = true;
                            cellStyleShort.Alignment = HorizontalAlignment.Center;
                            cellStyleShort.VerticalAlignment = VerticalAlignment.Center;

                            // Running totals of query columns 5 (summ_last) and 6 (summ). The
                            // totals row below is computed from them instead of being re-read from
                            // the sheet.
                            double summSum = 0;
                            double summLastSum = 0;

                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Data starts on sheet row index 3 (row 4) under the template
                                // header. CreateRow replaces any template row that already sits
                                // there.
                                IRow row2 = sheet.CreateRow(i + 3);
                                ICell cell0 = row2.CreateCell(0);
                                // Column A holds a 1-based running number, so the first data row
                                // shows 1.
                                cell0.SetCellValue(i + 1);
                                cell0.CellStyle = styleRn;
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    // Columns 5 and above are numeric amounts. The first five are
                                    // identifiers and names, which are always written as text.
                                    if (j >= 5)
                                    {
                                        cellStyleShort.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);

                                        ICell cell1 = row2.CreateCell(j + 1);
                                        try
                                        {
                                            cell1.SetCellType(CellType.Numeric);
                                            // Values longer than 16 characters are kept as text so
                                            // that long digit strings are not rounded when stored
                                            // as a double. A value that cannot be parsed as a
                                            // number throws, and the catch below then writes it as
                                            // text.
                                            if (dt.Rows[i][j].ToString().Length > 16 || j == 0)
                                            {
                                                cell1.SetCellValue(dt.Rows[i][j].ToString());
                                            }
                                            else
                                            {
                                                cell1.SetCellValue(Convert.ToDouble(dt.Rows[i][j].ToString()));
                                            }
                                        }
                                        catch
                                        {
                                            cell1.SetCellType(CellType.String);
                                            cell1.SetCellValue(dt.Rows[i][j].ToString());
                                        }
                                        cell1.CellStyle = cellStyleShort;

                                        // Only columns 5 and 6 feed the totals. Columns 7 and 8
                                        // are rebuilt from these two sums so that the totals row
                                        // stays consistent with them.
                                        if (j == 5)
                                            summSum += Convert.ToDouble(dt.Rows[i][j].ToString());
                                        if (j == 6)
                                            summLastSum += Convert.ToDouble(dt.Rows[i][j].ToString());

                                    }
                                    else
                                    {
                                        cellStyleShort.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                                        ICell cell12 = row2.CreateCell(j + 1);
                                        cell12.SetCellValue(dt.Rows[i][j].ToString());
                                        cell12.CellStyle = cellStyleShort;
                                    }
                                }
                            }

                            if (dt.Rows.Count > 0)
                            {
                                // LastRowNum is the index of the last data row just written, so
                                // the totals row goes directly beneath the data. Its column A is
                                // left uncreated.
                                int row_num = sheet.LastRowNum;
                                IRow row2 = sheet.CreateRow(row_num + 1);

                                int first = 5;

                                // Sheet columns B to F of the totals row (query columns 0 to 4)
                                // get empty text cells, so the bold border continues across the
                                // row.
                                for (int j = 0; j < first; j++)
                                {
                                    ICell cell1 = row2.CreateCell(j + 1);
                                    cell1.SetCellType(CellType.String);
                                    cell1.SetCellValue("");
                                    cell1.CellStyle = styleSumm;

                                }
                                // Each remaining query column gets its total in sheet column j+1.
                                for (int j = first; j < dt.Columns.Count; j++)
                                {
                                    ICell cell1 = row2.CreateCell(j + 1);
                                    double vSumm = 0;
                                    if (j == 5) vSumm = summSum;
                                    if (j == 6) vSumm = summLastSum;
                                    // The deviation total is the current-year total minus the
                                    // previous-year total, which matches the query's otklonenie =
                                    // summ − summ_last. For example, totals of 200 (column 5) and
                                    // 250 (column 6) give 50.
                                    if (j == 7) vSumm = summLastSum - summSum;
                                    // The percentage total follows the query's proc rule: 100 when
                                    // the previous-year total is zero, otherwise current × 100 /
                                    // previous. Using the same totals of 200 and 250, this gives
                                    // 125.
                                    if (j == 8) vSumm = summSum == 0 ? 100 : summLastSum * 100 / summSum;
                                    try
                                    {
                                        cell1.SetCellType(CellType.Numeric);
                                        cell1.SetCellValue(vSumm);
                                    }
                                    catch
                                    {
                                        cell1.SetCellType(CellType.String);
                                        cell1.SetCellValue(vSumm);
                                    }
                                    cell1.CellStyle = styleSumm;

                                    // Auto-sizing runs after each amount cell is filled, so the
                                    // column widths fit the totals and the data written above
                                    // them.
                                    sheet.AutoSizeColumn(j + 1);
                                }
                            }
                        }
                }

                // Twelve-month layout. The data columns are inn, naim, kbk and the KBK name (query
                // columns 0 to 3), then the annual amount and months 1 to 12 (query columns 4 to
                // 16). Each query column j is written to sheet column j+1.
                if (reportFilter.reportName == "mo_enp_month")
                {
                    // Only the current year goes into the header, in cell F3.
                    sheet.GetRow(2).GetCell(5).SetCellValue(reportFilter.reportParam.year ?? "");

                        DataTable dt = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            ICellStyle cellStyleRn = workbook.CreateCellStyle();
                            cellStyleRn.BorderBottom = BorderStyle.Thin;
                            cellStyleRn.BorderTop = BorderStyle.Thin;
                            cellStyleRn.BorderLeft = BorderStyle.Thin;
                            cellStyleRn.BorderRight = BorderStyle.Thin;

                            // Data starts on sheet row index 5 (row 6), below a taller template
                            // header than the year-over-year layout. This layout adds no totals
                            // row.
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                IRow row2 = sheet.CreateRow(i + 5);
                                ICell cell0 = row2.CreateCell(0);
                                cell0.SetCellValue(i + 1);
                                cell0.CellStyle = cellStyleRn;
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    cellStyleRn.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);

                                    ICell cell1 = row2.CreateCell(j + 1);
                                    try
                                    {
                                        cell1.SetCellType(CellType.Numeric);
                                        if (dt.Rows[i][j].ToString().Length > 16 || j == 0)
                                        {
                                            cell1.SetCellValue(dt.Rows[i][j].ToString());
                                        }
                                        else
                                        {
                                            cell1.SetCellValue(Convert.ToDouble(dt.Rows[i][j].ToString()));
                                        }
                                    }
                                    catch
                                    {
                                        cell1.SetCellType(CellType.String);
                                        cell1.SetCellValue(dt.Rows[i][j].ToString());
                                    }
                                    cell1.CellStyle = cellStyleRn;

                                }
                            }
                        }
                }

            }

            // Recalculating all formulas stores fresh cached results for template formulas that
            // refer to the new data, so viewers that do not recalculate on open show current
            // values.
            workbook.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();

            string sPath = reportFilter.outputPath;

            //удалим файл, если такой уже был

            if (File.Exists(sPath))
            {
                // Any existing file at the output path is removed first, so the output holds only
                // this run's workbook.
                File.Delete(sPath);
            }

            using (FileStream fs = new FileStream(sPath, FileMode.Create, FileAccess.Write))
            {
                // The workbook is written in full through a stream that the using block closes.
                workbook.Write(fs, false);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds the SQL text for the report named reportName from the filter values and runs it.
        /// It returns a new, empty DataTable when the query throws, and the caller treats that as
        /// "no data". The list and part arguments are not read here.
        /// </summary>
        private static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter)
        {
            // This result starts as an empty table, so a failed query still hands the caller a
            // non-null table with zero rows.
            DataTable dt_result = new DataTable();
            // The query stays empty unless reportName is one of the two layouts handled below.
            string query = "";

            // Single quotes are doubled so that the INN can sit inside a quoted SQL literal. For
            // example, a'b becomes a''b.
            string paramINN = reportFilter.reportParam.INN?.Replace("'", "''");
            string paramKBK = Prepare.prepareParamName(reportFilter.reportParam.KBK);

            string paramOKTMO = Prepare.prepareParamName(reportFilter.reportParam.OKTMO);

            string paramOKVED = Prepare.prepareOkvedCode(reportFilter.reportParam.OKVED);
            string paramOKVEDList = Prepare.prepareParamName(reportFilter.reportParam.OKVEDList);

            string paramPaymentType = "";
            if (!String.IsNullOrEmpty(reportFilter.reportParam.paymentType))
                paramPaymentType = reportFilter.reportParam.paymentType.Substring(0, 2);

            string paramKBKList = Prepare.prepareParamName(reportFilter.reportParam.KBKList);
            string paramKBKElementCode = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);
            
            string paramnpCode = Prepare.prepareParamName(reportFilter.reportParam.npCode);
            string paramnpStatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);

            // A unit of "Тыс. рублей" divides every amount by 1000; any other unit divides by 1.
            // isInt here is the ROUND precision: 0 digits in integer mode, otherwise 2.
            int measure = 1;
            // Worked example: summ 1500000 with a budget multiplier of 0.5, measure 1000 and isInt
            // 0 gives ROUND(0.5*1500000/1000,0) = 750.
            if (reportFilter.reportParam.measureUnit == "Тыс. рублей") measure = 1000;
            int isInt = 2;
            if (reportFilter.reportParam.isInteger == "Да") isInt = 0;

            // When isNull is off, the outer WHERE built below drops rows whose weighted amounts
            // are all zero. When it is on, every grouped row is kept.
            bool isNull = reportFilter.reportParam.isNull == "Да" ? true : false;

            // The KBK list becomes a quoted, comma-separated IN list with quotes doubled. For
            // example, ["a","b'c"] becomes 'a','b''c' once the trailing comma is cut.
            string KBKFilter = "";
            if (reportFilter.reportParam.KBKFilterList.Count > 0)
            {
                foreach (string KBKPoint in reportFilter.reportParam.KBKFilterList)
                {
                    KBKFilter += "'" + KBKPoint?.Replace("'", "''") + "',";
                }
                // Cutting the last character removes the trailing comma added after the final
                // item. This runs only when the list is non-empty, so the string is never shorter
                // than one character here.
                KBKFilter = KBKFilter.Substring(0, KBKFilter.Length - 1);
                
            }

            // Built the same way as KBKFilter; it feeds a NOT IN condition instead of IN.
            string ignoreKBKFilter = "";
            if (reportFilter.reportParam.IgnoreKBKFilterList.Count > 0)
            {
                foreach (string KBKPoint in reportFilter.reportParam.IgnoreKBKFilterList)
                {
                    ignoreKBKFilter += "'" + KBKPoint?.Replace("'", "''") + "',";
                }
                ignoreKBKFilter = ignoreKBKFilter.Substring(0, ignoreKBKFilter.Length - 1);

            }
            // Each budget multiplier is a SQL fragment that starts with a comma, so it can be
            // placed straight after the previous select column. The default ", 1" leaves amounts
            // unweighted, and that default also covers any budget value not matched below.
            string sIsMo = ", 1";
            string sIsMoLast = ", 1";

            if (reportName == "mo_enp_lastyear")
            {

                if (reportFilter.reportParam.budget == "00-Все")
                    sIsMo = ", 1";

                // Federal share for the current year. It takes the rnrdb row for this kbk and the
                // group's smallest oktmo first, then the fed_budget row for the kbk, and otherwise
                // 0. The result is divided by 100.0, so a stored 40 becomes a multiplier of 0.4.
                if (reportFilter.reportParam.budget == "01-Федеральный")
                    sIsMo = $", (coalesce(\r\n                            (select fed_bud from mo_dict.rnrdb where kbk = s.kbk and oktmo = min(s.oktmo) and year = {reportFilter.reportParam.year} limit 1),\r\n                            (select b.fed_bud from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1),\r\n                            0)/ 100.0)";
                // Regional share. It tries the reg_budget row for the group's smallest oktmo, then
                // fed_budget, then the reg_budget row with the lowest OKTMO for the kbk, and
                // otherwise 0. The result is divided by 100 as above.
                if (reportFilter.reportParam.budget == "02-Субьекта РФ")
                    sIsMo = $", (coalesce(\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.reg_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                // Local-budget share is the sum of the seven local columns, found through the same
                // three-step fallback and divided by 100. If any added column is NULL, that step's
                // sum is NULL and the next step is tried.
                if (reportFilter.reportParam.budget == "03-Местный бюджет")
                    sIsMo = $", (coalesce(\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1) ,\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                // Fund share is the sum of the four fund columns, found through the same fallback
                // and divided by 100.
                if (reportFilter.reportParam.budget == "04-Фонды")
                    sIsMo = $", (coalesce (\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1) ,\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.reg_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/100.0)";


                if (reportFilter.reportParam.budget == "00-Все")
                    sIsMoLast = ", 1";

                // These previous-year multipliers repeat the current-year rules with year − 1.
                // Previous-year amounts are therefore weighted by that year's shares.
                if (reportFilter.reportParam.budget == "01-Федеральный")
                    sIsMoLast = $", (coalesce(\r\n\t\t\t\t\t\t\t(select fed_bud from mo_dict.rnrdb where kbk = s.kbk and oktmo = min(s.oktmo) and year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1),\r\n\t\t\t\t\t\t\t(select b.fed_bud from mo_dict.fed_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                if (reportFilter.reportParam.budget == "02-Субьекта РФ")
                    sIsMoLast = $", (coalesce(\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1),\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.fed_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1),\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.reg_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                if (reportFilter.reportParam.budget == "03-Местный бюджет")
                    sIsMoLast = $", (coalesce(\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1),\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1) ,\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                if (reportFilter.reportParam.budget == "04-Фонды")
                    sIsMoLast = $", (coalesce (\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1),\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.fed_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} limit 1) ,\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.reg_budget b where b.kod = kbk and b.year = {Convert.ToInt32(reportFilter.reportParam.year) - 1} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";


                // The inner query groups the chosen year (and month, if given) by inn, kpp, naim
                // and kbk, applying every filter that is set. summ_last is a correlated sum over
                // the previous year for the same inn, naim and kbk, with the same month and OKTMO
                // filters. Groups with no current-year rows therefore never appear, even if they
                // had previous-year amounts. SUBSTRING(s.kbk,12,2) compares characters 12–13 of
                // the code with the element-code list.
                string s5 = $"\r\n\t\t\t\t\t\t\t\t(SELECT inn,kpp,naim,kbk,coalesce(sum(summ),0) summ\r\n\t\t\t\t\t\t\t\t\t, coalesce((select sum(summ) summ_last from mo_enp.enp l \r\n                                      where extract(year from l.\"date\") = {((int.Parse(reportFilter.reportParam.year) - 1))}\r\n                                          {((string.IsNullOrEmpty(reportFilter.reportParam.month)) ? "" : " and extract(month from l.\"date\") = " + reportFilter.reportParam.month + " ")} \r\n                                          {((string.IsNullOrEmpty(paramOKTMO)) ? "" : " and l.oktmo='" + paramOKTMO + "' ")}\r\n                                          and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk) \r\n                                    ,0) summ_last\r\n                                    {sIsMo} budget\r\n                                    {sIsMoLast} budget_last\r\n\t\t\t\t\t\t\t\tFROM  mo_enp.enp s\r\n\t\t\t\t\t\t\t\twhere extract(year from s.\"date\") = {reportFilter.reportParam.year}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(reportFilter.reportParam.month)) ? "" : " and extract(month from s.\"date\") = " + reportFilter.reportParam.month + " ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramINN)) ? "" : " and s.inn='" + paramINN + "' ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramOKTMO)) ? "" : " and s.oktmo='" + paramOKTMO + "' ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramKBK)) ? "" : " and s.kbk='" + paramKBK + "' ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(KBKFilter)) ? "" : " and s.kbk in (" + KBKFilter + ") ")}\r\n                            {((string.IsNullOrEmpty(ignoreKBKFilter)) ? "" : " and s.kbk not in (" + ignoreKBKFilter + ") ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramKBKList)) ? "" : " and s.kbk in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + paramKBKList + "') ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramKBKElementCode)) ? "" : " and SUBSTRING(s.kbk,12,2) in (" + paramKBKElementCode + ") ")}\t\t\t\t\r\n\t\t\t\t\t\t\t\tgroup by inn,kpp,naim,kbk ) \r\n\t\t\t\t";

                // A row is kept if either year's weighted amount is non-zero.
                string sWhere = (!isNull) ? " where (budget_last*t.summ_last<>0 or budget*t.summ<>0)  " : "";

                // The column order here (identifiers, KBK name, then summ_last, summ, otklonenie,
                // proc) is what the sheet writer reads by index 5 to 8. proc is 100 when the
                // previous amount is zero, 0 when the current multiplier is zero, and otherwise
                // current × 100 / previous.
                query = $" SELECT t.inn, t.kpp, t.naim, t.kbk, b.NAIM, " +
                            $"\r\n\t\t\t\t\t\t\tcoalesce(ROUND(budget_last*t.summ_last/{measure},{isInt}),0) summ_last, " +
                            $"\r\n\t\t\t\t\t\t\tcoalesce(ROUND(budget*t.summ/{measure},{isInt}),0) summ, " +
                            $"\r\n\t\t\t\t\t\t\tcoalesce(ROUND((budget*t.summ-budget_last*t.summ_last)/{measure},{isInt}),0) otklonenie" +
                            $",\r\n\t\t\t\t\t\t\tcase when coalesce(budget_last*t.summ_last,0) = 0 then 100 when budget = 0 then 0 else (budget*t.summ*100)/(budget_last*t.summ_last) end proc" +
                            $"\r\n                        FROM {s5} t" +
                            $"\r\n\t\t\t\t\t\tLEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = t.kbk " +
                            $"\r\n                        {sWhere}" +
                            $"\r\n\t\t\t\t\t\tORDER BY t.inn" +
                            $"\r\n                        ";

            }

            // Monthly layout: one annual amount and twelve monthly amounts per inn, naim and kbk
            // for the chosen year. The month filter is not applied here.
            if (reportName == "mo_enp_month")
            {

                // The budget multiplier follows the same rules as the current-year multiplier in
                // the year-over-year branch.
                string sIsMoBudget = ", 1";

                if (reportFilter.reportParam.budget == "00-Все")
                    sIsMoBudget = ", 1";
                if (reportFilter.reportParam.budget == "01-Федеральный")
                    sIsMoBudget = $", (coalesce(\r\n\t\t\t\t\t\t\t(select fed_bud from mo_dict.rnrdb where kbk = s.kbk and oktmo = min(s.oktmo) and year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.fed_bud from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                if (reportFilter.reportParam.budget == "02-Субьекта РФ")
                    sIsMoBudget = $", (coalesce(\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.reg_bud from mo_dict.reg_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                if (reportFilter.reportParam.budget == "03-Местный бюджет")
                    sIsMoBudget = $", (coalesce(\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1) ,\r\n\t\t\t\t\t\t\t(select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";
                if (reportFilter.reportParam.budget == "04-Фонды")
                    sIsMoBudget = $", (coalesce (\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.reg_budget b where b.kod = kbk and OKTMO = min(s.oktmo) and b.year = {reportFilter.reportParam.year} limit 1),\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.fed_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} limit 1) ,\r\n\t\t\t\t\t\t\t(select b.bud_ffoms + b.bud_tfoms + b.bud_fss + b.bud_pfr from mo_dict.reg_budget b where b.kod = kbk and b.year = {reportFilter.reportParam.year} order by OKTMO limit 1),\r\n\t\t\t\t\t\t\t0)/ 100.0)";

                // Each amount column is a correlated sum over the whole year, or over a single
                // month 1 to 12, for the group's inn, naim and kbk. Those sums ignore the OKTMO
                // and KBK filters that the outer WHERE applies. The filters decide only which
                // groups appear, not which rows are summed.
                string s5 = $"\r\n\t\t\t\t\t\t\t\t(SELECT inn, naim, kbk\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 1 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ1\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 2 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ2\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 3 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ3\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 4 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ4\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 5 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ5\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 6 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ6\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 7 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ7\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 8 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ8\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 9 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ9\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 10 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ10\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 11 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ11\r\n\t\t\t\t\t\t, coalesce((select sum(summ) summ from mo_enp.enp l where extract(year from l.\"date\") = {reportFilter.reportParam.year} and extract(month from l.\"date\") = 12 and l.inn = s.inn and l.naim = s.naim and l.kbk = s.kbk),0) summ12\r\n\t\t\t\t\t    {sIsMoBudget} budget\r\n                    FROM  mo_enp.enp s\r\n\t\t\t\t\twhere extract(year from \"date\") = {reportFilter.reportParam.year}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramINN)) ? "" : " and s.inn='" + paramINN + "' ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramOKTMO)) ? "" : " and s.oktmo='" + paramOKTMO + "' ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramKBK)) ? "" : " and s.kbk='" + paramKBK + "' ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(KBKFilter)) ? "" : " and s.kbk in (" + KBKFilter + ") ")}\r\n                            {((string.IsNullOrEmpty(ignoreKBKFilter)) ? "" : " and s.kbk not in (" + ignoreKBKFilter + ") ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramKBKList)) ? "" : " and s.kbk in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + paramKBKList + "') ")}\r\n\t\t\t\t\t\t\t{((string.IsNullOrEmpty(paramKBKElementCode)) ? "" : " and SUBSTRING(s.kbk,12,2) in (" + paramKBKElementCode + ") ")}\t\t\t\t\r\n\t\t\t\t\tgroup by inn,naim,kbk) \r\n\t\t\t\t";

                // Rows are dropped when the multiplier is zero or when the annual and all monthly
                // amounts are zero. This check is skipped when isNull is on.
                string sWhere = (!isNull) ? " where budget<>0 and (summ<>0 or summ1<>0 or summ2<>0 or summ3<>0 or summ4<>0 or summ5<>0 or summ6<>0 or summ7<>0 or summ8<>0 or summ9<>0 or summ10<>0 or summ11<>0 or summ12<>0)  " : "";

                // The amount columns are unnamed ROUND expressions. Their order (annual amount,
                // then months 1 to 12 after the four text columns) is what the sheet writer relies
                // on.
                query = $" SELECT t.inn, t.naim, t.kbk, b.NAIM\r\n\t\t\t\t\t\t\t,ROUND(budget*summ/{measure},{isInt}),ROUND(budget*summ1/{measure},{isInt}),ROUND(budget*summ2/{measure},{isInt}),ROUND(budget*summ3/{measure},{isInt}),ROUND(budget*summ4/{measure},{isInt}),ROUND(budget*summ5/{measure},{isInt}),ROUND(budget*summ6/{measure},{isInt})\r\n                            ,ROUND(budget*summ7/{measure},{isInt}),ROUND(budget*summ8/{measure},{isInt}),ROUND(budget*summ9/{measure},{isInt}),ROUND(budget*summ10/{measure},{isInt}),ROUND(budget*summ11/{measure},{isInt}),ROUND(budget*summ12/{measure},{isInt})\r\n                        FROM {s5} t" +
                            $"\r\n\t\t\t\t\t\tLEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = t.kbk " +
                            $"\r\n                        {sWhere}" +
                            $"\r\n\t\t\t\t\t\tORDER BY t.inn" +
                            $"\r\n                        ";

            }

           
            PgSQLWorker pg = new();
            try
            {

                // If this call throws, dt_result keeps the empty table created at the start of the
                // method, and the error is logged below instead of being passed to the caller.
                dt_result = await pg.GetDataAsync(query);

            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }

            // The caller checks both null and Rows.Count, so an empty result leaves the data sheet
            // as it is in the template.
            return dt_result;
        }

    }
}
