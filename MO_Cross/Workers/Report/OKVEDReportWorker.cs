/*
 * Builds an Excel report from a template workbook. GenerateReportAsync loads the template, writes
 * the filter values onto the parameters sheet, then fills one to four data sheets with rows that
 * GetReportsDataAsync fetches. Each fetch passes a sheet number and a part: part 1 asks for detail
 * rows, part 2 for one total row and part 3 for a list of KBK group headers. The two methods share
 * the Report object. For sheet 1 of mo_Otrsl2_oktmo and mo_otrsl53_oktmo, the caller overwrites
 * reportParam.KBK before each query and restores it afterwards. Formulas are then recalculated and
 * the workbook replaces any file at outputPath.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using MO_Cross.Entity;
using MO_Cross.Services;
using System.IO;

namespace MO_Cross.Workers.Report
{
    /// <summary>
    /// Holds no fields: every value a run needs travels in the Report argument or in local
    /// variables of the two static methods.
    /// </summary>
    class OKVEDReportWorker
    {
        /// <summary>
        /// Fills and saves one report. reportFilter.reportName selects both the template file and
        /// the query family in GetReportsDataAsync, reportParam supplies the filters and formatting
        /// switches, and outputPath receives the result. Exceptions from file access or from
        /// missing template cells reach the caller. Database errors are logged inside
        /// GetReportsDataAsync and arrive here as empty tables, which simply produce no rows.
        /// </summary>
        public async static Task GenerateReportAsync(MO_Cross.Entity.Report reportFilter)
        {
            XSSFWorkbook workbook;

            // The template is opened read-only from a path relative to the process working
            // directory, e.g. reportName "mo_otrsl4_oktmo" reads Templates/mo_otrsl4_oktmo.xlsx
            // with the platform's separator. The stream is disposed as soon as the workbook object
            // is built, and the template file itself is never written; the result goes to
            // outputPath instead.
            using (FileStream FS = new FileStream($"Templates{Path.DirectorySeparatorChar}{reportFilter.reportName}.xlsx", FileMode.Open, FileAccess.Read))
                workbook = new XSSFWorkbook(FS);

            // The "as of" date is the first day of the month after the chosen period. Month "3"
            // gives 01.04 of the chosen year. An empty month treats the whole year as the period
            // and gives 01.01 of the following year. Convert.ToInt32 throws when year or month is
            // not an integer.
            DateTime reportValidDate;
            if (string.IsNullOrEmpty(reportFilter.reportParam.month))
            {
                // December plus one month rolls into January of the next year; AddMonths carries
                // the year over.
                reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 01).AddMonths(1);
            }
            else
            {
                reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 01).AddMonths(1);
            }

            var form = "";

            // Parameters sheet: the template must already contain every row and cell addressed
            // below. GetRow and GetCell return null for missing ones, and the chained SetCellValue
            // would then throw. Indexes are zero-based, so GetRow(1).GetCell(0) is cell A2 and
            // GetRow(2).GetCell(2) is C3.
            var sheet = workbook.GetSheet("Параметры");
            sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " +
                        reportValidDate.Date.ToString("dd.MM.yyyy"));
            // Year and month are written as text exactly as received; an empty month leaves an
            // empty string in the cell.
            sheet.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);
            sheet.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);

            // Each optional filter below is written only when it has a value, so an unused filter
            // leaves whatever the template cell already holds.
            if (!string.IsNullOrEmpty(reportFilter.reportParam.npStatus))
            {
                sheet.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
            }

            if (!string.IsNullOrEmpty(reportFilter.reportParam.paymentType))
            {
                sheet.GetRow(3).GetCell(2).SetCellValue(reportFilter.reportParam.paymentType);
            }

            if (!string.IsNullOrEmpty(reportFilter.reportParam.npCode))
            {
                sheet.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
            }


            if (!string.IsNullOrEmpty(reportFilter.reportParam.KBK))
            {
                sheet.GetRow(4).GetCell(2).SetCellValue(reportFilter.reportParam.KBK);
            }

            // Written after the single KBK, so a non-empty KBKFilterList replaces that value in
            // the same cell; a list of two codes appears as "code1,code2". Count is read directly,
            // so the list must exist even when empty.
            if (reportFilter.reportParam.KBKFilterList.Count > 0)
            {
                sheet.GetRow(4).GetCell(2).SetCellValue(string.Join(",", reportFilter.reportParam.KBKFilterList));
            }


            if (!string.IsNullOrEmpty(reportFilter.reportParam.KBKElementCode))
            {
                sheet.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.KBKElementCode);
            }

            if (!string.IsNullOrEmpty(reportFilter.reportParam.KBKList))
            {
                sheet.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.KBKList);
            }

            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKVED))
            {
                sheet.GetRow(7).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);
            }

            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKVEDList))
            {
                sheet.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);
            }

            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMO))
            {
                sheet.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);
            }


            if (!string.IsNullOrEmpty(reportFilter.reportParam.OKTMOList))
            {
                sheet.GetRow(10).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);
            }


            if (!string.IsNullOrEmpty(reportFilter.reportParam.budget))
            {
                sheet.GetRow(11).GetCell(2).SetCellValue(reportFilter.reportParam.budget);
            }

            // The same isNull text is compared with "Да" in GetReportsDataAsync, where it decides
            // whether all-zero rows are filtered out of mo_Otrsl3_oktmo.
            if (!string.IsNullOrEmpty(reportFilter.reportParam.isNull))
            {
                sheet.GetRow(12).GetCell(2).SetCellValue(reportFilter.reportParam.isNull);
            }

            // Maps the layout enum to the label shown on the parameters sheet. The checks are
            // independent ifs; a value with no match leaves the label empty.
            if (reportFilter.reportParam.reportForm == ReportForm.OKTMO)
            {
                form = "ОКТМО";
            }
            if (reportFilter.reportParam.reportForm == ReportForm.KBK)
            {
                form = "КБК";
            }
            if (reportFilter.reportParam.reportForm == ReportForm.OKVED)
            {
                form = "ОКВЭД";
            }
            if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO)
            {
                form = "КБК+ОКТМО";
            }
            if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK)
            {
                form = "ОКТМО+КБК";
            }

            if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED)
            {
                form = "КБК+ОКВЭД";
            }
            if (reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK)
            {
                form = "ОКВЭД+КБК";
            }

            if (reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO)
            {
                form = "ОКВЭД+ОКТМО";
            }
            if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED)
            {
                form = "ОКТМО+ОКВЭД";
            }


            sheet.GetRow(13).GetCell(2).SetCellValue(form);
            // The generation date comes from the local clock of the machine that runs the report,
            // formatted day.month.year.
            sheet.GetRow(14).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));


            // measureUnit is written unconditionally. GetReportsDataAsync divides every sum by
            // 1000 only when this text is exactly "Тыс. рублей".
            sheet.GetRow(14).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);

            // Fonts and the three shared styles are created once per run; every cell that is given
            // one of them points at the same style object.
            XSSFFont defaultFont = (XSSFFont)workbook.CreateFont();
            defaultFont.FontHeightInPoints = 8;
            defaultFont.FontName = "Arial Cyr";

            XSSFFont boldFont = (XSSFFont)workbook.CreateFont();
            boldFont.IsBold = true;
            boldFont.FontHeightInPoints = 8;
            boldFont.FontName = "Arial Cyr";

            // styleKBK has thin borders and bold text and is used for the one-cell group header
            // rows on sheet 1 of the KBK-grouped reports.
            ICellStyle styleKBK = workbook.CreateCellStyle();
            styleKBK.BorderBottom = BorderStyle.Thin;
            styleKBK.BorderTop = BorderStyle.Thin;
            styleKBK.BorderLeft = BorderStyle.Thin;
            styleKBK.BorderRight = BorderStyle.Thin;
            styleKBK.SetFont(boldFont);

            // styleMain has dotted borders and is used for detail rows; its font and number format
            // are set inside the fill loops.
            ICellStyle styleMain = workbook.CreateCellStyle();
            styleMain.BorderBottom = BorderStyle.Dotted;
            styleMain.BorderTop = BorderStyle.Dotted;
            styleMain.BorderLeft = BorderStyle.Dotted;
            styleMain.BorderRight = BorderStyle.Dotted;

            // styleSumm has thin borders and is used for group totals and for the second table of
            // mo_Otrsl3_oktmo; its font and format are also set in the loops.
            ICellStyle styleSumm = workbook.CreateCellStyle();
            styleSumm.BorderBottom = BorderStyle.Thin;
            styleSumm.BorderTop = BorderStyle.Thin;
            styleSumm.BorderLeft = BorderStyle.Thin;
            styleSumm.BorderRight = BorderStyle.Thin;

            // Number of data sheets to fill, counted from sheet index 1: two for mo_Otrsl2_oktmo
            // and mo_otrsl53_oktmo, four for mo_Otrsl3_oktmo and one for any other name. The
            // template must have at least that many sheets after index 0.
            int listCount = 1;
            if (reportFilter.reportName == "mo_Otrsl2_oktmo")
            {
                listCount = 2;
            }
            if (reportFilter.reportName == "mo_otrsl53_oktmo")
            {
                listCount = 2;
            }
            if (reportFilter.reportName == "mo_Otrsl3_oktmo")
            {
                listCount = 4;
            }

            // For these two reports the sheet at index 3 is removed before filling. Only indexes 1
            // and 2 are filled afterwards, so the removal shifts no sheet that the loop uses.
            if (reportFilter.reportName == "mo_Otrsl2_oktmo")
            {
                workbook.RemoveSheetAt(3);
            }
            if (reportFilter.reportName == "mo_otrsl53_oktmo")
            {
                workbook.RemoveSheetAt(3);
            }

            // Both switches are compared with the exact text "Да"; any other value, including
            // null, counts as no.
            var isSep = reportFilter.reportParam.isSeparator == "Да" ? true : false;
            // isInt is the decimal part of the number format: "0" for whole numbers and "0.00"
            // otherwise. With the separator prefix this gives "#,##0.00" or "#,##0", and without
            // it "0.00" or "0". GetReportsDataAsync rounds in SQL to the same number of places
            // through its round variable.
            var isInt = reportFilter.reportParam.isInteger == "Да" ? "0" : "0.00";

            // Sheet indexes run from 1 to listCount, so sheet 0 is never filled here. The list
            // number is passed to GetReportsDataAsync, where it selects the grouping or the column
            // suffix for that sheet.
            for (int list = 1; list <= listCount; list++)
            {
                var sheetMain = workbook.GetSheetAt(list);

                // Each data sheet gets the same "as of" caption in cell A2 as the parameters
                // sheet, so the template must have that cell on every filled sheet.
                sheetMain.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " +
                                reportValidDate.Date.ToString("dd.MM.yyyy"));

                var cellStyleBorder = (XSSFCellStyle)workbook.CreateCellStyle();
                cellStyleBorder.SetFont(defaultFont);

                // dtKBK holds the KBK header list in the grouped branch and the detail rows in the
                // general path further down.
                DataTable dtKBK;
                //KBK + OKTMO
                if (reportFilter.reportName == "mo_Otrsl2_oktmo" || reportFilter.reportName == "mo_otrsl53_oktmo")
                {
                    // КБК + ОКТМО
                    if (list == 1)
                    {
                        // Row counter for the grouped layout. Starting at 8 puts the first header
                        // on zero-based row 9, the tenth sheet row. For example: header at 9, two
                        // detail rows at 10 and 11, the group total at 12, and the next header at
                        // 13. Positions come from LastRowNum, so any template row below row 8
                        // would push the blocks down.
                        var lastRowNumKBK = 8;

                        // Re-read from LastRowNum before each block, so that every block begins on
                        // the row right after the last one written.
                        int startAlgRow = 0;


                        // Saves the user's own KBK filter. The loop overwrites reportParam.KBK
                        // with each group's code, and GetReportsDataAsync reads that field. The
                        // saved value is put back before the grand total query.
                        var userKBK = reportFilter.reportParam.KBK;
                        // Part 3 returns one text column per distinct KBK, formed as the code, a
                        // hyphen and up to 200 characters of the dictionary name, with "null" when
                        // no name exists. It runs with the user's filters, so it lists only KBKs
                        // that have data.
                        dtKBK = await GetReportsDataAsync(reportFilter.reportName, list, 3, reportFilter);
                        for (int i = 0; i < dtKBK.Rows.Count; i++)
                        {
                            // Narrows the next two queries to this group: the header text goes
                            // through Prepare.prepareParamName and the result becomes the KBK
                            // filter that GetReportsDataAsync reads. The unprocessed text is still
                            // what appears in the header cell.
                            reportFilter.reportParam.KBK = Prepare.prepareParamName(dtKBK.Rows[i][0].ToString());
                            var rowHead = sheetMain.CreateRow(lastRowNumKBK + 1);
                            // The header is a single cell in column A that holds the whole
                            // "code-name" text.
                            var cellHead = rowHead.CreateCell(0);
                            cellHead.CellStyle = styleKBK;

                            cellHead.SetCellType(CellType.String);

                            cellHead.SetCellValue(dtKBK.Rows[i][0].ToString());


                            // Per-group detail rows (part 1) and the per-group total (part 2) both
                            // run with the temporary KBK filter. On sheet 1 these are the
                            // OKTMO-grouped query and the sum row labelled with a single space.
                            var dtReportKBK = await GetReportsDataAsync(reportFilter.reportName, list, 1, reportFilter);
                            var dtReportKBKtotal = await GetReportsDataAsync(reportFilter.reportName, list, 2, reportFilter);

                            // Detail rows start right after the header just written, because
                            // LastRowNum now points at that header row.
                            startAlgRow = sheetMain.LastRowNum;
                            for (int j = 0; j < dtReportKBK.Rows.Count; j++)
                            {
                                // Row position depends only on what the earlier blocks produced;
                                // an empty detail table adds no rows, and the total then follows
                                // the header directly.
                                var row = sheetMain.CreateRow(j + startAlgRow + 1);

                                // Columns are copied in DataTable order, so the column order of
                                // the query decides the sheet layout.
                                for (int k = 0; k < dtReportKBK.Columns.Count; k++)
                                {
                                    //Значок решётка
                                    if (k > 0)
                                    {
                                        // Column 0, the label, gets format "0" and every other
                                        // column gets the numeric format built from isSep and
                                        // isInt. With separators and two decimals the format
                                        // string is "#,##0.00".
                                        styleMain.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);
                                    }
                                    else
                                    {
                                        styleMain.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                                    }
                                    styleMain.SetFont(defaultFont);
                                    var cell = row.CreateCell(k);


                                    try
                                    {
                                        cell.SetCellType(CellType.Numeric);
                                        if (dtReportKBK.Rows[j][k].ToString().Length > 16 || k == 0)
                                        {
                                            cell.SetCellValue(dtReportKBK.Rows[j][k].ToString());
                                        }
                                        else
                                        {
                                            cell.SetCellValue(Convert.ToDouble(dtReportKBK.Rows[j][k].ToString()));
                                        }

                                    }
                                    catch
                                    {
                                        // Fallback for any value that does not parse as a number
                                        // in the current culture: the cell is switched back to
                                        // text and keeps the raw string.
                                        cell.SetCellType(CellType.String);
                                        cell.SetCellValue(dtReportKBK.Rows[j][k].ToString());
                                    }

                                    cell.CellStyle = styleMain;
                                }
                            }

                            // Group total rows go directly below the group's detail rows, in bold
                            // with thin borders.
                            startAlgRow = sheetMain.LastRowNum;
                            for (int j = 0; j < dtReportKBKtotal.Rows.Count; j++)
                            {
                                var row = sheetMain.CreateRow(j + startAlgRow + 1);
                                for (int k = 0; k < dtReportKBKtotal.Columns.Count; k++)
                                {
                                    //Значок решётка
                                    if (k > 0)
                                    {
                                        styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);
                                    }
                                    else
                                    {
                                        styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                                    }
                                    styleSumm.SetFont(boldFont);
                                    var cell = row.CreateCell(k);


                                    try
                                    {
                                        cell.SetCellType(CellType.Numeric);
                                        if (dtReportKBKtotal.Rows[j][k].ToString().Length > 16 || k == 0)
                                        {
                                            cell.SetCellValue(dtReportKBKtotal.Rows[j][k].ToString());
                                        }
                                        else
                                        {
                                            cell.SetCellValue(Convert.ToDouble(dtReportKBKtotal.Rows[j][k].ToString()));
                                        }

                                    }
                                    catch
                                    {
                                        cell.SetCellType(CellType.String);
                                        cell.SetCellValue(dtReportKBKtotal.Rows[j][k].ToString());
                                    }
                                    cell.CellStyle = styleSumm;
                                }
                            }
                            // Records where this group ended, so the next header starts on the
                            // following row.
                            lastRowNumKBK = sheetMain.LastRowNum;
                        }


                        // Re-read after the loop so the grand total follows the last group, or the
                        // template rows when no group was written.
                        lastRowNumKBK = sheetMain.LastRowNum;

                        ///Итоговая строка
                        reportFilter.reportParam.KBK = userKBK;
                        // With the user's KBK filter restored, part 2 sums the whole filtered set
                        // rather than the last group, which gives the grand total row.
                        var dtItogoReport = await GetReportsDataAsync(reportFilter.reportName, list, 2, reportFilter);

                        for (int i = 0; i < dtItogoReport.Rows.Count; i++)
                        {
                            var row = sheetMain.CreateRow(i + lastRowNumKBK + 1);
                            for (int j = 0; j < dtItogoReport.Columns.Count; j++)
                            {
                                // A new style is created for every cell of the grand total row, so
                                // each cell's number format belongs to that cell alone. Column 0
                                // keeps "0" while the others get the numeric format.
                                ICellStyle _styleItogo = workbook.CreateCellStyle();

                                //Значок решётка
                                if (j > 0)
                                {
                                    _styleItogo.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);
                                }
                                else
                                {
                                    _styleItogo.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                                }
                                _styleItogo.SetFont(boldFont);

                                var cell = row.CreateCell(j);
                                try
                                {
                                    cell.SetCellType(CellType.Numeric);
                                    if (dtItogoReport.Rows[i][j].ToString().Length > 16 || j == 0)
                                    {
                                        cell.SetCellValue(dtItogoReport.Rows[i][j].ToString());
                                    }
                                    else
                                    {
                                        cell.SetCellValue(Convert.ToDouble(dtItogoReport.Rows[i][j].ToString()));
                                    }

                                }
                                catch
                                {
                                    cell.SetCellType(CellType.String);
                                    cell.SetCellValue(dtItogoReport.Rows[i][j].ToString());
                                }
                                cell.CellStyle = _styleItogo;
                            }
                        }


                        // Sheet 1 of these two reports is now complete; continue skips the general
                        // fill below, which handles every other sheet.
                        continue;
                    }
                }


                // General path for every other sheet: a single part 1 query whose rows start at
                // zero-based row 9, one DataTable row per sheet row.
                dtKBK = await GetReportsDataAsync(reportFilter.reportName, list, 1, reportFilter);

                // When the query returns no rows, including after a logged database error, nothing
                // is written and the sheet keeps only its template content. The second table below
                // is skipped as well.
                if (dtKBK != null && dtKBK.Rows.Count != 0)
                {
                    for (int i = 0; i < dtKBK.Rows.Count; i++)
                    {
                        // Row i of the table lands on zero-based row i + 9, so the first three
                        // rows fill sheet rows 10 to 12 in one-based numbering.
                        var row = sheetMain.CreateRow(i + 9);
                        for (int j = 0; j < dtKBK.Columns.Count; j++)
                        {
                            //Значок решётка
                            if (j > 0)
                            {
                                styleMain.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);
                            }
                            else
                            {
                                styleMain.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                            }


                            styleMain.SetFont(defaultFont);

                            var cell = row.CreateCell(j);
                            try
                            {
                                cell.SetCellType(CellType.Numeric);
                                // Same text-or-number rule as the grouped branch: column 0 and
                                // strings over 16 characters stay text, and other values are
                                // parsed as doubles, falling back to text when parsing fails.
                                if (dtKBK.Rows[i][j].ToString().Length > 16 || j == 0)
                                {
                                    cell.SetCellValue(dtKBK.Rows[i][j].ToString());
                                }
                                else
                                {
                                    cell.SetCellValue(Convert.ToDouble(dtKBK.Rows[i][j].ToString()));
                                }

                            }
                            catch
                            {
                                cell.SetCellType(CellType.String);
                                cell.SetCellValue(dtKBK.Rows[i][j].ToString());
                            }
                            cell.CellStyle = styleMain;
                        }
                    }

                    ///Вторая табличка
                    if (reportFilter.reportName == "mo_Otrsl3_oktmo")
                    {
                        // Only mo_Otrsl3_oktmo has a second table. Part 2 returns a single "Всего"
                        // row with the same column layout as the detail rows.
                        var dtItogoReport = await GetReportsDataAsync(reportFilter.reportName, list, 2, reportFilter);

                        // The total starts right after the last detail row: with 5 detail rows at
                        // indexes 9 to 13, it goes to index 14.
                        var start = dtKBK.Rows.Count + 9;
                        for (int i = 0; i < dtItogoReport.Rows.Count; i++)
                        {
                            var row = sheetMain.CreateRow(i + start);
                            for (int j = 0; j < dtItogoReport.Columns.Count; j++)
                            {
                                //Значок решётка
                                if (j > 0)
                                {
                                    styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat((isSep ? "#,##" : "") + isInt);
                                }
                                else
                                {
                                    styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                                }

                                styleSumm.SetFont(boldFont);

                                var cell = row.CreateCell(j);
                                try
                                {
                                    cell.SetCellType(CellType.Numeric);
                                    if (dtItogoReport.Rows[i][j].ToString().Length > 16 || j == 0)
                                    {
                                        cell.SetCellValue(dtItogoReport.Rows[i][j].ToString());
                                    }
                                    else
                                    {
                                        cell.SetCellValue(Convert.ToDouble(dtItogoReport.Rows[i][j].ToString()));
                                    }

                                }
                                catch
                                {
                                    cell.SetCellType(CellType.String);
                                    cell.SetCellValue(dtItogoReport.Rows[i][j].ToString());
                                }

                                cell.CellStyle = styleSumm;
                            }
                        }
                    }
                }
            }

            // Recalculates every formula in the workbook, so template formulas that refer to the
            // newly written cells carry current cached values in the saved file.
            new XSSFFormulaEvaluator(workbook).EvaluateAll();

            var path = reportFilter.outputPath;

            // Any existing file at outputPath is deleted first and then created anew, so the
            // output holds only this run's workbook. A null or empty outputPath makes File.Exists
            // return false, and the FileStream constructor then throws.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // Write serialises the whole workbook into the new file, and the using block closes
            // the stream afterwards.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                workbook.Write(fs, false);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL string literal, e.g.
        /// a'b becomes a''b. A null input returns null through the ?. operator, and the
        /// string.IsNullOrEmpty checks below treat it as an unset filter.
        /// </summary>
        static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Builds one SQL query from reportName, list and part and returns its result. reportName
        /// picks the query family, list the sheet-specific grouping or column suffix, and part the
        /// kind of result. mo_Otrsl1_oktmo, mo_otrsl4_oktmo and mo_Otrsl5_OKTMO ignore both list
        /// and part. Any combination that no branch covers leaves the query as an empty string.
        /// </summary>
        static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter)
        {
            // Starts as an empty table, so the method returns a table with no rows when the query
            // fails.
            DataTable dt_result = new DataTable();

            var query = "";

            // Filter values are prepared on every call from reportParam, so the KBK value that
            // GenerateReportAsync sets just before a call is picked up here. KBK, OKTMO, OKVED and
            // the two list identifiers go through a Prepare helper and EscapeSqlLiteral before
            // being placed inside quoted literals. An empty result drops the matching condition
            // from the WHERE clause.
            var A_KBK = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.KBK));
            var A_OKTMO = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.OKTMO));
            var A_OKVED = EscapeSqlLiteral(Prepare.prepareOkvedCode(reportFilter.reportParam.OKVED));

            var A_OKVEDList = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.OKVEDList));
            // Only the first two characters of paymentType are used, so "03 ..." gives "03". That
            // code picks one of six column fragments in each query family; any other code leaves
            // the fragment empty.
            var A_paymentType = string.IsNullOrEmpty(reportFilter.reportParam.paymentType) ? "" : reportFilter.reportParam.paymentType.Substring(0, 2);
            var A_KBKList = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.KBKList));
            // This value is placed inside IN (...), so whatever Prepare.prepareKBKElementCode
            // returns must already be a comma-separated SQL list. It is compared with characters
            // 12 and 13 of the KBK column.
            var A_KBKElementCode = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);
            // npCode keeps only its first two characters, escaped, and is compared with column
            // S10300.
            var A_npCode = string.IsNullOrEmpty(reportFilter.reportParam.npCode) ? "" : EscapeSqlLiteral(reportFilter.reportParam.npCode.Substring(0, 2));
            // Also placed inside IN (...) against column S10200, so the prepared status must
            // already be a comma-separated SQL list.
            var A_npStatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);

            // Sums are divided by measure and rounded in SQL. With "Тыс. рублей" and two decimals,
            // a sum of 1234567.89 becomes ROUND(1234567.89/1000, 2) = 1234.57; with isInteger "Да"
            // the same sum becomes 1235.
            var measure = reportFilter.reportParam.measureUnit == "Тыс. рублей" ? 1000 : 1;
            var round = reportFilter.reportParam.isInteger == "Да" ? 0 : 2;
            // true means all-zero rows are kept; only mo_Otrsl3_oktmo reads it, through
            // isZeroOstat.
            var isNull = reportFilter.reportParam.isNull == "Да" ? true : false;

            // Label for the part 2 row of the KBK-layout queries: "Итого" only for the KBK_OKTMO
            // form with no OKTMO filter, and a single space otherwise.
            var itogo = reportFilter.reportParam.reportForm == Entity.ReportForm.KBK_OKTMO &&
                        string.IsNullOrEmpty(reportFilter.reportParam.OKTMO) ? "Итого" : " ";

            var _parKBK = "";

            // Turns KBKFilterList into a quoted, comma-separated SQL list for an IN clause,
            // escaping each item. Items A and B give 'A','B' once the trailing comma is cut off.
            // An empty list leaves the string empty, which drops the condition.
            if (reportFilter.reportParam.KBKFilterList.Count > 0)
            {
                foreach (var item in reportFilter.reportParam.KBKFilterList)
                {
                    _parKBK += $"'{EscapeSqlLiteral(item)}',";
                }

                if (_parKBK.Length > 0)
                    _parKBK = _parKBK.Substring(0, _parKBK.Length - 1);
            }

            var _parIgonreKBK = "";

            // Same construction for IgnoreKBKFilterList, whose result feeds a NOT IN clause that
            // excludes those KBKs.
            if (reportFilter.reportParam.IgnoreKBKFilterList.Count > 0)
            {
                foreach (var item in reportFilter.reportParam.IgnoreKBKFilterList)
                {
                    _parIgonreKBK += $"'{EscapeSqlLiteral(item)}',";
                }

                if (_parIgonreKBK.Length > 0)
                    _parIgonreKBK = _parIgonreKBK.Substring(0, _parIgonreKBK.Length - 1);
            }

            #region Qyert Otchet1

            // mo_Otrsl1_oktmo is a single detail query. The innermost select joins data rows to
            // file_info for the chosen year, and the month when one is given, and applies the
            // filters. The middle select groups by okved, kbk, oktmo, Kod_np and status. The outer
            // select maps the groups onto the OKVED dictionary and sums per dictionary row.
            if (reportName == "mo_Otrsl1_oktmo")
            {
                var qPartOtchet1 = "";
                // The fragment supplies Gr01 to Gr11 for the middle select, each built from the N
                // columns matching the payment type; the other codes follow the same pattern with
                // different columns. The CASE ... kod_np forms work because Kod_np is in that
                // select's GROUP BY, so each group has one kod_np. For example, Gr03 holds the sum
                // only for groups with kod_np '16' and 0 for all other groups.
                if (A_paymentType == "01")
                {
                    qPartOtchet1 = @"  
							 sum(""N40100"") Gr01,
							 sum(""N40200"" + ""N40300"" + ""N40400"") Gr02,
							 case when kod_np = '16' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end Gr05,
							 sum(""N40700"") Gr06,
							 sum(""N40600"") Gr07,
							 sum(""N40800"") Gr08,
							 case when kod_np = '18' then sum(""N40100"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end  Gr10,
							 sum(""N50000"") Gr11,				
							";
                }

                if (A_paymentType == "02")
                {
                    qPartOtchet1 = @"  
							 sum(""N40110"") Gr01,
							 sum(""N40200"") Gr02,
							 case when kod_np = '16' then sum(""N40200"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40200"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40200"") else 0 end Gr05,
							 sum(""N40710"") Gr06,
							 sum(""N40610"") Gr07,
							 sum(""N40810"") Gr08,
							 case when kod_np = '18' then sum(""N40110"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40200"") else 0 end Gr10,
							 sum(""N50100"") Gr11,				
							";
                }

                if (A_paymentType == "03")
                {
                    qPartOtchet1 = @"  
							sum(""N40120"" + ""N40130"") Gr01,
							sum(""N40300"" + ""N40400"") Gr02,
							case when kod_np = '16' then sum(""N40300"" + ""N40400"") else 0 end Gr03,
							case when kod_np = '17' then sum(""N40300"" + ""N40400"") else 0 end Gr04,
							case when kod_np = '19' then sum(""N40300"" + ""N40400"") else 0 end Gr05,
							sum(""N40720"" + ""N40730"") Gr06,
							sum(""N40620"" + ""N40630"") Gr07,
							sum(""N40820"" + ""N40830"") Gr08,
							case when kod_np = '18' then sum(""N40120"" + ""N40130"") else 0 end Gr09,
							case when kod_np = '18' then sum(""N40300"" + ""N40400"") else 0 end Gr10,
							sum(""N50200"" + ""N50300"") Gr11,				
							";
                }

                if (A_paymentType == "04")
                {
                    qPartOtchet1 = @"  
							 sum(""N40120"") Gr01,
							 sum(""N40300"") Gr02,
							 case when kod_np = '16' then sum(""N40300"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40300"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40300"") else 0 end Gr05,
							 sum(""N40720"") Gr06,
							 sum(""N40620"") Gr07,
							 sum(""N40820"") Gr08,
							 case when kod_np = '18' then sum(""N40120"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40300"") else 0 end Gr10,
							 sum(""N50200"") Gr11,				
							";
                }

                if (A_paymentType == "05")
                {
                    qPartOtchet1 = @"  
							 sum(""N40130"") Gr01,
							 sum(""N40400"") Gr02,
							 case when kod_np = '16' then sum(""N40400"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40400"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40400"") else 0 end Gr05,
							 sum(""N40730"") Gr06,
							 sum(""N40630"") Gr07,
							 sum(""N40830"") Gr08,
							 case when kod_np = '18' then sum(""N40130"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40400"") else 0 end Gr10,
							 sum(""N50300"") Gr11,				
							";
                }

                // Code "06" fills only Gr01, Gr09 and Gr11; the rest are sum(0), so those columns
                // come out as 0.
                if (A_paymentType == "06")
                {
                    qPartOtchet1 = @"  
							 sum(""N40140"") Gr01,
							 sum(0) Gr02,
							 sum(0) Gr03,
							 sum(0) Gr04,
							 sum(0) Gr05,
							 sum(0) Gr06,
							 sum(0) Gr07,
							 sum(0) Gr08,
							 case when kod_np = '18' then sum(""N40140"") else 0 end Gr09,
							 sum(0) Gr10,
							 sum(""N50400"") Gr11,				
							";
                }

                // nokved turns trimmed OKVED text into six digits for range comparison with
                // nachalo and konec. Empty or "00.00.00" gives "000000", "5" gives "050000",
                // "47.1" gives "471000", "47.11" gives "471100", "47.11.1" gives "471110" and
                // "47.11.12" gives "471112"; other lengths pass through unchanged. Each group is
                // summed into every dictionary row whose range contains its nokved. A "000000"
                // group matches kod_str '1500' when status is not '13' and kod_np is not '19', and
                // '1510' otherwise. Output: name_str, two NULL placeholders, okved and eleven
                // sums, ordered by kod_str.
                query = $@"
					select o.name_str,null,null,o.okved
						,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}),ROUND(SUM(GR04)/{measure},{round}),ROUND(SUM(GR05)/{measure},{round})
						,ROUND(SUM(GR06)/{measure},{round}),ROUND(SUM(GR07)/{measure},{round}),ROUND(SUM(GR08)/{measure},{round}),ROUND(SUM(GR09)/{measure},{round}),ROUND(SUM(GR10)/{measure},{round}),ROUND(SUM(GR11)/{measure},{round})
					from 
						(select kbk,oktmo,Kod_np,okved,status,
								{qPartOtchet1}
								(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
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
						from (
							select  
								a.""S20300"" KBK, 
								a.""S20200"" OKTMO,
								a.""S10300"" Kod_np,
								a.""S10100"" OKVED,
								a.""S10200"" status,
								a.*						   
							from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
								) a
						group by okved,kbk,oktmo,Kod_np,status) t 
					join mo_dict.okved o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str
					group by o.name_str,o.okved,o.kod_str
					order by o.kod_str
				";
            }
            #endregion

            #region Qyert Otchet2_oktmo
            // mo_Otrsl2_oktmo uses the same Gr01 to Gr11 fragments as mo_Otrsl1_oktmo, but groups
            // by KBK or OKTMO rather than the OKVED dictionary, and its result depends on list and
            // part.
            if (reportName == "mo_Otrsl2_oktmo")
            {
                var qPartOtchet2 = "";
                if (A_paymentType == "01")
                {
                    qPartOtchet2 = @"  
							 sum(""N40100"") Gr01,
							 sum(""N40200"" + ""N40300"" + ""N40400"") Gr02,
							 case when kod_np = '16' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end Gr05,
							 sum(""N40700"") Gr06,
							 sum(""N40600"") Gr07,
							 sum(""N40800"") Gr08,
							 case when kod_np = '18' then sum(""N40100"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40200"" + ""N40300"" + ""N40400"") else 0 end  Gr10,
							 sum(""N50000"") Gr11,				
							";
                }

                if (A_paymentType == "02")
                {
                    qPartOtchet2 = @"  
							 sum(""N40110"") Gr01,
							 sum(""N40200"") Gr02,
							 case when kod_np = '16' then sum(""N40200"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40200"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40200"") else 0 end Gr05,
							 sum(""N40710"") Gr06,
							 sum(""N40610"") Gr07,
							 sum(""N40810"") Gr08,
							 case when kod_np = '18' then sum(""N40110"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40200"") else 0 end Gr10,
							 sum(""N50100"") Gr11,				
							";
                }

                if (A_paymentType == "03")
                {
                    qPartOtchet2 = @"  
							sum(""N40120"" + ""N40130"") Gr01,
							sum(""N40300"" + ""N40400"") Gr02,
							case when kod_np = '16' then sum(""N40300"" + ""N40400"") else 0 end Gr03,
							case when kod_np = '17' then sum(""N40300"" + ""N40400"") else 0 end Gr04,
							case when kod_np = '19' then sum(""N40300"" + ""N40400"") else 0 end Gr05,
							sum(""N40720"" + ""N40730"") Gr06,
							sum(""N40620"" + ""N40630"") Gr07,
							sum(""N40820"" + ""N40830"") Gr08,
							case when kod_np = '18' then sum(""N40120"" + ""N40130"") else 0 end Gr09,
							case when kod_np = '18' then sum(""N40300"" + ""N40400"") else 0 end Gr10,
							sum(""N50200"" + ""N50300"") Gr11,				
							";
                }

                if (A_paymentType == "04")
                {
                    qPartOtchet2 = @"  
							 sum(""N40120"") Gr01,
							 sum(""N40300"") Gr02,
							 case when kod_np = '16' then sum(""N40300"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40300"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40300"") else 0 end Gr05,
							 sum(""N40720"") Gr06,
							 sum(""N40620"") Gr07,
							 sum(""N40820"") Gr08,
							 case when kod_np = '18' then sum(""N40120"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40300"") else 0 end Gr10,
							 sum(""N50200"") Gr11,				
							";
                }

                if (A_paymentType == "05")
                {
                    qPartOtchet2 = @"  
							 sum(""N40130"") Gr01,
							 sum(""N40400"") Gr02,
							 case when kod_np = '16' then sum(""N40400"") else 0 end Gr03,
							 case when kod_np = '17' then sum(""N40400"") else 0 end Gr04,
							 case when kod_np = '19' then sum(""N40400"") else 0 end Gr05,
							 sum(""N40730"") Gr06,
							 sum(""N40630"") Gr07,
							 sum(""N40830"") Gr08,
							 case when kod_np = '18' then sum(""N40130"") else 0 end Gr09,
							 case when kod_np = '18' then sum(""N40400"") else 0 end Gr10,
							 sum(""N50300"") Gr11,				
							";
                }

                if (A_paymentType == "06")
                {
                    qPartOtchet2 = @"  
							 sum(""N40140"") Gr01,
							 sum(0) Gr02,
							 sum(0) Gr03,
							 sum(0) Gr04,
							 sum(0) Gr05,
							 sum(0) Gr06,
							 sum(0) Gr07,
							 sum(0) Gr08,
							 case when kod_np = '18' then sum(""N40140"") else 0 end Gr09,
							 sum(0) Gr10,
							 sum(""N50400"") Gr11,				
							";
                }

                // addFielter is the shared grouped subquery, aliased t, that every part selects
                // from. It has the filters of mo_Otrsl1_oktmo plus the OKVED ones. A_OKVED "0"
                // matches S10100 exactly, and any other value matches as a prefix, so "47" matches
                // "47.11". A_OKVEDList keeps rows whose dot-free S10100 falls inside the
                // nachalo..konec range of the named dictionary row.
                var addFielter = $@"
						(select kbk,oktmo,Kod_np,okved,status,
							 {qPartOtchet2}
								(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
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
						from (
							select  
								a.""S20300"" KBK, 
								a.""S20200"" OKTMO,
								a.""S10300"" Kod_np,
								a.""S10100"" OKVED,
								a.""S10200"" status,
								a.*
							from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_OKVED) ? "" : A_OKVED == "0" ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + A_OKVED + "%' ")}
										{(string.IsNullOrEmpty(A_OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + A_OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
								) a
						group by okved,kbk,oktmo,Kod_np,status) t 
				";

                // Sheet 2 with the KBK layout gives detail rows per KBK with the dictionary name,
                // a total labelled with itogo, and the header list. mo_dict.KBK is reduced to one
                // name per KOD with max(NAIM), so the left join yields one name per KBK.
                if (reportFilter.reportParam.reportForm == ReportForm.KBK && list != 1)
                {
                    //table 1
                    if (part == 1)
                    {
                        // Columns: the KBK, eleven rounded sums and the name last, one row per KBK
                        // in code order.
                        query = $@"
								select kbk
									,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}),ROUND(SUM(GR04)/{measure},{round}),ROUND(SUM(GR05)/{measure},{round})
									,ROUND(SUM(GR06)/{measure},{round}),ROUND(SUM(GR07)/{measure},{round}),ROUND(SUM(GR08)/{measure},{round}),ROUND(SUM(GR09)/{measure},{round}),ROUND(SUM(GR10)/{measure},{round}),ROUND(SUM(GR11)/{measure},{round})
									,b.naim
								from {addFielter}  
								LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = kbk
								group by kbk,b.naim
								order by kbk,b.naim
                            ";
                    }

                    //table 2
                    if (part == 2)
                    {
                        // One row summing the whole filtered set. With no data rows SUM yields
                        // NULL, which ROUND keeps, so the sheet shows an empty text cell.
                        query = $@"
                            SELECT '{itogo}'
									,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}),ROUND(SUM(GR04)/{measure},{round}),ROUND(SUM(GR05)/{measure},{round})
									,ROUND(SUM(GR06)/{measure},{round}),ROUND(SUM(GR07)/{measure},{round}),ROUND(SUM(GR08)/{measure},{round}),ROUND(SUM(GR09)/{measure},{round}),ROUND(SUM(GR10)/{measure},{round}),ROUND(SUM(GR11)/{measure},{round})
								from {addFielter}  
                            ";
                    }

                    //table header
                    if (part == 3)
                    {
                        // Distinct "code-name" strings for each KBK present in the filtered data.
                        // The right join keeps KBKs missing from the dictionary, and their name
                        // part becomes "null". Ordering by NAM sets the order in which
                        // GenerateReportAsync writes the groups.
                        query = @"
                            SELECT distinct concat(b.KBK,'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM 
								FROM mo_dict.KBK a RIGHT JOIN (SELECT DISTINCT kbk FROM " + addFielter + @") b ON a.KOD =b.KBK 		
								ORDER BY NAM
								";
                    }
                }

                // Covers sheet 1 for every form and sheet 2 for the OKTMO form, with detail rows
                // per OKTMO and the name taken from mo_dict.OKTMO. On sheet 2, a form other than
                // KBK or OKTMO matches neither block, and the query stays empty.
                if (reportFilter.reportParam.reportForm == ReportForm.OKTMO || list == 1)
                {
                    if (part == 1)
                    {
                        // Columns: the OKTMO code, eleven rounded sums and its name, in OKTMO
                        // order.
                        query = $@"
								select OKTMO
									,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}),ROUND(SUM(GR04)/{measure},{round}),ROUND(SUM(GR05)/{measure},{round})
									,ROUND(SUM(GR06)/{measure},{round}),ROUND(SUM(GR07)/{measure},{round}),ROUND(SUM(GR08)/{measure},{round}),ROUND(SUM(GR09)/{measure},{round}),ROUND(SUM(GR10)/{measure},{round}),ROUND(SUM(GR11)/{measure},{round})
									,b.naim
								from {addFielter}  
								LEFT JOIN mo_dict.OKTMO b ON b.KOD = OKTMO
								group by OKTMO,b.naim
								order by OKTMO,b.naim
                            ";
                    }

                    //table 2
                    if (part == 2)
                    {
                        // Total row labelled with a single space, which the sheet stores as text
                        // in column A.
                        query = $@"
                            SELECT ' '
									,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}),ROUND(SUM(GR04)/{measure},{round}),ROUND(SUM(GR05)/{measure},{round})
									,ROUND(SUM(GR06)/{measure},{round}),ROUND(SUM(GR07)/{measure},{round}),ROUND(SUM(GR08)/{measure},{round}),ROUND(SUM(GR09)/{measure},{round}),ROUND(SUM(GR10)/{measure},{round}),ROUND(SUM(GR11)/{measure},{round})
								from {addFielter}  
								LEFT JOIN mo_dict.OKTMO b ON b.KOD = OKTMO
								";
                    }

                    //table header
                    if (part == 3)
                    {
                        // Same header query as the KBK layout; GenerateReportAsync runs it on
                        // sheet 1 to get the groups it loops over.
                        query = @"
                            SELECT distinct concat(b.KBK,'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM 
								FROM mo_dict.KBK a RIGHT JOIN (SELECT DISTINCT kbk FROM " + addFielter + @") b ON a.KOD =b.KBK 		
								ORDER BY NAM
								";
                    }
                }
            }
            #endregion

            #region Qyert Otchet3
            // mo_Otrsl3_oktmo: all four sheets read the same grouped subquery but different column
            // sets, chosen by a suffix on the gr column names.
            if (reportName == "mo_Otrsl3_oktmo")
            {
                var qList = "";

                // Suffix per sheet: list 1 reads gr02..gr12, list 2 gr02a..gr12a, list 3
                // gr02_..gr12_ and list 4 gr02_a..gr12_a. Any other list number leaves the suffix
                // empty and reads the list 1 columns.
                if (list == 1)
                {
                    qList = "";
                }
                else if (list == 2)
                {
                    qList = "a";
                }
                else if (list == 3)//дополнительные
                {
                    qList = "_";
                }
                else if (list == 4)
                {
                    qList = "_a";
                }

                // Only three sums are taken here: N1, N2 and N3, from the N30xxx columns matching
                // the payment type; code "03" adds two columns for each. The next level derives
                // gr01 = sum(N1) and gr01_ = sum(N2 - N3) from them.
                var qPartOtchet3 = "";
                if (A_paymentType == "01")
                {
                    qPartOtchet3 = @"  
							sum(a.""N30100"") ""N1"",
							sum(a.""N30200"") ""N2"",
							sum(a.""N30300"") ""N3""		
							";
                }

                if (A_paymentType == "02")
                {
                    qPartOtchet3 = @"  
							sum(a.""N30110"") ""N1"",
							sum(a.""N30210"") ""N2"",
							sum(a.""N30310"") ""N3""		
							";
                }

                if (A_paymentType == "03")
                {
                    qPartOtchet3 = @"  
							sum(a.""N30120""+a.""N30130"") ""N1"",
							sum(a.""N30220""+a.""N30230"") ""N2"",
							sum(a.""N30320""+a.""N30330"") ""N3""		
							";
                }

                if (A_paymentType == "04")
                {
                    qPartOtchet3 = @"  
							sum(a.""N30120"") ""N1"",
							sum(a.""N30220"") ""N2"",
							sum(a.""N30320"") ""N3""		
							";
                }

                if (A_paymentType == "05")
                {
                    qPartOtchet3 = @"  
							sum(a.""N30130"") ""N1"",
							sum(a.""N30230"") ""N2"",
							sum(a.""N30330"") ""N3""		
							";
                }

                if (A_paymentType == "06")
                {
                    qPartOtchet3 = @"  
							sum(a.""N30140"") ""N1"",
							sum(a.""N30240"") ""N2"",
							sum(a.""N30340"") ""N3""		
							";
                }

                // Unless isNull is "Да", grouped rows whose suffixed gr02..gr12 are all zero are
                // filtered out before the OKVED aggregation; on sheet 2 a row is kept when any
                // gr..a column is non-zero. With "Да" no WHERE is added, and zero rows stay.
                var isZeroOstat = "";

                if (!isNull)
                {
                    isZeroOstat = $" WHERE (gr02{qList}<>0 OR gr03{qList}<>0 OR gr04{qList}<>0 OR gr05{qList}<>0 OR gr06{qList}<>0 OR gr07{qList}<>0 OR gr08{qList}<>0 OR gr09{qList}<>0 OR gr10{qList}<>0 OR gr11{qList}<>0 OR gr12{qList}<>0 )  ";
                }

                // The innermost select sums N1..N3 per KBK, OKTMO, code, status and OKVED, and
                // keeps only KBKs listed under listkbk1 idl 10, 13, 17 or 20. The next level gives
                // gr01 and gr01_. The outer level copies gr01, or gr01_ for underscore columns,
                // into each grNN column only when the KBK is in the listkbk2 group tied to that
                // column's idl and fixed Data_End; otherwise the column is 0. gr02 is also 0 for
                // KBKs under idl 47, and gr12a and gr12_a are always 0. nokved is normalised as in
                // mo_Otrsl1_oktmo.
                var addFielter = $@"
						(select kbk, oktmo, Kod_np,okved, status
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=47)) then 0
								when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) then gr01 else 0 end gr02
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=10)) then gr01_ else 0 end gr02_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=21)) then gr01 else 0 end gr02a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=21)) then gr01_ else 0 end gr02_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr01 else 0 end gr03
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=11)) then gr01_ else 0 end gr03_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=22)) then gr01 else 0 end gr03a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=22)) then gr01_ else 0 end gr03_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr01 else 0 end gr04
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=12)) then gr01_ else 0 end gr04_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (23,24))) then gr01 else 0 end gr04a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (23,24))) then gr01_ else 0 end gr04_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr01 else 0 end gr05
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=13)) then gr01_ else 0 end gr05_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=25)) then gr01 else 0 end gr05a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=25)) then gr01_ else 0 end gr05_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr01 else 0 end gr06
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=14)) then gr01_ else 0 end gr06_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=26)) then gr01 else 0 end gr06a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=26)) then gr01_ else 0 end gr06_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr01 else 0 end gr07
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=15)) then gr01_ else 0 end gr07_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=27)) then gr01 else 0 end gr07a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=27)) then gr01_ else 0 end gr07_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr01 else 0 end gr08
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=16)) then gr01_ else 0 end gr08_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=28)) then gr01 else 0 end gr08a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=28)) then gr01_ else 0 end gr08_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr01 else 0 end gr09
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=17)) then gr01_ else 0 end gr09_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=29)) then gr01 else 0 end gr09a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=29)) then gr01_ else 0 end gr09_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr01 else 0 end gr10
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=18)) then gr01_ else 0 end gr10_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=30)) then gr01 else 0 end gr10a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=30)) then gr01_ else 0 end gr10_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr01 else 0 end gr11
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=19)) then gr01_ else 0 end gr11_
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=31)) then gr01 else 0 end gr11a
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=31)) then gr01_ else 0 end gr11_a

							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (20,32))) then gr01 else 0 end gr12
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl in (20,32))) then gr01_ else 0 end gr12_
							,0 gr12a
							,0 gr12_a
                            
							,case when kbk in ('18210504010020000110','18210504020020000110','18210504030020000110','18210911010020000110','18210911020020000110') then gr01 else 0 end gr13
							,case when kbk in ('18210504010020000110','18210504020020000110','18210504030020000110','18210911010020000110','18210911020020000110') then gr01_ else 0 end gr13_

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
							select kbk, oktmo,coalesce(Kod_np,'') Kod_np,okved,coalesce(status,'') status,
									   sum(""N1"") gr01,
									   sum(""N2""-""N3"") gr01_
							from( select  a.""S20300"" KBK,
										a.""S20200"" OKTMO,
										 a.""S10300"" Kod_np,
										 a.""S10100"" okved,
										 a.""S10200"" status,
										{qPartOtchet3}
									from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
									group by a.""S20300"", a.""S20200"", a.""S10300"", a.""S10100"", a.""S10200""		
									having a.""S20300"" in ( select kbk from mo_dict.listkbk2  where  idparent in (select id from mo_dict.listkbk1  where idl in (10,13,17,20))) 
									)  t
							group by kbk,oktmo,okved,Kod_np,status) t ) t 
				";
                // Detail rows per OKVED dictionary row. The first sum adds gr02, gr05, gr09 and
                // gr12 of the sheet's suffix, followed by gr02..gr12 one by one, after the same
                // four label columns as mo_Otrsl1_oktmo. The zero filter sits before GROUP BY, so
                // it removes individual grouped rows, not whole dictionary rows.
                if (part == 1)
                {
                    query = $@"
                    select o.name_str,null,null,o.okved
						,ROUND(SUM(gr02{qList}+gr05{qList}+gr09{qList}+gr12{qList})/{measure},{round})
						,ROUND(SUM(GR02{qList})/{measure},{round}),ROUND(SUM(GR03{qList})/{measure},{round}),ROUND(SUM(GR04{qList})/{measure},{round}),ROUND(SUM(GR05{qList})/{measure},{round}),ROUND(SUM(GR06{qList})/{measure},{round}),ROUND(SUM(GR07{qList})/{measure},{round})
						,ROUND(SUM(GR08{qList})/{measure},{round}),ROUND(SUM(GR09{qList})/{measure},{round}),ROUND(SUM(GR10{qList})/{measure},{round}),ROUND(SUM(GR11{qList})/{measure},{round}),ROUND(SUM(GR12{qList})/{measure},{round})
					from {addFielter} 
					join mo_dict.okved o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str
					{isZeroOstat}
					group by o.name_str,o.okved,o.kod_str
					order by o.kod_str
                            ";
                }

                // Totals row labelled "Всего" with the same sixteen columns, summing the filtered
                // subquery directly without the OKVED dictionary join.
                if (part == 2)
                {
                    query = $@"
                    select 'Всего',null,null,''
						,ROUND(SUM(gr02{qList}+gr05{qList}+gr09{qList}+gr12{qList})/{measure},{round})
						,ROUND(SUM(GR02{qList})/{measure},{round}),ROUND(SUM(GR03{qList})/{measure},{round}),ROUND(SUM(GR04{qList})/{measure},{round}),ROUND(SUM(GR05{qList})/{measure},{round}),ROUND(SUM(GR06{qList})/{measure},{round}),ROUND(SUM(GR07{qList})/{measure},{round})
						,ROUND(SUM(GR08{qList})/{measure},{round}),ROUND(SUM(GR09{qList})/{measure},{round}),ROUND(SUM(GR10{qList})/{measure},{round}),ROUND(SUM(GR11{qList})/{measure},{round}),ROUND(SUM(GR12{qList})/{measure},{round})
					from {addFielter} {isZeroOstat}
                            ";
                }


            }
            #endregion

            #region Qyert Otchet4_OKTMO

            // mo_otrsl4_oktmo is one detail query per OKVED dictionary row with three sums. Its
            // HAVING clause restricts it to KBKs listed under listkbk1 idl 10, 13, 17 or 20.
            if (reportName == "mo_otrsl4_oktmo")
            {
                var qPartOtchet3 = "";
                if (A_paymentType == "01")
                {
                    // Gr02 is the second column minus the third, and Gr03 is the third alone. Code
                    // "05" takes N30230 as Gr02 with no subtraction.
                    qPartOtchet3 = @"sum(""N30100"") Gr01,
								sum(""N30200"" - ""N30300"") Gr02,
								sum(""N30300"") Gr03,
								";
                }

                if (A_paymentType == "02")
                {
                    qPartOtchet3 = @"sum(""N30110"") Gr01,
								sum(""N30210"" - ""N30310"") Gr02,
								sum(""N30310"") Gr03,
								";
                }

                if (A_paymentType == "03")
                {
                    qPartOtchet3 = @"sum(""N30120"" + ""N30130"") Gr01,
								sum(""N30220"" - ""N30320"" + ""N30230"") Gr02,
								sum(""N30320"" + ""N30330"") Gr03,
								";
                }

                if (A_paymentType == "04")
                {
                    qPartOtchet3 = @"sum(""N30120"") Gr01,
								sum(""N30220"" - ""N30320"") Gr02,
								sum(""N30320"") Gr03,
								";
                }

                if (A_paymentType == "05")
                {
                    qPartOtchet3 = @"sum(""N30130"") Gr01,
								sum(""N30230"") Gr02,
								sum(""N30330"") Gr03,
								";
                }

                if (A_paymentType == "06")
                {
                    qPartOtchet3 = @"sum(""N30140"") Gr01,
								sum(""N30240"" - ""N30340"") Gr02,
								sum(""N30340"") Gr03,
								";
                }

                // Output columns: name_str, two NULL placeholders, okved and the three rounded
                // sums, in kod_str order. The nokved normalisation and the '1500'/'1510' rule for
                // empty OKVED are those of mo_Otrsl1_oktmo.
                query = $@"
					select o.name_str,null,null,o.okved,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round})
					from 
						(select kbk,oktmo,Kod_np,okved,status,
								{qPartOtchet3}
								(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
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
						from (
							select  
								a.""S20300"" KBK, 
								a.""S20200"" OKTMO,
								a.""S10300"" Kod_np,
								a.""S10100"" OKVED,
								a.""S10200"" status,
								a.*
							from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_OKVED) ? "" : A_OKVED == "0" ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + A_OKVED + "%' ")}
										{(string.IsNullOrEmpty(A_OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + A_OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
								) a
						group by okved,kbk,oktmo,Kod_np,status
						having kbk in ( select kbk from mo_dict.listkbk2  where  idparent in (select id from mo_dict.listkbk1  where idl in (10,13,17,20))) ) t 
					join mo_dict.okved o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str
					group by o.name_str,o.okved,o.kod_str
					order by o.kod_str
				";
            }

            #endregion

            #region Qyert Otchet5_OKTMO

            // mo_Otrsl5_OKTMO joins two per-OKVED aggregates, old and new, on kod_str. Its Gr
            // fragments use the same columns per code as mo_otrsl4_oktmo.
            if (reportName == "mo_Otrsl5_OKTMO")
            {
                var qPartOtchet3 = "";
                if (A_paymentType == "01")
                {
                    qPartOtchet3 = @"sum(""N30100"") Gr01,
								sum(""N30200"" - ""N30300"") Gr02,
								sum(""N30300"") Gr03,
								";
                }

                if (A_paymentType == "02")
                {
                    qPartOtchet3 = @"sum(""N30110"") Gr01,
								sum(""N30210"" - ""N30310"") Gr02,
								sum(""N30310"") Gr03,
								";
                }

                if (A_paymentType == "03")
                {
                    qPartOtchet3 = @"sum(""N30120"" + ""N30130"") Gr01,
								sum(""N30220"" - ""N30320"" + ""N30230"") Gr02,
								sum(""N30320"" + ""N30330"") Gr03,
								";
                }

                if (A_paymentType == "04")
                {
                    qPartOtchet3 = @"sum(""N30120"") Gr01,
								sum(""N30220"" - ""N30320"") Gr02,
								sum(""N30320"") Gr03,
								";
                }

                if (A_paymentType == "05")
                {
                    qPartOtchet3 = @"sum(""N30130"") Gr01,
								sum(""N30230"") Gr02,
								sum(""N30330"") Gr03,
								";
                }

                if (A_paymentType == "06")
                {
                    qPartOtchet3 = @"sum(""N30140"") Gr01,
								sum(""N30240"" - ""N30340"") Gr02,
								sum(""N30340"") Gr03,
								";
                }

                // Columns: name_str, two NULL placeholders, okved, old g2, new g2, their
                // difference, and new g2 as a percentage of old g2, which is 0 when old g2 is 0.
                // Old 200 and new 250 give 50 and 125. Each side right-joins the dictionary and
                // coalesces missing sums to 0, so every OKVED row exists on both sides. The WHERE
                // then drops rows where both g2 values are 0.
                query = $@"
					select old.name_str,null,null,old.okved,old.g2, new.g2, new.g2 - old.g2, case when old.g2 = 0 then 0 else (new.g2*100)/old.g2 end
					from
						(select o.name_str,o.okved,o.kod_str,ROUND(SUM(coalesce(GR01,0))/{measure},{round}) g1,ROUND(SUM(coalesce(GR02,0))/{measure},{round}) g2,ROUND(SUM(coalesce(GR03,0))/{measure},{round}) g3
					from 
						(select kbk,oktmo,Kod_np,okved,status,
							 {qPartOtchet3}
								(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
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
						from (
							select  
								a.""S20300"" KBK, 
								a.""S20200"" OKTMO,
								a.""S10300"" Kod_np,
								a.""S10100"" OKVED,
								a.""S10200"" status,
								a.*
							from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
								) a
						group by okved,kbk,oktmo,Kod_np,status) t 
					right join mo_dict.okved o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str
					group by o.name_str,o.okved,o.kod_str ) old
					join
										(select o.name_str,o.okved,o.kod_str,ROUND(SUM(coalesce(GR01,0))/{measure},{round}) g1,ROUND(SUM(coalesce(GR02,0))/{measure},{round}) g2,ROUND(SUM(coalesce(GR03,0))/{measure},{round}) g3
					from 
						(select kbk,oktmo,Kod_np,okved,status,
							 {qPartOtchet3}
								(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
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
						from (
							select  
								a.""S20300"" KBK, 
								a.""S20200"" OKTMO,
								a.""S10300"" Kod_np,
								a.""S10100"" OKVED,
								a.""S10200"" status,
								a.*
							from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
								) a
						group by okved,kbk,oktmo,Kod_np,status) t 
					right join mo_dict.okved o on t.nokved >= o.nachalo and  t.nokved<=o.konec
											and case when t.nokved = '000000' and status != '13' and kod_np != '19' then '1500'
											         when t.nokved = '000000' then '1510'
                                                else o.kod_str end = o.kod_str
					group by o.name_str,o.okved,o.kod_str) new
						on old.kod_str = new.kod_str
				where old.g2 != 0 or new.g2 != 0
				order by old.kod_str
				";
            }

            #endregion

            #region Qyert Otchet5_2_oktmo

            // mo_otrsl53_oktmo has the same KBK and OKTMO layouts and parts as mo_Otrsl2_oktmo,
            // but with three sums and the idl 10, 13, 17, 20 restriction of mo_otrsl4_oktmo.
            if (reportName == "mo_otrsl53_oktmo")
            {
                var qPartOtchet3 = "";
                // Here only code "01" subtracts the third column from Gr02; every other code takes
                // its second column as it is.
                if (A_paymentType == "01")
                {
                    qPartOtchet3 = @"sum(""N30100"") Gr01,
								sum(""N30200""  - ""N30300"") Gr02,
								sum(""N30300"") Gr03,
								";
                }

                if (A_paymentType == "02")
                {
                    qPartOtchet3 = @"sum(""N30110"") Gr01,
								sum(""N30210"") Gr02,
								sum(""N30310"") Gr03,
								";
                }

                if (A_paymentType == "03")
                {
                    qPartOtchet3 = @"sum(""N30120"" + ""N30130"") Gr01,
								sum(""N30220"" + ""N30230"") Gr02,
								sum(""N30320"" + ""N30330"") Gr03,
								";
                }

                if (A_paymentType == "04")
                {
                    qPartOtchet3 = @"sum(""N30120"") Gr01,
								sum(""N30220"") Gr02,
								sum(""N30320"") Gr03,
								";
                }

                if (A_paymentType == "05")
                {
                    qPartOtchet3 = @"sum(""N30130"") Gr01,
								sum(""N30230"") Gr02,
								sum(""N30330"") Gr03,
								";
                }

                if (A_paymentType == "06")
                {
                    qPartOtchet3 = @"sum(""N30140"") Gr01,
								sum(""N30240"") Gr02,
								sum(""N30340"") Gr03,
								";
                }

                // Wraps the grouped rows once more to set gr01 to 0 for KBKs in the listkbk2 group
                // tied to listkbk1 idl 47 with the fixed Data_End. Gr02, Gr03 and nokved pass
                // through unchanged.
                var addFielter = $@"
					(select kbk,oktmo,Kod_np,okved,status
							,case when kbk in ( select kbk from mo_dict.listkbk2 where date(Data_End) = '2079-01-01' and idparent in (select id from mo_dict.listkbk1 where idl=47)) then 0 else gr01 end gr01		
							,Gr02,Gr03,nokved
					from	(select kbk,oktmo,Kod_np,okved,status,
						      {qPartOtchet3}
								(case when coalesce(okved,'') in ('','00.00.00') then '000000' 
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
						from (
							select  
								a.""S20300"" KBK, 
								a.""S20200"" OKTMO,
								a.""S10300"" Kod_np,
								a.""S10100"" OKVED,
								a.""S10200"" status,
								a.*
							from mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(string.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")} 
										{(string.IsNullOrEmpty(A_OKTMO) ? "" : " and a.\"S20200\"='" + A_OKTMO + "' ")}
										{(string.IsNullOrEmpty(A_KBK) ? "" : " and a.\"S20300\"='" + A_KBK + "' ")}
										{(string.IsNullOrEmpty(_parKBK) ? "" : " and a.\"S20300\" in (" + _parKBK + ") ")}
										{(string.IsNullOrEmpty(_parIgonreKBK) ? "" : " and a.\"S20300\" not in (" + _parIgonreKBK + ") ")}
										{(string.IsNullOrEmpty(A_KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + A_KBKList + "') ")}
										{(string.IsNullOrEmpty(A_OKVED) ? "" : A_OKVED == "0" ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + A_OKVED + "%' ")}
										{(string.IsNullOrEmpty(A_OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + A_OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ")}
										{(string.IsNullOrEmpty(A_npCode) ? "" : " and a.\"S10300\"='" + A_npCode + "' ")}
										{(string.IsNullOrEmpty(A_npStatus) ? "" : " and a.\"S10200\" in (" + A_npStatus + ") ")}
										{(string.IsNullOrEmpty(A_KBKElementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + A_KBKElementCode + ") ")}	
								) a
						group by okved,kbk,oktmo,Kod_np,status
						having kbk in ( select kbk from mo_dict.listkbk2  where  idparent in (select id from mo_dict.listkbk1  where idl in (10,13,17,20))) ) t ) t
				";
                // Sheet 2 with the KBK layout gives per-KBK rows, an itogo-labelled total and the
                // header list, with three sums instead of eleven.
                if (reportFilter.reportParam.reportForm == ReportForm.KBK && list != 1)
                {
                    //table 1
                    if (part == 1)
                    {
                        query = $@"
							select kbk
								,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}) 
								,b.naim
							from {addFielter}  
							LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = kbk
							group by kbk,b.naim
							order by kbk,b.naim
                            ";
                    }

                    //table 2
                    if (part == 2)
                    {
                        query = $@"
                            SELECT '{itogo}'
								,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}) 
							from {addFielter}  
                            ";
                    }

                    //table header
                    if (part == 3)
                    {
                        query = @"
                            SELECT distinct concat(b.KBK,'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM 
								FROM mo_dict.KBK a RIGHT JOIN (SELECT DISTINCT kbk FROM " + addFielter + @") b ON a.KOD =b.KBK 		
								ORDER BY NAM
								";
                    }
                }

                // Covers sheet 1 for every form and sheet 2 for the OKTMO form. As in
                // mo_Otrsl2_oktmo, any other form on sheet 2 leaves the query empty.
                if (reportFilter.reportParam.reportForm == ReportForm.OKTMO || list == 1)
                {
                    if (part == 1)
                    {
                        query = $@"
							select OKTMO
								,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}) 
								,b.naim
							from {addFielter}  
							LEFT JOIN mo_dict.OKTMO b ON b.KOD = OKTMO
							group by OKTMO,b.naim
							order by OKTMO,b.naim
                            ";
                    }

                    //table 2
                    if (part == 2)
                    {
                        query = $@"
                            SELECT ' '
								,ROUND(SUM(GR01)/{measure},{round}),ROUND(SUM(GR02)/{measure},{round}),ROUND(SUM(GR03)/{measure},{round}) 
							from {addFielter}  
							LEFT JOIN mo_dict.OKTMO b ON b.KOD = OKTMO
							";
                    }

                    //table header
                    if (part == 3)
                    {
                        query = @"
                            SELECT distinct concat(b.KBK,'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM 
								FROM mo_dict.KBK a RIGHT JOIN (SELECT DISTINCT kbk FROM " + addFielter + @") b ON a.KOD =b.KBK 		
								ORDER BY NAM
								";
                    }
                }
            }

            #endregion

            // The query runs through PgSQLWorker.GetDataAsync. An unknown reportName reaches this
            // point with an empty query string.
            PgSQLWorker pgSQLWorker = new PgSQLWorker();
            try
            {
                // On success the returned table replaces the empty one created at the start.
                dt_result = await pgSQLWorker.GetDataAsync(query);

            }
            catch (Exception ex)
            {
                // The exception is passed to Logger.Error and goes no further, so the caller
                // receives the empty table and writes no rows for this part.
                Services.Logger.Error(ex);
            }

            // Returns the query result, or the empty table when the call failed.
            return dt_result;
        }
    }
}
