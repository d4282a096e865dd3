/*
 * Builds an Excel budget report from a workbook template and PostgreSQL query results.
 * GenerateReportAsync opens the template named after the report, writes the chosen filters onto
 * the parameters sheet and removes template sheets the report does not use. For each remaining
 * data sheet it asks GetReportsDataAsync for detail rows (part 1), total rows (part 2) and, in
 * combined forms, group keys (part 3). GetReportsDataAsync turns the report name, sheet number,
 * part and the shared filter object into one SQL text that splits each amount across budget levels
 * by percentage tables, then runs it. For combined forms the generator writes each group key into
 * the filter's KBK, OKTMO or OKVED field before querying and restores the originals before the
 * grand total, so the two methods communicate through that mutable filter object. Finally formulas
 * are recalculated and the workbook is written to the output path.
 */
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using MO_Cross.Services;
using MO_Cross.Entity;
using MO_Cross.Workers;

namespace MO_Cross.Workers.Report;

/// <summary>
/// Holds no state of its own; all work goes through the static GenerateReportAsync, which calls the
/// private query builder several times per sheet.
/// </summary>
internal class BudgetReportWorker
{
    /// <summary>
    /// Fills and saves one report. reportFilter supplies the template name (reportName), the output
    /// path and reportParam. reportParam is read throughout and, for combined forms, its KBK, OKTMO
    /// and OKVED fields are overwritten while groups are processed, so two concurrent runs sharing
    /// one filter object would see each other's group keys.
    /// </summary>
    public static async Task GenerateReportAsync(Entity.Report reportFilter)
    {
        // The original KBK, OKTMO and OKVED values are captured before anything changes them,
        // because the grouped branch below overwrites these fields with each group's key and puts
        // these copies back before the grand total query.
        var reportKBKOriginal = reportFilter.reportParam.KBK;
        var reportOKTMOOriginal = reportFilter.reportParam.OKTMO;
        var reportOKVEDOriginal = reportFilter.reportParam.OKVED;
        XSSFWorkbook workbook;

        // The template is looked up relative to the working directory as
        // Templates/<reportName>.xlsx; a missing template makes FileStream throw and no report is
        // produced.
        using (FileStream template_file = new FileStream("Templates" + Path.DirectorySeparatorChar + reportFilter.reportName + ".xlsx", FileMode.Open, FileAccess.Read))
        {
            // The workbook is loaded from the stream inside the using block, so the template file
            // is closed before any editing and is never written back.
            workbook = new XSSFWorkbook(template_file, false);
        };

        DateTime reportValidDate;

        // The "as of" date is the first day of the month after the chosen period. Month 5 gives
        // day 1 of month 6 of the same year; an empty month is treated as December, so the date
        // rolls over to 1 January of the following year. Year and month are parsed with
        // Convert.ToInt32, so non-numeric text throws here.
        if(String.IsNullOrEmpty(reportFilter.reportParam.month))
        {
            reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 1).AddMonths(1);
        }
        else
        {
            reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 1).AddMonths(1);
        }

        string paramsType = "";

        // The parameters sheet is found by name; its cells are addressed by zero-based row and
        // column indexes and are expected to exist in the template.
        var sheet1 = workbook.GetSheet("Параметры");

        // Date text uses the dd.MM.yyyy pattern, the same header that is repeated on every data
        // sheet below.
        sheet1.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));

        // Year and month are written as given, even when month is empty. The optional filters that
        // follow only overwrite their template cells when a value was supplied, so the template's
        // own text stays in place otherwise.
        sheet1.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);
        sheet1.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);

        if (!String.IsNullOrEmpty(reportFilter.reportParam.npStatus))
        {
            sheet1.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.paymentType))
        {
            sheet1.GetRow(3).GetCell(2).SetCellValue(reportFilter.reportParam.paymentType);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.npCode))
        {
            sheet1.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.KBK))
        {
            sheet1.GetRow(4).GetCell(2).SetCellValue(reportFilter.reportParam.KBK);
        }

        // When a KBK filter list is present it replaces whatever the single KBK value wrote into
        // the same cell, shown comma-joined; for codes A and B the cell reads "A,B".
        if (reportFilter.reportParam.KBKFilterList.Count > 0)
        {
            sheet1.GetRow(4).GetCell(2).SetCellValue(String.Join(",",reportFilter.reportParam.KBKFilterList));
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKElementCode))
        {
            sheet1.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.KBKElementCode);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKList))
        {
            sheet1.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.KBKList);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVED))
        {
            sheet1.GetRow(7).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVEDList))
        {
            sheet1.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMO))
        {
            sheet1.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMOList))
        {
            sheet1.GetRow(10).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.budget))
        {
            sheet1.GetRow(11).GetCell(2).SetCellValue(reportFilter.reportParam.budget);
        }

        if (!String.IsNullOrEmpty(reportFilter.reportParam.isNull))
        {
            sheet1.GetRow(12).GetCell(2).SetCellValue(reportFilter.reportParam.isNull);
        }

        // Maps the report form to the label printed on the parameters sheet. Each check is
        // independent; a form not listed leaves the label empty.
        if (reportFilter.reportParam.reportForm == ReportForm.OKTMO) paramsType = "ОКТМО";
        if (reportFilter.reportParam.reportForm == ReportForm.KBK) paramsType = "КБК";
        if (reportFilter.reportParam.reportForm == ReportForm.OKVED) paramsType = "ОКВЭД";
        if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO) paramsType = "КБК+ОКТМО";
        if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK) paramsType = "ОКТМО+КБК";
        if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED) paramsType = "КБК+ОКВЭД";
        if (reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK) paramsType = "ОКВЭД+КБК";
        if (reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO) paramsType = "ОКВЭД+ОКТМО";
        if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED) paramsType = "ОКТМО+ОКВЭД";

        sheet1.GetRow(13).GetCell(2).SetCellValue(paramsType);

        // Generation date comes from the local clock, unlike the "as of" date, which is derived
        // from the chosen period.
        sheet1.GetRow(14).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));
        // The unit text is written exactly as received; GetReportsDataAsync divides by 1000 only
        // when it equals "Тыс. рублей".
        sheet1.GetRow(14).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);

        // Both fonts are 8 point Arial Cyr; defaultFont is used for detail rows, boldFont for
        // totals and group headers.
        XSSFFont defaultFont = (XSSFFont)workbook.CreateFont();
        defaultFont.FontHeightInPoints = 8;
        defaultFont.FontName = "Arial Cyr";

        XSSFFont boldFont = (XSSFFont)workbook.CreateFont();
        boldFont.IsBold = true;
        boldFont.FontHeightInPoints = 8;
        boldFont.FontName = "Arial Cyr";

        // Detail-row style with dotted borders; its font and number format are assigned inside the
        // fill loops.
        ICellStyle styleMain = workbook.CreateCellStyle();

        styleMain.BorderBottom = BorderStyle.Dotted;
        styleMain.BorderTop = BorderStyle.Dotted;
        styleMain.BorderLeft = BorderStyle.Dotted;
        styleMain.BorderRight = BorderStyle.Dotted;

        // Total-row style with thin borders; the loops give it boldFont.
        ICellStyle styleSumm = workbook.CreateCellStyle();

        styleSumm.BorderBottom = BorderStyle.Thin;
        styleSumm.BorderTop = BorderStyle.Thin;
        styleSumm.BorderLeft = BorderStyle.Thin;
        styleSumm.BorderRight = BorderStyle.Thin;

        // Group header style: thin borders and bold text, applied only to the first cell of each
        // group header row.
        ICellStyle styleGroup = workbook.CreateCellStyle();

        styleGroup.BorderBottom = BorderStyle.Thin;
        styleGroup.BorderTop = BorderStyle.Thin;
        styleGroup.BorderLeft = BorderStyle.Thin;
        styleGroup.BorderRight = BorderStyle.Thin;
        styleGroup.SetFont(boldFont);

        // Number of data sheets to fill. It must match the number of sheets left after the
        // removals below, because the loop reads sheets 1 to listCount. Report names not listed
        // keep 1.
        var listCount = 1;
        if (reportFilter.reportName == "mo_bud2_15oktmo") listCount = 3;
        if (reportFilter.reportName == "mo_bud3_15oktmo") listCount = 2;
        if (reportFilter.reportName == "mo_bud4_15oktmo") listCount = 4;

        // Only the exact text "Да" enables thousands separators; any other value, including null,
        // disables them.
        bool isSep = (reportFilter.reportParam.isSeparator == "Да") ? true : false;

        // isInt is a number-format pattern, not a flag: "Да" gives "0" (no decimals), anything
        // else "0.00". It is combined below with the separator, e.g. isSep true and isInt "0.00"
        // give "#,##0.00".
        string isInt = (reportFilter.reportParam.isInteger == "Да") ? "0" : "0.00";

        // Each template contains sheets for several variants and the surplus ones are removed by
        // index from the highest down. RemoveSheetAt shifts later sheets to the left, so removing
        // in ascending order would delete the wrong sheets. Here indexes 2 to 5 go, keeping 0 and
        // 1 for listCount 1.
        if (reportFilter.reportName == "mo_bud1_15oktmo")
        {

            workbook.RemoveSheetAt(5);
            workbook.RemoveSheetAt(4);
            workbook.RemoveSheetAt(3);
            workbook.RemoveSheetAt(2);
        }

        // Removes indexes 15 down to 4, leaving 0 to 3, which matches listCount 3 for this report.
        if (reportFilter.reportName == "mo_bud2_15oktmo")
        {

            workbook.RemoveSheetAt(15);
            workbook.RemoveSheetAt(14);
            workbook.RemoveSheetAt(13);
            workbook.RemoveSheetAt(12);
            workbook.RemoveSheetAt(11);
            workbook.RemoveSheetAt(10);
            workbook.RemoveSheetAt(9);
            workbook.RemoveSheetAt(8);
            workbook.RemoveSheetAt(7);
            workbook.RemoveSheetAt(6);
            workbook.RemoveSheetAt(5);
            workbook.RemoveSheetAt(4);
        }

        // Removes indexes 10 down to 3, leaving 0 to 2 for listCount 2.
        if (reportFilter.reportName == "mo_bud3_15oktmo")
        {

            workbook.RemoveSheetAt(10);
            workbook.RemoveSheetAt(9);
            workbook.RemoveSheetAt(8);
            workbook.RemoveSheetAt(7);
            workbook.RemoveSheetAt(6);
            workbook.RemoveSheetAt(5);
            workbook.RemoveSheetAt(4);
            workbook.RemoveSheetAt(3);
        }

        // Removes indexes 20 down to 5, leaving 0 to 4 for listCount 4.
        if (reportFilter.reportName == "mo_bud4_15oktmo")
        {

            workbook.RemoveSheetAt(20);
            workbook.RemoveSheetAt(19);
            workbook.RemoveSheetAt(18);
            workbook.RemoveSheetAt(17);
            workbook.RemoveSheetAt(16);
            workbook.RemoveSheetAt(15);
            workbook.RemoveSheetAt(14);
            workbook.RemoveSheetAt(13);
            workbook.RemoveSheetAt(12);
            workbook.RemoveSheetAt(11);
            workbook.RemoveSheetAt(10);
            workbook.RemoveSheetAt(9);
            workbook.RemoveSheetAt(8);
            workbook.RemoveSheetAt(7);
            workbook.RemoveSheetAt(6);
            workbook.RemoveSheetAt(5);
        }

        // Sheet index 0 is not touched by this loop. Each sheet 1 to listCount gets its own data,
        // and listNum is passed to the query builder as the sheet number that selects which amount
        // that sheet shows.
        for (var listNum = 1; listNum <= listCount; listNum++)
        {
            var sheet = workbook.GetSheetAt(listNum);
            sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));


            // Header for the first column. Combined forms print the same pair label whichever
            // dimension groups, e.g. both KBK_OKTMO and OKTMO_KBK show "КБК/ОКТМО".
            if (reportFilter.reportParam.reportForm == ReportForm.KBK) sheet.GetRow(3).GetCell(0).SetCellValue("КБК");
            if (reportFilter.reportParam.reportForm == ReportForm.OKTMO) sheet.GetRow(3).GetCell(0).SetCellValue("ОКТМО");
            if (reportFilter.reportParam.reportForm == ReportForm.OKVED) sheet.GetRow(3).GetCell(0).SetCellValue("ОКВЭД");
            if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO) sheet.GetRow(3).GetCell(0).SetCellValue("КБК/ОКТМО");
            if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK) sheet.GetRow(3).GetCell(0).SetCellValue("КБК/ОКТМО");
            if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED) sheet.GetRow(3).GetCell(0).SetCellValue("КБК/ОКВЭД");
            if (reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK) sheet.GetRow(3).GetCell(0).SetCellValue("КБК/ОКВЭД");
            if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED) sheet.GetRow(3).GetCell(0).SetCellValue("ОКТМО/ОКВЭД");
            if (reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO) sheet.GetRow(3).GetCell(0).SetCellValue("ОКТМО/ОКВЭД");

            var MainStyle = (XSSFCellStyle)workbook.CreateCellStyle();
            MainStyle.SetFont(defaultFont);

            // Single-dimension forms produce a flat table: detail rows from part 1 followed
            // directly by the total from part 2. All combined forms take the grouped path below.
            if (reportFilter.reportParam.reportForm == ReportForm.KBK || reportFilter.reportParam.reportForm == ReportForm.OKTMO || reportFilter.reportParam.reportForm == ReportForm.OKVED)
            {
                DataTable dtReport = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);
                // The total query runs only when there are detail rows, so an empty result leaves
                // the sheet with just its template header.
                if (dtReport != null && dtReport.Rows.Count != 0)
                {
                    DataTable dtReportGroup = await GetReportsDataAsync(reportFilter.reportName, listNum, 2, reportFilter);
                    for (int i = 0; i < dtReport.Rows.Count; i++)
                    {
                        // Detail rows start at zero-based row index 9, the tenth row, so template
                        // rows 0 to 8 (title and column headers) are kept; CreateRow replaces any
                        // row already at that index.
                        IRow newRow = sheet.CreateRow(i + 9);
                        for (int j = 0; j < dtReport.Columns.Count; j++)
                        {

                            // Column 0 carries the code and gets format "0"; later columns get the
                            // amount format built from isSep and isInt, e.g. "#,##0" or "0.00".
                            if (j > 0) { styleMain.DataFormat = workbook.CreateDataFormat().GetFormat((isSep) ? "#,##" + isInt : isInt); } else { styleMain.DataFormat = workbook.CreateDataFormat().GetFormat("0"); };
                            styleMain.SetFont(defaultFont);

                            ICell newCell = newRow.CreateCell(j);
                            try
                            {
                                newCell.SetCellType(CellType.Numeric);
                                if (dtReport.Rows[i][j].ToString().Length > 16 || j == 0)
                                {
                                    newCell.SetCellValue(dtReport.Rows[i][j].ToString());
                                }
                                else
                                {
                                    newCell.SetCellValue(Convert.ToDouble(dtReport.Rows[i][j].ToString()));
                                }
                            }
                            catch
                            {
                                newCell.SetCellType(CellType.String);
                                newCell.SetCellValue(dtReport.Rows[i][j].ToString());
                            }

                            newCell.CellStyle = styleMain;

                        }

                    }

                    // Totals go right below the last written row: with three detail rows at
                    // indexes 9, 10 and 11, LastRowNum is 11 and the first total row is 12.
                    var lastRowNum = sheet.LastRowNum;

                    for (int i = 0; i < dtReportGroup.Rows.Count; i++)
                    {
                        IRow newRow = sheet.CreateRow(i + lastRowNum + 1);
                        for (int j = 0; j < dtReportGroup.Columns.Count; j++)
                        {
                            // Same format rule as the detail loop, but total cells use the bold,
                            // thin-bordered styleSumm.
                            if (j > 0) { styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat((isSep) ? "#,##" + isInt : isInt); } else { styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat("0"); };
                            styleSumm.SetFont(boldFont);
                            ICell newCell = newRow.CreateCell(j);
                            try
                            {
                                newCell.SetCellType(CellType.Numeric);
                                if (dtReportGroup.Rows[i][j].ToString().Length > 16 || j == 0)
                                {
                                    newCell.SetCellValue(dtReportGroup.Rows[i][j].ToString());
                                }
                                else
                                {
                                    newCell.SetCellValue(Convert.ToDouble(dtReportGroup.Rows[i][j].ToString()));
                                }
                            }
                            catch
                            {
                                newCell.SetCellType(CellType.String);
                                newCell.SetCellValue(dtReportGroup.Rows[i][j].ToString());
                            }

                            newCell.CellStyle = styleSumm;
                        }

                    }
                }

            }
            else
            {
                // Grouped layout: for each group a bold header row with the group key, its detail
                // rows and its subtotal rows; after all groups, one grand total. lastRowNumGroup
                // starts at 8 so the first header lands on row index 9, as in the flat layout.
                var lastRowNumGroup = 8;
                var lastRowNumSubGroup = 0;

                // Part 3 returns one row per distinct value of the grouping dimension; its first
                // column, "code-name" text, serves both as the header text and as the source of
                // the filter value.
                DataTable dtGroup = await GetReportsDataAsync(reportFilter.reportName, listNum, 3, reportFilter);
                // Группы
                
                for (int ig = 0; ig < dtGroup.Rows.Count; ig++)
                {
                    // The group's first column, passed through Prepare.prepareParamName, is
                    // written into the filter field of the grouping dimension: OKTMO for KBK_OKTMO
                    // and OKVED_OKTMO, KBK for OKTMO_KBK and OKVED_KBK, OKVED for KBK_OKVED and
                    // OKTMO_OKVED. The next two queries read that field back and so return only
                    // this group's rows.
                    if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO || reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO) reportFilter.reportParam.OKTMO = Prepare.prepareParamName(dtGroup.Rows[ig][0].ToString());
                    if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK || reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK) reportFilter.reportParam.KBK = Prepare.prepareParamName(dtGroup.Rows[ig][0].ToString());
                    if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED || reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED) reportFilter.reportParam.OKVED = Prepare.prepareParamName(dtGroup.Rows[ig][0].ToString());

                    // The header goes one row below the previous group's last row (index 9 for the
                    // first group); only cell 0 is created and styled.
                    IRow rowGroupHeader = sheet.CreateRow(lastRowNumGroup + 1);
                    rowGroupHeader.CreateCell(0).CellStyle = styleGroup;
         
                    rowGroupHeader.GetCell(0).SetCellType(CellType.String);
                    rowGroupHeader.GetCell(0).SetCellValue(dtGroup.Rows[ig][0].ToString());
                    
                    // Both queries see the modified filter. Because the grouping field now holds
                    // the key, GetReportsDataAsync labels the subtotal with a single space rather
                    // than "Итого" whenever that stored key is not empty.
                    DataTable dtReportGroup = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);
                    DataTable dtReportSumGroup = await GetReportsDataAsync(reportFilter.reportName, listNum, 2, reportFilter);
                    //Данные групп//

                    lastRowNumSubGroup = sheet.LastRowNum;

                    // Detail rows follow the header: LastRowNum is the header's index at this
                    // point, so with the header at 9 the first detail row is 10.
                    for (int i = 0; i < dtReportGroup.Rows.Count; i++)
                    {
                        IRow newRow = sheet.CreateRow(i + lastRowNumSubGroup + 1);

                        for (int j = 0; j < dtReportGroup.Columns.Count; j++)
                        {
                            if (j > 0) { styleMain.DataFormat = workbook.CreateDataFormat().GetFormat((isSep) ? "#,##" + isInt : isInt); } else { styleMain.DataFormat = workbook.CreateDataFormat().GetFormat("0"); };
                            styleMain.SetFont(defaultFont);

                            ICell newCell = newRow.CreateCell(j);
             
                            try
                            {
                                newCell.SetCellType(CellType.Numeric);
                                if (dtReportGroup.Rows[i][j].ToString().Length > 16 || j == 0)
                                {
                                    newCell.SetCellValue(dtReportGroup.Rows[i][j].ToString());
                                }
                                else
                                {
                                    newCell.SetCellValue(Convert.ToDouble(dtReportGroup.Rows[i][j].ToString()));
                                }
                            }
                            catch
                            {
                                newCell.SetCellType(CellType.String);
                                newCell.SetCellValue(dtReportGroup.Rows[i][j].ToString());
                            }

                            newCell.CellStyle = styleMain;
                        }
                    }
                        ///(ТоЛько) Промежуток под группой - итоги по группе///
                    lastRowNumSubGroup = sheet.LastRowNum;

                    // Subtotal rows follow this group's detail rows, again starting one below the
                    // current LastRowNum.
                    for (int i = 0; i < dtReportSumGroup.Rows.Count; i++)
                    {
                        IRow newRow = sheet.CreateRow(i + lastRowNumSubGroup + 1);
                        
                        for (int j = 0; j < dtReportSumGroup.Columns.Count; j++)
                        {
                            if (j > 0) { styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat((isSep) ? "#,##" + isInt : isInt); } else { styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat("0"); };
                            styleSumm.SetFont(boldFont);

                            ICell newCell = newRow.CreateCell(j);
                            try
                            {
                                newCell.SetCellType(CellType.Numeric);
                                if (dtReportSumGroup.Rows[i][j].ToString().Length > 16 || j == 0)
                                {
                                    newCell.SetCellValue(dtReportSumGroup.Rows[i][j].ToString());
                                }
                                else
                                {
                                    newCell.SetCellValue(Convert.ToDouble(dtReportSumGroup.Rows[i][j].ToString()));
                                }
                            }
                            catch
                            {
                                newCell.SetCellType(CellType.String);
                                newCell.SetCellValue(dtReportSumGroup.Rows[i][j].ToString());
                            }

                            newCell.CellStyle = styleSumm;

                        }

                    }

                    // The next group's header starts after this group's subtotal; e.g. header 9,
                    // detail rows 10 and 11, subtotal 12 puts the next header at 13.
                    lastRowNumGroup = sheet.LastRowNum;
                }
                ///Заполнение итогов///

                lastRowNumGroup = sheet.LastRowNum;

                // Restores the filter fields overwritten in the group loop, so the grand total
                // covers every group and the next sheet's group query starts from the caller's
                // values. When the caller left the grouping field empty, the total row is labelled
                // "Итого".
                reportFilter.reportParam.KBK = reportKBKOriginal;
                reportFilter.reportParam.OKTMO = reportOKTMOOriginal;
                reportFilter.reportParam.OKVED = reportOKVEDOriginal;

                // The grand total is written below the last row of the final group, using the
                // restored filter.
                DataTable dtReportGroupSum = await GetReportsDataAsync(reportFilter.reportName, listNum, 2, reportFilter);
                for (int i = 0; i < dtReportGroupSum.Rows.Count; i++)
                {
                    IRow newRow = sheet.CreateRow(i + lastRowNumGroup + 1);
                    for (int j = 0; j < dtReportGroupSum.Columns.Count; j++)
                    {

                        // Each grand-total cell gets a freshly created style with bold font
                        // instead of the shared styleSumm, so these cells carry no borders.
                        ICellStyle newStyle = workbook.CreateCellStyle();

                        if (j > 0) { newStyle.DataFormat = workbook.CreateDataFormat().GetFormat((isSep) ? "#,##" + isInt : isInt); } else { newStyle.DataFormat = workbook.CreateDataFormat().GetFormat("0"); };
                        newStyle.SetFont(boldFont);

                        ICell newCell = newRow.CreateCell(j);
                        try
                        {
                            newCell.SetCellType(CellType.Numeric);
                            if (dtReportGroupSum.Rows[i][j].ToString().Length > 16 || j == 0)
                            {
                                newCell.SetCellValue(dtReportGroupSum.Rows[i][j].ToString());
                            }
                            else
                            {
                                newCell.SetCellValue(Convert.ToDouble(dtReportGroupSum.Rows[i][j].ToString()));
                            }
                        }
                        catch
                        {
                            newCell.SetCellType(CellType.String);
                            newCell.SetCellValue(dtReportGroupSum.Rows[i][j].ToString());
                        }

                        newCell.CellStyle = newStyle;
                    }


                }
            }
        }

        // Recalculates every formula so template formulas that reference the filled cells store
        // up-to-date cached values in the saved file.
        new XSSFFormulaEvaluator(workbook).EvaluateAll();

        string outputPath = reportFilter.outputPath;
        if (!File.Exists(outputPath)) File.Delete(outputPath);
        
        // FileMode.Create creates the file or truncates an existing one, so the result replaces
        // any previous report at that path.
        using (var reportFile = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
        {
            workbook.Write(reportFile, false);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds and runs one SQL query for a report sheet. reportName picks the query template, list
    /// the sheet and so the amount column, and part what to return: 1 detail rows keyed by the
    /// form's first dimension with names, 2 a single total row, 3 the distinct group keys for
    /// combined forms. Filters come from reportFilter.reportParam, including fields the caller may
    /// have temporarily replaced with a group key.
    /// </summary>
    private static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter)
    {
        // Returned unchanged when the query throws, so the caller then gets an empty table with no
        // columns rather than an exception.
        DataTable dt_result = new DataTable();


        string fullQuery = "";
        // Text filters have single quotes doubled before they are spliced into SQL literals, e.g.
        // O'K becomes O''K. The ?. keeps a null result null, and null or empty filters add no
        // condition.
        string KBKvar = Prepare.prepareParamName(reportFilter.reportParam.KBK)?.Replace("'", "''");
        string OKTMOvar = Prepare.prepareParamName(reportFilter.reportParam.OKTMO)?.Replace("'", "''");
        // OKVED filters: a single code "0" matches S10100 exactly, any other code is a prefix
        // match with LIKE. OKVEDList keeps rows whose S10100 with dots removed lies between
        // nachalo and konec of that entry in mo_dict.okved.
        string OKVEDvar = Prepare.prepareOkvedCode(reportFilter.reportParam.OKVED)?.Replace("'", "''");
        string OKVEDList = Prepare.prepareParamName(reportFilter.reportParam.OKVEDList)?.Replace("'", "''");

        // Only the first two characters of paymentType are used as the payment code ("01" to
        // "06"), which selects the amount columns summed in each report branch; an empty
        // paymentType gives no code.
        string sPItype = String.IsNullOrEmpty(reportFilter.reportParam.paymentType) ? "" : reportFilter.reportParam.paymentType.Substring(0,2);
        // KBKList limits KBK codes to those listed under that parent id in mo_dict.listkbk2.
        string KBKList = Prepare.prepareParamName(reportFilter.reportParam.KBKList)?.Replace("'", "''");
        // KBKElement is compared against characters 12 and 13 of the KBK code (SQL SUBSTRING
        // positions are 1-based) in each report's filter list.
        string KBKElement = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);
        // Like paymentType, only the first two characters of npCode are used; they are matched
        // against S10300.
        string NPtype = String.IsNullOrEmpty(reportFilter.reportParam.npCode) ? "" : reportFilter.reportParam.npCode.Substring(0,2).Replace("'", "''");
        string NPstatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);
        // Amounts are divided by units and rounded to round digits in colType; e.g. 1234567.891
        // with "Тыс. рублей" and isInteger not "Да" becomes ROUND(1234567.891/1000,2) = 1234.57.
        int units = (reportFilter.reportParam.measureUnit == "Тыс. рублей") ? 1000 : 1;
        int round = (reportFilter.reportParam.isInteger == "Да") ? 0 : 2;
        bool remNull = (reportFilter.reportParam.isNull == "Да") ? true : false;

        // Label for total rows. It is "Итого" only for a combined form whose grouping field is
        // empty: OKTMO for KBK_OKTMO and OKVED_OKTMO, KBK for OKTMO_KBK and OKVED_KBK, OKVED for
        // KBK_OKVED and OKTMO_OKVED. In practice that is the grand total without a caller filter;
        // subtotals inside a group and every single-dimension form get a single space. The label
        // is inserted as a SQL string literal in part 2.
        string itogName = ((reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO && String.IsNullOrEmpty(reportFilter.reportParam.OKTMO) || 
            reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO && String.IsNullOrEmpty(reportFilter.reportParam.OKTMO)) ||
            (reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK && String.IsNullOrEmpty(reportFilter.reportParam.KBK) ||
            reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK && String.IsNullOrEmpty(reportFilter.reportParam.KBK)) ||
            (reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED && String.IsNullOrEmpty(reportFilter.reportParam.OKVED) ||
            reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED && String.IsNullOrEmpty(reportFilter.reportParam.OKVED)) )? "Итого" : " ";

        string KBKFilter = "";

        // Builds a quoted, comma-separated list for SQL IN: for elements A and B'C the loop yields
        // 'A','B''C', and Substring cuts the trailing comma. An empty list leaves the string empty
        // and no IN clause is added.
        if (reportFilter.reportParam.KBKFilterList.Count > 0)
        {
            foreach (string kbkElement in reportFilter.reportParam.KBKFilterList)
            {
                KBKFilter = KBKFilter + "'" + kbkElement?.Replace("'", "''") + "',";
            }
            KBKFilter = KBKFilter.Substring(0,KBKFilter.Length - 1);
        }

        string IgnoreKBKFilter = "";

        // Same construction for codes to exclude; it is used as a NOT IN condition on S20300.
        if (reportFilter.reportParam.IgnoreKBKFilterList.Count > 0)
        {
            foreach (string kbkElement in reportFilter.reportParam.IgnoreKBKFilterList)
            {
                IgnoreKBKFilter = IgnoreKBKFilter + "'" + kbkElement?.Replace("'", "''") + "',";
            }
            IgnoreKBKFilter = IgnoreKBKFilter.Substring(0,IgnoreKBKFilter.Length - 1);
        }

        #region Основная выборка

        // Each report branch below fills the same strings: sqlQueryJoin (source rows),
        // ReportCondition (keeps rows with a non-zero budget share), TypeCondition (amount sums by
        // payment code), sqlQuery (a derived table of amounts split by budget per KBK, OKVED and
        // OKTMO) and colType (the rounded output columns). The form-specific blocks afterwards
        // wrap them into fullQuery.
        string sqlQuery = "";

        string sqlQueryJoin = "";
        string ReportCondition = "";
        string TypeCondition = "";

        string colType = "";

        if (reportName == "mo_bud1_15oktmo")
        {
            // Every report reads the same source, mo_data.bc_kls, joined to mo_data.file_info so
            // that only files of the chosen year, and month when given, are included.
            sqlQueryJoin = @" (select * from mo_data.bc_kls) ";

            // ReportCondition is applied in the outer SELECT, so rows whose listed budget shares
            // are all zero are dropped from details, totals and group keys alike.
            ReportCondition = " WHERE (b_fed<>0 OR b_sub_itogo<>0 OR b_reg<>0 OR b_m_itogo<>0 OR b_m_mr<>0 OR b_m_go<>0 OR b_m_gd<>0 OR b_m_vr<>0 OR b_m_p<>0 OR b_m_ps<>0 OR b_m_dop<>0 OR b_fond_itogo<>0 OR b_ffoms<>0 OR b_fss<>0 OR b_pfr<>0 OR b_per<>0)   ";

            // The payment code chooses which columns are summed into NachUd: "01" the N30100
            // column, "03" the sum of N30120 and N30130, the others a single column. Only codes 01
            // to 06 set TypeCondition; for any other prefix it stays empty.
            if (sPItype == "01") TypeCondition = "  sum(\"N30100\") AS NachUd, ";
            if (sPItype == "02") TypeCondition = "  sum(((\"N30110\"))) AS NachUd, ";
            if (sPItype == "03") TypeCondition = "  sum((0 + (\"N30120\") + (\"N30130\"))) AS NachUd, ";
            if (sPItype == "04") TypeCondition = "  sum(((\"N30120\"))) AS NachUd, ";
            if (sPItype == "05") TypeCondition = "  sum(((\"N30130\"))) AS NachUd, ";
            if (sPItype == "06") TypeCondition = " sum(((\"N30140\"))) AS NachUd, ";

            // innerQuery aggregates the filtered source rows per KBK code (S20300), S10100 and
            // OKTMO and tags each group by which percentage tables have an entry for the chosen
            // year: regional (by code and OKTMO) and federal gives 'FKB', regional only 'OKA',
            // federal only 'KDB', neither 'NET'. A missing S20200 becomes '--------', so such rows
            // still group together under one OKTMO.
            string innerQuery = $@"
								(SELECT ""S20300"",""S10100"",oktmo, 
										 {TypeCondition}
										 CASE WHEN 
											0 NOT IN (select count(*) as ex1 from mo_dict.reg_budget as b1 where ""S20300"" = b1.kod and oktmo = b1.oktmo and b1.year = {reportFilter.reportParam.year} ) 
										 THEN 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b7 where ""S20300"" = b7.kod and b7.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'FKB' 
											ELSE 
											  'OKA'  
											END  
										 ELSE 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b2 where ""S20300"" = b2.kod and b2.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'KDB' 
											ELSE 
											   'NET' 
											END 
										 END as OKA_KDB_NET    
										 FROM  (
											SELECT coalesce(a.""S20200"",'--------') as OKTMO,a.""S10100"",a.""S10200"",a.""S10300"",a.""S20200"",a.""S20300"", a.""N30100"", a.""N30200"", a.""N30300"", a.""N30110"" AS ""N30110"", a.""N30120"" AS ""N30120"", a.""N30130"" AS ""N30130"", a.""N30140"" AS ""N30140"", a.""N30210"" AS ""N30210"", a.""N30220"" AS ""N30220"", a.""N30230"" AS ""N30230"", a.""N30240"" AS ""N30240"", a.""N30310"" AS ""N30310"", a.""N30320"" AS ""N30320"", a.""N30330"" AS ""N30330"", a.""N30340"" AS ""N30340"" 
											FROM  {sqlQueryJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ") } 
												{(String.IsNullOrEmpty(OKTMOvar) ? "" : " and a.\"S20200\"='" + OKTMOvar + "' ")}
												{(String.IsNullOrEmpty(KBKvar) ? "" : " and a.\"S20300\"='" + KBKvar + "' ")}
												{(String.IsNullOrEmpty(KBKFilter) ? "" : " and a.\"S20300\" in (" + KBKFilter + ") ")}
                                                {(String.IsNullOrEmpty(IgnoreKBKFilter) ? "" : " and a.\"S20300\" not in (" + IgnoreKBKFilter + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(OKVEDvar) ? "" : (OKVEDvar == "0") ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + OKVEDvar + "%' ")}
												{(String.IsNullOrEmpty(OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ") }
												{(String.IsNullOrEmpty(NPtype) ? "" : " and a.\"S10300\"='" + NPtype + "' ")}
												{(String.IsNullOrEmpty(NPstatus) ? "" : " and a.\"S10200\" in (" + NPstatus + ") ")}
												{(String.IsNullOrEmpty(KBKElement) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElement + ") ")}

											) t 
										GROUP BY ""S20300"",""S10100"",oktmo ) j";

            // sqlQuery splits each amount by the tag. 'KDB' rows take all shares from fed_budget;
            // 'OKA' rows take regional and municipal shares from reg_budget with federal and fund
            // columns NULL; 'FKB' rows add the percentages of both tables; 'NET' rows keep only
            // the amount. Each share is percentage times amount divided by 100, e.g. amount 1000
            // with fed_bud 40 gives b_fed 400. UNION merges the branches, dropping exact duplicate
            // rows, before the sums per KBK, S10100 and OKTMO.
            sqlQuery = $@"
						(SELECT ""S20300"",""S10100"",OKTMO, SUM(Summa_all_Raschet) as Summa_all_Raschet, 
						 SUM(b_fed) as b_fed,SUM(b_sub_itogo) as b_sub_itogo,SUM(b_reg) as b_reg,SUM(b_m_itogo) as b_m_itogo,SUM(b_m_mr) as b_m_mr, 
						 SUM(b_m_go) as b_m_go,SUM(b_m_gd) as b_m_gd,SUM(b_m_vr) as b_m_vr,SUM(b_m_p) as b_m_p,SUM(b_m_ps) as b_m_ps,SUM(b_m_dop) as b_m_dop, 
						 SUM(b_fond_itogo) as b_fond_itogo,SUM(b_ffoms) as b_ffoms,SUM(b_tfoms) as b_tfoms,SUM(b_fss) as b_fss,SUM(b_pfr) as b_pfr,SUM(b_per) as b_per 
						FROM (
								SELECT ""S20300"",""S10100"",OKTMO, SUM(Summa_all_Raschet) as Summa_all_Raschet, 
								 SUM(b_fed) as b_fed,SUM(b_sub_itogo) as b_sub_itogo,SUM(b_reg) as b_reg,SUM(b_m_itogo) as b_m_itogo,SUM(b_m_mr) as b_m_mr, 
								 SUM(b_m_go) as b_m_go,SUM(b_m_gd) as b_m_gd,SUM(b_m_vr) as b_m_vr,SUM(b_m_p) as b_m_p,SUM(b_m_ps) as b_m_ps,SUM(b_m_dop) as b_m_dop, 
								 SUM(b_fond_itogo) as b_fond_itogo,SUM(b_ffoms) as b_ffoms,SUM(b_tfoms) as b_tfoms,SUM(b_fss) as b_fss,SUM(b_pfr) as b_pfr,SUM(b_per) as b_per 
								 FROM (
											SELECT OKA_KDB_NET,""S20300"",""S10100"",OKTMO,NachUd AS Summa_all_Raschet, 
												 b2.fed_bud*NachUd/100 as b_fed, 
												 (b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*NachUd/100 as b_sub_itogo, 
												 b2.reg_bud*NachUd/100 as b_reg, 
												 (b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*NachUd/100 as b_m_itogo, 
												 b2.bud_m_mr*NachUd/100 as b_m_mr,b2.bud_m_go*NachUd/100 as b_m_go,b2.bud_m_gd*NachUd/100 as b_m_gd,b2.bud_m_vr*NachUd/100 as b_m_vr, 
												 b2.bud_m_p*NachUd/100 as b_m_p,b2.bud_m_ps*NachUd/100 as b_m_ps,b2.bud_m_dop*NachUd/100 as b_m_dop, 
												 (b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*NachUd/100 as b_fond_itogo, 
												 b2.bud_ffoms*NachUd/100 as b_ffoms,b2.bud_tfoms*NachUd/100 as b_tfoms,b2.bud_fss*NachUd/100 as b_fss,b2.bud_pfr*NachUd/100 as b_pfr,0 as b_per 
											 FROM {innerQuery},mo_dict.fed_budget as b2 
											 WHERE ""S20300"" = b2.kod AND NachUd <> 0  AND OKA_KDB_NET='KDB' and b2.year = {reportFilter.reportParam.year} 
   
										UNION 
 
											 SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.NachUd, 
												 NULL as b_fed, 
												 (b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud)*NachUd/100 as b_sub_itogo, 
												 b1.reg_bud*NachUd/100 as b_reg, 
												 (b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop)*NachUd/100 as b_m_itogo, 
												 b1.bud_m_mr*NachUd/100 as b_m_mr,b1.bud_m_go*NachUd/100 as b_m_go,b1.bud_m_gd*NachUd/100 as b_m_gd,b1.bud_m_vr*NachUd/100 as b_m_vr, 
												 b1.bud_m_p*NachUd/100 as b_m_p,b1.bud_m_ps*NachUd/100 as b_m_ps,b1.bud_m_dop*NachUd/100 as b_m_dop, 
												 NULL as b_fond_itogo, 
												 NULL as b_ffoms,NULL as b_tfoms,NULL as b_fss,NULL as b_pfr,NULL as b_per 
											 FROM {innerQuery} ,mo_dict.reg_budget as b1 
											 WHERE j.""S20300"" = b1.kod and j.oktmo=b1.oktmo AND j.NachUd <> 0 AND j.OKA_KDB_NET='OKA' and b1.year = {reportFilter.reportParam.year} 
   
										UNION 
   
											 SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.NachUd, 
												  b2.fed_bud*j.NachUd/100 as b_fed, 
												 (b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*j.NachUd/100 as b_sub_itogo, 
												 (b2.reg_bud+b1.reg_bud)*j.NachUd/100 as b_reg, 
												 (b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*j.NachUd/100 as b_m_itogo, 
												 (b2.bud_m_mr+b1.bud_m_mr)*NachUd/100 as b_m_mr,(b2.bud_m_go+b1.bud_m_go)*j.NachUd/100 as b_m_go, 
												 (b2.bud_m_gd+b1.bud_m_gd)*j.NachUd/100 as b_m_gd,(b2.bud_m_vr+b1.bud_m_vr)*j.NachUd/100 as b_m_vr, 
												 (b2.bud_m_p+b1.bud_m_p)*j.NachUd/100 as b_m_p,(b2.bud_m_ps+b1.bud_m_ps)*j.NachUd/100 as b_m_ps, 
												 (b2.bud_m_dop+b1.bud_m_dop)*j.NachUd/100 as b_m_dop, 
												 (b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*j.NachUd/100 as b_fond_itogo, 
											 b2.bud_ffoms*j.NachUd/100 as b_ffoms,b2.bud_tfoms*j.NachUd/100 as b_tfoms,b2.bud_fss*j.NachUd/100 as b_fss,b2.bud_pfr*j.NachUd/100 as b_pfr,0 as b_per 
											 FROM {innerQuery} ,mo_dict.reg_budget as b1,mo_dict.fed_budget as b2 
											 WHERE j.""S20300"" = b2.kod and j.""S20300"" = b1.kod and j.oktmo = b1.oktmo AND j.NachUd <> 0 AND j.OKA_KDB_NET='FKB' 
                                                 and b1.year = {reportFilter.reportParam.year} and b2.year = {reportFilter.reportParam.year}
   
										UNION 
 
											 SELECT OKA_KDB_NET,""S20300"",""S10100"",OKTMO, NachUd, 
											 NULL as b_fed,NULL as b_sub_itogo,NULL as b_reg,NULL  as b_m_itogo,NULL as b_m_mr,NULL as b_m_go,NULL as b_m_gd,NULL as b_m_vr,NULL as b_m_p,NULL as b_m_ps,NULL as b_m_dop, 
											 NULL as b_fond_itogo,NULL as b_ffoms,NULL as b_tfoms,NULL as b_fss,NULL as b_pfr,NULL as b_per 
											 FROM {innerQuery} 
											 WHERE OKA_KDB_NET = 'NET' AND NachUd <> 0 
								) t 
								 GROUP BY ""S20300"",""S10100"",OKTMO ) t
						GROUP BY ""S20300"",""S10100"",OKTMO) t
                            ";

            // colType lists 17 output amounts, each summed, divided by units and rounded. The
            // sheet layout relies on this order: the key sits in column 0 and the amounts in the
            // following columns.
            colType = $"ROUND(SUM(Summa_all_Raschet)/{units},{round}) as Summa_all_Raschet,ROUND(SUM(b_fed)/{units},{round}) as b_fed,ROUND(SUM(b_sub_itogo)/{units},{round}) as b_sub_itogo,ROUND(SUM(b_reg)/{units},{round}) as b_reg,ROUND(SUM(b_m_itogo)/{units},{round}) as b_m_itogo,ROUND(SUM(b_m_mr)/{units},{round}) as b_m_mr,ROUND(SUM(b_m_go)/{units},{round}) as b_m_go,ROUND(SUM(b_m_gd)/{units},{round}) as b_m_gd,ROUND(SUM(b_m_vr)/{units},{round}) as b_m_vr,ROUND(SUM(b_m_p)/{units},{round}) as b_m_p,ROUND(SUM(b_m_ps)/{units},{round}) as b_m_ps,ROUND(SUM(b_m_dop)/{units},{round}) as b_m_dop,ROUND(SUM(b_fond_itogo)/{units},{round}) as b_fond_itogo,ROUND(SUM(b_ffoms)/{units},{round}) as b_ffoms,ROUND(SUM(b_fss)/{units},{round}) as b_fss,ROUND(SUM(b_pfr)/{units},{round}) as b_pfr,ROUND(SUM(b_per)/{units},{round}) as b_per";

        }

        // The sheet number picks the amount per row: sheet 1 uses Postup minus Vozmeschno, sheet 2
        // Postup, sheet 3 Vozmeschno, any other value Postup. The expression becomes NachUd in
        // innerQuery's outer SELECT, so the split logic below stays the same as in the first
        // report.
        if (reportName == "mo_bud2_15oktmo")
        {
            string postup = "Postup";

            if (list == 1) postup = "Postup - Vozmeschno";
            if (list == 2) postup = "Postup";
            if (list == 3) postup = "Vozmeschno";

            sqlQueryJoin = " (select * from mo_data.bc_kls) ";

            ReportCondition = " WHERE (b_fed<>0 OR b_sub_itogo<>0 OR b_reg<>0 OR b_m_itogo<>0 OR b_m_mr<>0 OR b_m_go<>0 OR b_m_gd<>0 OR b_m_vr<>0 OR b_m_p<>0 OR b_m_ps<>0 OR b_m_dop<>0 OR b_fond_itogo<>0 OR b_ffoms<>0 OR b_fss<>0 OR b_pfr<>0 OR b_per<>0) ";

            // Each payment code sums the matching N302x0 columns into Postup and N303x0 columns
            // into Vozmeschno; "01" adds all four of each, "03" the 20 and 30 columns of each.
            if (sPItype == "01")
            {
                TypeCondition = @"  sum((0 + (""N30310"") + (""N30320"") + (""N30330"") + (""N30340""))) as Vozmeschno, 
									sum((0 + (""N30210"") + (""N30220"") + (""N30230"") + (""N30240""))) AS Postup,
								";
            }
            if (sPItype == "02")
            {
                TypeCondition = @"  sum(((""N30310""))) as Vozmeschno, 
									sum(((""N30210""))) AS Postup,
								";
            }
            if (sPItype == "03")
            {
                TypeCondition = @"  sum((0 + (""N30320"") + (""N30330""))) as Vozmeschno, 
									sum((0 + (""N30220"") + (""N30230""))) AS Postup,
								";
            }
            if (sPItype == "04")
            {
                TypeCondition = @"  sum(((""N30320""))) as Vozmeschno, 
									sum(((""N30220""))) AS Postup,
								";
            }
            if (sPItype == "05")
            {
                TypeCondition = @"  sum(((""N30330""))) as Vozmeschno, 
									sum(((""N30230""))) AS Postup, 
								";
            }
            if (sPItype == "06")
            {
                TypeCondition = @"  sum(((""N30340""))) as Vozmeschno, 
									sum(((""N30240""))) AS Postup,
								";
            }

            // Unlike the first report, innerQuery selects a.* from the source and wraps the tagged
            // sums in an extra SELECT, aliased j, that computes NachUd from the chosen expression.
            string innerQuery = $@"
					(SELECT OKA_KDB_NET, ""S20300"",""S10100"",OKTMO,({postup}) AS NachUd 
						FROM
								(SELECT ""S20300"",""S10100"",OKTMO, 
										 {TypeCondition}
										 CASE WHEN 
											0 NOT IN (select count(*) as ex1 from mo_dict.reg_budget as b1 where ""S20300"" = b1.kod and oktmo = b1.oktmo and b1.year = {reportFilter.reportParam.year} ) 
										 THEN 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b7 where ""S20300"" = b7.kod and b7.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'FKB' 
											ELSE 
											  'OKA'  
											END  
										 ELSE 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b2 where ""S20300"" = b2.kod and b2.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'KDB' 
											ELSE 
											   'NET' 
											END 
										 END as OKA_KDB_NET  
										 FROM  (
											SELECT coalesce(a.""S20200"",'--------') as OKTMO,a.*
											FROM  {sqlQueryJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ") } 
												{(String.IsNullOrEmpty(OKTMOvar) ? "" : " and a.\"S20200\"='" + OKTMOvar + "' ")}
												{(String.IsNullOrEmpty(KBKvar) ? "" : " and a.\"S20300\"='" + KBKvar + "' ")}
												{(String.IsNullOrEmpty(KBKFilter) ? "" : " and a.\"S20300\" in (" + KBKFilter + ") ")}
                                                {(String.IsNullOrEmpty(IgnoreKBKFilter) ? "" : " and a.\"S20300\" not in (" + IgnoreKBKFilter + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(OKVEDvar) ? "" : (OKVEDvar == "0") ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + OKVEDvar + "%' ")}
												{(String.IsNullOrEmpty(OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ") }
												{(String.IsNullOrEmpty(NPtype) ? "" : " and a.\"S10300\"='" + NPtype + "' ")}
												{(String.IsNullOrEmpty(NPstatus) ? "" : " and a.\"S10200\" in (" + NPstatus + ") ")}
												{(String.IsNullOrEmpty(KBKElement) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElement + ") ")}

											) t 
										GROUP BY ""S20300"",""S10100"",oktmo ) t ) j";

            // Same four-way split by tag as in the first report, but with a single grouping level
            // over the united branches.
            sqlQuery = $@"
						(SELECT  ""S20300"",""S10100"",OKTMO, SUM(Summa_all_Raschet) as Summa_all_Raschet, 
								SUM(b_fed) as b_fed,SUM(b_sub_itogo) as b_sub_itogo,SUM(b_reg) as b_reg,SUM(b_m_itogo) as b_m_itogo,SUM(b_m_mr) as b_m_mr,SUM(b_m_go) as b_m_go, 
								SUM(b_m_gd) as b_m_gd,SUM(b_m_vr) as b_m_vr,SUM(b_m_p) as b_m_p,SUM(b_m_ps) as b_m_ps,SUM(b_m_dop) as b_m_dop, 
								SUM(b_fond_itogo) as b_fond_itogo,SUM(b_ffoms) as b_ffoms,SUM(b_fss) as b_fss,SUM(b_pfr) as b_pfr,SUM(b_per) as b_per 
						FROM (
											SELECT OKA_KDB_NET, ""S20300"",""S10100"",OKTMO,NachUd AS Summa_all_Raschet, 
													 b2.fed_bud*NachUd/100 as b_fed, 
													 (b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*NachUd/100 as b_sub_itogo, 
													 b2.reg_bud*NachUd/100 as b_reg, 
													 (b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*NachUd/100 as b_m_itogo, 
													 b2.bud_m_mr*NachUd/100 as b_m_mr,b2.bud_m_go*NachUd/100 as b_m_go,b2.bud_m_gd*NachUd/100 as b_m_gd,b2.bud_m_vr*NachUd/100 as b_m_vr, 
													 b2.bud_m_p*NachUd/100 as b_m_p,b2.bud_m_ps*NachUd/100 as b_m_ps,b2.bud_m_dop*NachUd/100 as b_m_dop, 
													 (b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*NachUd/100 as b_fond_itogo, 
													 b2.bud_ffoms*NachUd/100 as b_ffoms,b2.bud_tfoms*NachUd/100 as b_tfoms,b2.bud_fss*NachUd/100 as b_fss,b2.bud_pfr*NachUd/100 as b_pfr,0 as b_per 
												FROM {innerQuery},mo_dict.fed_budget as b2
												WHERE j.""S20300"" =b2.kod AND NachUd <> 0 AND  OKA_KDB_NET='KDB' and b2.year = {reportFilter.reportParam.year}
   
											UNION 
 
										  SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.NachUd, 
													b2.fed_bud*j.NachUd/100 as b_fed, 
													(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*j.NachUd/100 as b_sub_itogo, 
													(b2.reg_bud+b1.reg_bud)*j.NachUd/100 as b_reg, 
													(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*j.NachUd/100 as b_m_itogo, 
													(b2.bud_m_mr+b1.bud_m_mr)*NachUd/100 as b_m_mr,(b2.bud_m_go+b1.bud_m_go)*j.NachUd/100 as b_m_go, 
													(b2.bud_m_gd+b1.bud_m_gd)*j.NachUd/100 as b_m_gd,(b2.bud_m_vr+b1.bud_m_vr)*j.NachUd/100 as b_m_vr, 
													(b2.bud_m_p+b1.bud_m_p)*j.NachUd/100 as b_m_p,(b2.bud_m_ps+b1.bud_m_ps)*j.NachUd/100 as b_m_ps, 
													(b2.bud_m_dop+b1.bud_m_dop)*j.NachUd/100 as b_m_dop, 
													(b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*j.NachUd/100 as b_fond_itogo, 
												b2.bud_ffoms*j.NachUd/100 as b_ffoms,b2.bud_tfoms*j.NachUd/100 as b_tfoms,b2.bud_fss*j.NachUd/100 as b_fss,b2.bud_pfr*j.NachUd/100 as b_pfr,0 as b_per 
												FROM {innerQuery},mo_dict.reg_budget as b1,mo_dict.fed_budget as b2 
												WHERE j.""S20300"" =b1.kod and j.oktmo =b1.oktmo AND j.NachUd <> 0 AND ""S20300"" =b2.kod AND NachUd <> 0 AND  j.OKA_KDB_NET='FKB' 
                                                    and b1.year = {reportFilter.reportParam.year} and b2.year = {reportFilter.reportParam.year}
   
										  UNION 
   				 
										  SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.NachUd, 
													NULL as b_fed, 
													(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud)*NachUd/100 as b_sub_itogo, 
													b1.reg_bud*NachUd/100 as b_reg, 
													(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop)*NachUd/100 as b_m_itogo, 
													b1.bud_m_mr*NachUd/100 as b_m_mr,b1.bud_m_go*NachUd/100 as b_m_go,b1.bud_m_gd*NachUd/100 as b_m_gd,b1.bud_m_vr*NachUd/100 as b_m_vr, 
													b1.bud_m_p*NachUd/100 as b_m_p,b1.bud_m_ps*NachUd/100 as b_m_ps,b1.bud_m_dop*NachUd/100 as b_m_dop, 
													NULL as b_fond_itogo, 
													NULL as b_ffoms,NULL as b_tfoms,NULL as b_fss,NULL as b_pfr,NULL as b_per 
												FROM {innerQuery},mo_dict.reg_budget as  b1 
												WHERE j.""S20300"" =b1.kod and j.oktmo  =b1.oktmo AND j.NachUd <> 0 AND  j.OKA_KDB_NET='OKA' and b1.year = {reportFilter.reportParam.year}
    
 											UNION 
 
											SELECT OKA_KDB_NET,""S20300"",""S10100"",OKTMO, NachUd, 
												NULL as b_fed,NULL as b_sub_itogo,NULL as b_reg,NULL  as b_m_itogo,NULL as b_m_mr,NULL as b_m_go,NULL as b_m_gd,NULL as b_m_vr,NULL as b_m_p,NULL as b_m_ps,NULL as b_m_dop, 
												NULL as b_fond_itogo,NULL as b_ffoms,NULL as b_tfoms,NULL as b_fss,NULL as b_pfr,NULL as b_per
											FROM {innerQuery}   
											WHERE OKA_KDB_NET ='NET' AND NachUd <> 0
								) t 
							GROUP BY ""S20300"",""S10100"",OKTMO ) t 
                            ";

            colType = $"ROUND(SUM(Summa_all_Raschet)/{units},{round}) as Summa_all_Raschet,ROUND(SUM(b_fed)/{units},{round}) as b_fed,ROUND(SUM(b_sub_itogo)/{units},{round}) as b_sub_itogo,ROUND(SUM(b_reg)/{units},{round}) as b_reg,ROUND(SUM(b_m_itogo)/{units},{round}) as b_m_itogo,ROUND(SUM(b_m_mr)/{units},{round}) as b_m_mr,ROUND(SUM(b_m_go)/{units},{round}) as b_m_go,ROUND(SUM(b_m_gd)/{units},{round}) as b_m_gd,ROUND(SUM(b_m_vr)/{units},{round}) as b_m_vr,ROUND(SUM(b_m_p)/{units},{round}) as b_m_p,ROUND(SUM(b_m_ps)/{units},{round}) as b_m_ps,ROUND(SUM(b_m_dop)/{units},{round}) as b_m_dop,ROUND(SUM(b_fond_itogo)/{units},{round}) as b_fond_itogo,ROUND(SUM(b_ffoms)/{units},{round}) as b_ffoms,ROUND(SUM(b_fss)/{units},{round}) as b_fss,ROUND(SUM(b_pfr)/{units},{round}) as b_pfr,ROUND(SUM(b_per)/{units},{round}) as b_per";

        }

        // Sheet 1 splits the nedoim sum and sheet 2 the pereplat sum; nedoimVar is the column name
        // spliced into every share expression below. Other sheet numbers leave the literal 1.
        if (reportName == "mo_bud3_15oktmo")
        {
            string nedoimVar = "1";

            if (list == 1) nedoimVar = "nedoim";
            if (list == 2) nedoimVar = "pereplat";

            sqlQueryJoin = " (select * from mo_data.bc_kls) ";

            ReportCondition = " WHERE (b_fed<>0 OR b_sub_itogo<>0 OR b_reg<>0 OR b_m_itogo<>0 OR b_m_mr<>0 OR b_m_go<>0 OR b_m_gd<>0 OR b_m_vr<>0 OR b_m_p<>0 OR b_m_ps<>0 OR b_m_dop<>0 OR b_fond_itogo<>0 OR b_ffoms<>0 OR b_fss<>0 OR b_pfr<>0 OR b_per<>0)   ";

            // Code "06" has no nedoim column and sums the constant 0, so every branch's non-zero
            // test excludes all rows and sheet 1 comes out empty for that code.
            if (sPItype == "01")
            {
                TypeCondition = @"  
							sum((0 + (""N40200"") + (""N40300"") + (""N40400"") + (0))) AS nedoim,
							sum((0 + (""N50100"") + (""N50200"") + (""N50300"") + (""N50400""))) AS pereplat,							
							";
            }
            if (sPItype == "02")
            {
                TypeCondition = @"  
							sum(((""N40200""))) AS nedoim,
							sum(((""N50100""))) AS pereplat,							
							";
            }
            if (sPItype == "03")
            {
                TypeCondition = @"  
							sum((0 + (""N40300"") + (""N40400""))) AS nedoim,
							sum((0 + (""N50200"") + (""N50300""))) AS pereplat,							
							";
            }
            if (sPItype == "04")
            {
                TypeCondition = @"  
							sum(((""N40300""))) AS nedoim,
							sum(((""N50200""))) AS pereplat,							
							";
            }
            if (sPItype == "05")
            {
                TypeCondition = @"  
							sum(((""N40400""))) AS nedoim,
							sum(((""N50300""))) AS pereplat,							
							";
            }
            if (sPItype == "06")
            {
                TypeCondition = @"  
							sum(((0))) AS nedoim,
							sum(((""N50400""))) AS pereplat,							
							";
            }

            // Same tagging query as the other reports, aliased j, with the nedoim and pereplat
            // sums as its amount columns.
            string innerQuery = $@"
								(SELECT  ""S20300"",""S10100"",oktmo, 
										 {TypeCondition}
										 CASE WHEN 
											0 NOT IN (select count(*) as ex1 from mo_dict.reg_budget as b1 where ""S20300"" = b1.kod and oktmo = b1.oktmo and b1.year = {reportFilter.reportParam.year} ) 
										 THEN 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b7 where ""S20300"" = b7.kod and b7.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'FKB' 
											ELSE 
											  'OKA'  
											END  
										 ELSE 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b2 where ""S20300"" = b2.kod and b2.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'KDB' 
											ELSE 
											   'NET' 
											END 
										 END as OKA_KDB_NET    
										 FROM  (
											SELECT coalesce(a.""S20200"",'--------') as OKTMO,a.*
											FROM  {sqlQueryJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ") } 
												{(String.IsNullOrEmpty(OKTMOvar) ? "" : " and a.\"S20200\"='" + OKTMOvar + "' ")}
												{(String.IsNullOrEmpty(KBKvar) ? "" : " and a.\"S20300\"='" + KBKvar + "' ")}
												{(String.IsNullOrEmpty(KBKFilter) ? "" : " and a.\"S20300\" in (" + KBKFilter + ") ")}
                                                {(String.IsNullOrEmpty(IgnoreKBKFilter) ? "" : " and a.\"S20300\" not in (" + IgnoreKBKFilter + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(OKVEDvar) ? "" : (OKVEDvar == "0") ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + OKVEDvar + "%' ")}
												{(String.IsNullOrEmpty(OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ") }
												{(String.IsNullOrEmpty(NPtype) ? "" : " and a.\"S10300\"='" + NPtype + "' ")}
												{(String.IsNullOrEmpty(NPstatus) ? "" : " and a.\"S10200\" in (" + NPstatus + ") ")}
												{(String.IsNullOrEmpty(KBKElement) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElement + ") ")}

											) t 
										GROUP BY ""S20300"",""S10100"",oktmo ) j";

            // Every branch requires the chosen column to be non-zero, so rows where only the other
            // column has a value do not appear on this sheet.
            sqlQuery = $@"
						(SELECT  ""S20300"",""S10100"",OKTMO, SUM(Summa_all_Raschet) as Summa_all_Raschet, 
							 SUM(b_fed) as b_fed,SUM(b_sub_itogo) as b_sub_itogo,SUM(b_reg) as b_reg,SUM(b_m_itogo) as b_m_itogo,SUM(b_m_mr) as b_m_mr,SUM(b_m_go) as b_m_go, 
							 SUM(b_m_gd) as b_m_gd,SUM(b_m_vr) as b_m_vr, 
							 SUM(b_m_p) as b_m_p,SUM(b_m_ps) as b_m_ps,SUM(b_m_dop) as b_m_dop, 
							 SUM(b_fond_itogo) as b_fond_itogo,SUM(b_ffoms) as b_ffoms,SUM(b_tfoms) as b_tfoms,SUM(b_fss) as b_fss,SUM(b_pfr) as b_pfr,SUM(b_per) as b_per 
  
								 FROM (
											SELECT OKA_KDB_NET,""S20300"",""S10100"",OKTMO,{nedoimVar} AS Summa_all_Raschet, 
												b2.fed_bud*{nedoimVar}/100 as b_fed, 
												(b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*{nedoimVar}/100 as b_sub_itogo, 
												b2.reg_bud*{nedoimVar}/100 as b_reg, 
												(b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*{nedoimVar}/100 as b_m_itogo, 
												b2.bud_m_mr*{nedoimVar}/100 as b_m_mr,b2.bud_m_go*{nedoimVar}/100 as b_m_go,b2.bud_m_gd*{nedoimVar}/100 as b_m_gd,b2.bud_m_vr*{nedoimVar}/100 as b_m_vr, 
												b2.bud_m_p*{nedoimVar}/100 as b_m_p,b2.bud_m_ps*{nedoimVar}/100 as b_m_ps, 
												b2.bud_m_dop*{nedoimVar}/100 as b_m_dop, 
												(b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*{nedoimVar}/100 as b_fond_itogo, 
												b2.bud_ffoms*{nedoimVar}/100 as b_ffoms,b2.bud_tfoms*{nedoimVar}/100 as b_tfoms,b2.bud_fss*{nedoimVar}/100 as b_fss,b2.bud_pfr*{nedoimVar}/100 as b_pfr,0 as b_per 
											FROM {innerQuery},mo_dict.fed_budget as b2 
											WHERE ""S20300"" = b2.kod AND {nedoimVar} <> 0  AND OKA_KDB_NET='KDB' and b2.year = {reportFilter.reportParam.year} 
   
										UNION 

									  SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.{nedoimVar}, 
												b2.fed_bud*j.{nedoimVar}/100 as b_fed, 
												(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*j.{nedoimVar}/100 as b_sub_itogo, 
												(b2.reg_bud+b1.reg_bud)*j.{nedoimVar}/100 as b_reg, 
												(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*j.{nedoimVar}/100 as b_m_itogo, 
												(b2.bud_m_mr+b1.bud_m_mr)*j.{nedoimVar}/100 as b_m_mr,(b2.bud_m_go+b1.bud_m_go)*j.{nedoimVar}/100 as b_m_go,(b2.bud_m_gd+b1.bud_m_gd)*j.{nedoimVar}/100 as b_m_gd,(b2.bud_m_vr+b1.bud_m_vr)*j.{nedoimVar}/100 as b_m_vr, 
												(b2.bud_m_p+b1.bud_m_p)*j.{nedoimVar}/100 as b_m_p,(b2.bud_m_ps+b1.bud_m_ps)*j.{nedoimVar}/100 as b_m_ps, 
												(b2.bud_m_dop+b1.bud_m_dop)*j.{nedoimVar}/100 as b_m_dop, 
												(b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*j.{nedoimVar}/100 as b_fond_itogo, 
												b2.bud_ffoms*j.{nedoimVar}/100 as b_ffoms,b2.bud_tfoms*j.{nedoimVar}/100 as b_tfoms,b2.bud_fss*j.{nedoimVar}/100 as b_fss,b2.bud_pfr*j.{nedoimVar}/100 as b_pfr,0 as b_per 
											FROM {innerQuery} ,mo_dict.reg_budget as b1,mo_dict.fed_budget as b2 
											WHERE j.""S20300"" = b2.kod and j.""S20300"" = b1.kod and j.oktmo = b1.oktmo AND j.{nedoimVar} <> 0 AND j.OKA_KDB_NET='FKB' 
                                                 and b1.year = {reportFilter.reportParam.year} and b2.year = {reportFilter.reportParam.year}
   
										UNION 
   
										 SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.{nedoimVar}, 
												 NULL as b_fed, 
												 (b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud)*j.{nedoimVar}/100 as b_sub_itogo, 
												 b1.reg_bud*j.{nedoimVar}/100 as b_reg, 
												 (b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop)*j.{nedoimVar}/100 as b_m_itogo, 
												 b1.bud_m_mr*j.{nedoimVar}/100 as b_m_mr,b1.bud_m_go*j.{nedoimVar}/100 as b_m_go,b1.bud_m_gd*j.{nedoimVar}/100 as b_m_gd,b1.bud_m_vr*j.{nedoimVar}/100 as b_m_vr, 
												 b1.bud_m_p*j.{nedoimVar}/100 as b_m_p,b1.bud_m_ps*j.{nedoimVar}/100 as b_m_ps, 
												 b1.bud_m_dop*j.{nedoimVar}/100 as b_m_dop, 
												 NULL as b_fond_itogo, 
												 NULL as b_ffoms,NULL as b_tfoms,NULL as b_fss,NULL as b_pfr,NULL as b_per
											 FROM {innerQuery} ,mo_dict.reg_budget as b1 
											 WHERE j.""S20300"" = b1.kod and j.oktmo=b1.oktmo AND j.{nedoimVar} <> 0 AND j.OKA_KDB_NET='OKA' and b1.year = {reportFilter.reportParam.year} 
   
										UNION 
 
											SELECT OKA_KDB_NET,""S20300"",""S10100"",OKTMO, {nedoimVar}, 
												NULL as b_fed,NULL as b_sub_itogo,NULL as b_reg,NULL  as b_m_itogo,NULL as b_m_mr,NULL as b_m_go,NULL as b_m_gd,NULL as b_m_vr,NULL as b_m_p,NULL as b_m_ps,NULL as b_m_dop, 
												NULL as b_fond_itogo,NULL as b_ffoms,NULL as b_tfoms,NULL as b_fss,NULL as b_pfr,NULL as b_per  
											FROM {innerQuery} 
											WHERE OKA_KDB_NET = 'NET' AND {nedoimVar} <> 0 
								) t 
							GROUP BY ""S20300"",""S10100"",OKTMO ) t 
                            ";

            colType = $"ROUND(SUM(Summa_all_Raschet)/{units},{round}) as Summa_all_Raschet,ROUND(SUM(b_fed)/{units},{round}) as b_fed,ROUND(SUM(b_sub_itogo)/{units},{round}) as b_sub_itogo,ROUND(SUM(b_reg)/{units},{round}) as b_reg,ROUND(SUM(b_m_itogo)/{units},{round}) as b_m_itogo,ROUND(SUM(b_m_mr)/{units},{round}) as b_m_mr,ROUND(SUM(b_m_go)/{units},{round}) as b_m_go,ROUND(SUM(b_m_gd)/{units},{round}) as b_m_gd,ROUND(SUM(b_m_vr)/{units},{round}) as b_m_vr,ROUND(SUM(b_m_p)/{units},{round}) as b_m_p,ROUND(SUM(b_m_ps)/{units},{round}) as b_m_ps,ROUND(SUM(b_m_dop)/{units},{round}) as b_m_dop,ROUND(SUM(b_fond_itogo)/{units},{round}) as b_fond_itogo,ROUND(SUM(b_ffoms)/{units},{round}) as b_ffoms,ROUND(SUM(b_fss)/{units},{round}) as b_fss,ROUND(SUM(b_pfr)/{units},{round}) as b_pfr,ROUND(SUM(b_per)/{units},{round}) as b_per";

        }

        // The four sheets map to Zadol, Otsroch, Restruk and Priost; list 1 and any unmatched
        // value use Zadol.
        if (reportName == "mo_bud4_15oktmo")
        {
            string zadol = "Zadol";

            if (list == 1) zadol = "Zadol";
            if (list == 2) zadol = "Otsroch";
            if (list == 3) zadol = "Restruk";
            if (list == 4) zadol = "Priost";

            sqlQueryJoin = " (select * from mo_data.bc_kls) ";

            ReportCondition = " WHERE (b_fed<>0 OR b_sub_itogo<>0 OR b_reg<>0 OR b_m_itogo<>0 OR b_m_mr<>0 OR b_m_go<>0 OR b_m_gd<>0 OR b_m_vr<>0 OR b_m_p<>0 OR b_m_ps<>0 OR b_m_dop<>0 OR b_fond_itogo<>0 OR b_ffoms<>0 OR b_fss<>0 OR b_pfr<>0 OR b_per<>0) ";

            // For "01" Zadol adds four N401x0 columns while the other three sums add three columns
            // plus 0. Code "06" fills only Zadol and sums 0 for the rest, so sheets 2 to 4 come
            // out empty for it.
            if (sPItype == "01")
            {
                TypeCondition = @"  sum((0 + (""N40110"") + (""N40120"") + (""N40130"") + (""N40140""))) as Zadol, 
									sum((0 + (""N40610"") + (""N40620"") + (""N40630"") + (0))) as Otsroch, 
									sum((0 + (""N40710"") + (""N40720"") + (""N40730"") + (0))) as Restruk, 
									sum((0 + (""N40810"") + (""N40820"") + (""N40830"") + (0))) as Priost,
									";
            }
            if (sPItype == "02")
            {
                TypeCondition = @"  sum(((""N40110""))) as Zadol, 
									sum(((""N40610""))) as Otsroch, 
									sum(((""N40710""))) as Restruk, 
									sum(((""N40810""))) as Priost, 
									";
            }
            if (sPItype == "03")
            {
                TypeCondition = @"  sum((0 + (""N40120"") + (""N40130""))) as Zadol, 
									sum((0 + (""N40620"") + (""N40630""))) as Otsroch, 
									sum((0 + (""N40720"") + (""N40730""))) as Restruk, 
									sum((0 + (""N40820"") + (""N40830""))) as Priost, 
									";
            }
            if (sPItype == "04")
            {
                TypeCondition = @"  sum(((""N40120""))) as Zadol, 
									sum(((""N40620""))) as Otsroch, 
									sum(((""N40720""))) as Restruk, 
									sum(((""N40820""))) as Priost,
									";
            }
            if (sPItype == "05")
            {
                TypeCondition = @"  sum(((""N40130""))) as Zadol, 
									sum(((""N40630""))) as Otsroch, 
									sum(((""N40730""))) as Restruk, 
									sum(((""N40830""))) as Priost, 
									";
            }
            if (sPItype == "06")
            {
                TypeCondition = @"  sum(((""N40140""))) as Zadol, 
									sum(((0))) as Otsroch, 
									sum(((0))) as Restruk, 
									sum(((0))) as Priost,
									";
            }

            // Here innerQuery carries no alias of its own; each UNION branch below appends one (s,
            // n, j, h), because the same text is embedded four times.
            string innerQuery = $@"
								(SELECT ""S20300"",""S10100"",OKTMO, 
										 {TypeCondition}
										 CASE WHEN 
											0 NOT IN (select count(*) as ex1 from mo_dict.reg_budget as b1 where ""S20300"" = b1.kod and oktmo = b1.oktmo and b1.year = {reportFilter.reportParam.year} ) 
										 THEN 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b7 where ""S20300"" = b7.kod and b7.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'FKB' 
											ELSE 
											  'OKA'  
											END  
										 ELSE 
											CASE WHEN 
											   0 NOT IN (select count(*) as ex2 from mo_dict.fed_budget as b2 where ""S20300"" = b2.kod and b2.year = {reportFilter.reportParam.year} ) 
											THEN 
											   'KDB' 
											ELSE 
											   'NET' 
											END 
										 END as OKA_KDB_NET   
										 FROM  (
											SELECT coalesce(a.""S20200"",'--------') as OKTMO,a.*
											FROM  {sqlQueryJoin} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ") } 
												{(String.IsNullOrEmpty(OKTMOvar) ? "" : " and a.\"S20200\"='" + OKTMOvar + "' ")}
												{(String.IsNullOrEmpty(KBKvar) ? "" : " and a.\"S20300\"='" + KBKvar + "' ")}
												{(String.IsNullOrEmpty(KBKFilter) ? "" : " and a.\"S20300\" in (" + KBKFilter + ") ")}
                                                {(String.IsNullOrEmpty(IgnoreKBKFilter) ? "" : " and a.\"S20300\" not in (" + IgnoreKBKFilter + ") ")}
												{(String.IsNullOrEmpty(KBKList) ? "" : " and a.\"S20300\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + KBKList + "') ")}
												{(String.IsNullOrEmpty(OKVEDvar) ? "" : (OKVEDvar == "0") ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + OKVEDvar + "%' ")}
												{(String.IsNullOrEmpty(OKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + OKVEDList + "' and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','')<=o.konec ) ") }
												{(String.IsNullOrEmpty(NPtype) ? "" : " and a.\"S10300\"='" + NPtype + "' ")}
												{(String.IsNullOrEmpty(NPstatus) ? "" : " and a.\"S10200\" in (" + NPstatus + ") ")}
												{(String.IsNullOrEmpty(KBKElement) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKElement + ") ")}

											) t 
										GROUP BY ""S20300"",""S10100"",oktmo ) ";

            // Same tag-based split as the other reports. The outer sums here omit b_tfoms, which
            // colType does not output either.
            sqlQuery = $@"
						(SELECT  ""S20300"",""S10100"",OKTMO, SUM(Summa_all_Raschet) as Summa_all_Raschet, 
								 SUM(b_fed) as b_fed,SUM(b_sub_itogo) as b_sub_itogo,SUM(b_reg) as b_reg,SUM(b_m_itogo) as b_m_itogo,SUM(b_m_mr) as b_m_mr, 
								 SUM(b_m_go) as b_m_go,SUM(b_m_gd) as b_m_gd,SUM(b_m_vr) as b_m_vr, 
								 SUM(b_m_p) as b_m_p,SUM(b_m_ps) as b_m_ps,SUM(b_m_dop) as b_m_dop, 
								 SUM(b_fond_itogo) as b_fond_itogo,SUM(b_ffoms) as b_ffoms,SUM(b_fss) as b_fss,SUM(b_pfr) as b_pfr,SUM(b_per) as b_per 
						FROM (
											SELECT s.OKA_KDB_NET,s.""S20300"",s.""S10100"",s.OKTMO,s.{zadol} AS Summa_all_Raschet, 
												b21.fed_bud*s.{zadol}/100 as b_fed, 
												(b21.bud_m_mr+b21.bud_m_go+b21.bud_m_gd+b21.bud_m_vr+b21.bud_m_p+b21.bud_m_ps+b21.bud_m_dop+b21.reg_bud)*s.{zadol}/100 as b_sub_itogo, 
												b21.reg_bud*s.{zadol}/100 as b_reg, 
												(b21.bud_m_mr+b21.bud_m_go+b21.bud_m_gd+b21.bud_m_vr+b21.bud_m_p+b21.bud_m_ps+b21.bud_m_dop)*s.{zadol}/100 as b_m_itogo, 
												b21.bud_m_mr*s.{zadol}/100 as b_m_mr,b21.bud_m_go*s.{zadol}/100 as b_m_go,b21.bud_m_gd*s.{zadol}/100 as b_m_gd,b21.bud_m_vr*s.{zadol}/100 as b_m_vr,b21.bud_m_p*s.{zadol}/100 as b_m_p,b21.bud_m_ps*s.{zadol}/100 as b_m_ps,b21.bud_m_dop*s.{zadol}/100 as b_m_dop, 
												(b21.bud_ffoms+b21.bud_tfoms+b21.bud_fss+b21.bud_pfr)*s.{zadol}/100 as b_fond_itogo, 
												b21.bud_ffoms*s.{zadol}/100 as b_ffoms,b21.bud_fss*s.{zadol}/100 as b_fss,b21.bud_pfr*s.{zadol}/100 as b_pfr,0 as b_per 
											FROM {innerQuery} s,mo_dict.fed_budget as b21 
											WHERE s.""S20300"" =b21.kod AND s.{zadol} <> 0 AND s.OKA_KDB_NET='KDB' and b21.year = {reportFilter.reportParam.year} 
   
										UNION 
 
									  SELECT n.OKA_KDB_NET,n.""S20300"",n.""S10100"",n.OKTMO, n.{zadol}, 
												b2.fed_bud*n.{zadol}/100 as b_fed, 
												(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b1.reg_bud+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop+b2.reg_bud)*n.{zadol}/100 as b_sub_itogo, 
												(b2.reg_bud+b1.reg_bud)*n.{zadol}/100 as b_reg, 
												(b1.bud_m_mr+b1.bud_m_go+b1.bud_m_gd+b1.bud_m_vr+b1.bud_m_p+b1.bud_m_ps+b1.bud_m_dop+b2.bud_m_mr+b2.bud_m_go+b2.bud_m_gd+b2.bud_m_vr+b2.bud_m_p+b2.bud_m_ps+b2.bud_m_dop)*n.{zadol}/100 as b_m_itogo, 
												(b2.bud_m_mr+b1.bud_m_mr)*n.{zadol}/100 as b_m_mr,(b2.bud_m_go+b1.bud_m_go)*n.{zadol}/100 as b_m_go,(b2.bud_m_gd+b1.bud_m_gd)*n.{zadol}/100 as b_m_gd, 
												(b2.bud_m_vr+b1.bud_m_vr)*n.{zadol}/100 as b_m_vr,(b2.bud_m_p+b1.bud_m_p)*n.{zadol}/100 as b_m_p,(b2.bud_m_ps+b1.bud_m_ps)*n.{zadol}/100 as b_m_ps,(b2.bud_m_dop+b1.bud_m_dop)*n.{zadol}/100 as b_m_dop, 
												(b2.bud_ffoms+b2.bud_tfoms+b2.bud_fss+b2.bud_pfr)*n.{zadol}/100 as b_fond_itogo, 
												b2.bud_ffoms*n.{zadol}/100 as b_ffoms,b2.bud_fss*n.{zadol}/100 as b_fss,b2.bud_pfr*n.{zadol}/100 as b_pfr,0 as b_per 
											FROM {innerQuery} n,mo_dict.reg_budget as b1,mo_dict.fed_budget as b2 
											WHERE n.""S20300"" =b2.kod and n.""S20300"" =b1.kod and n.oktmo =b1.oktmo AND n.{zadol} <> 0  AND n.OKA_KDB_NET='FKB' 
                                                    and b1.year = {reportFilter.reportParam.year} and b2.year = {reportFilter.reportParam.year}
   
										UNION 
   

  					 
									  SELECT j.OKA_KDB_NET,j.""S20300"",j.""S10100"",j.OKTMO, j.{zadol}, 
												NULL as b_fed, 
												(b11.bud_m_mr+b11.bud_m_go+b11.bud_m_gd+b11.bud_m_vr+b11.bud_m_p+b11.bud_m_ps+b11.bud_m_dop+b11.reg_bud)*j.{zadol}/100 as b_sub_itogo, 
												b11.reg_bud*j.{zadol}/100 as b_reg, 
												(b11.bud_m_mr+b11.bud_m_go+b11.bud_m_gd+b11.bud_m_vr+b11.bud_m_p+b11.bud_m_ps+b11.bud_m_dop)*j.{zadol}/100 as b_m_itogo, 
												b11.bud_m_mr*j.{zadol}/100 as b_m_mr,b11.bud_m_go*j.{zadol}/100 as b_m_go,b11.bud_m_gd*j.{zadol}/100 as b_m_gd,b11.bud_m_vr*j.{zadol}/100 as b_m_vr,b11.bud_m_p*j.{zadol}/100 as b_m_p,b11.bud_m_ps*j.{zadol}/100 as b_m_ps, 
												b11.bud_m_dop*j.{zadol}/100 as b_m_dop, 
												NULL as b_fond_itogo, 
												NULL as b_ffoms,NULL as b_fss,NULL as b_pfr,NULL as b_per 
											FROM {innerQuery} j,mo_dict.reg_budget as  b11 
											WHERE j.""S20300"" =b11.kod and j.oktmo = b11.oktmo  AND j.{zadol} <> 0 AND j.OKA_KDB_NET='OKA' and b11.year = {reportFilter.reportParam.year} 
 										   
 											UNION 
 
											SELECT h.OKA_KDB_NET,h.""S20300"",h.""S10100"",h.OKTMO, h.{zadol}, 
												NULL as b_fed,NULL as b_sub_itogo,NULL as b_reg,NULL  as b_m_itogo,NULL as b_m_mr,NULL as b_m_go,NULL as b_m_gd,NULL as b_m_vr,NULL as b_m_p,NULL as b_m_ps,NULL as b_m_dop, 
												NULL as b_fond_itogo,NULL as b_ffoms,NULL as b_fss,NULL as b_pfr,NULL as b_per 
											FROM {innerQuery}  h 
											WHERE h.OKA_KDB_NET ='NET' AND h.{zadol} <> 0
								) t 
							GROUP BY ""S20300"",""S10100"",OKTMO ) t 
                            ";

            colType = $"ROUND(SUM(Summa_all_Raschet)/{units},{round}) as Summa_all_Raschet,ROUND(SUM(b_fed)/{units},{round}) as b_fed,ROUND(SUM(b_sub_itogo)/{units},{round}) as b_sub_itogo,ROUND(SUM(b_reg)/{units},{round}) as b_reg,ROUND(SUM(b_m_itogo)/{units},{round}) as b_m_itogo,ROUND(SUM(b_m_mr)/{units},{round}) as b_m_mr,ROUND(SUM(b_m_go)/{units},{round}) as b_m_go,ROUND(SUM(b_m_gd)/{units},{round}) as b_m_gd,ROUND(SUM(b_m_vr)/{units},{round}) as b_m_vr,ROUND(SUM(b_m_p)/{units},{round}) as b_m_p,ROUND(SUM(b_m_ps)/{units},{round}) as b_m_ps,ROUND(SUM(b_m_dop)/{units},{round}) as b_m_dop,ROUND(SUM(b_fond_itogo)/{units},{round}) as b_fond_itogo,ROUND(SUM(b_ffoms)/{units},{round}) as b_ffoms,ROUND(SUM(b_fss)/{units},{round}) as b_fss,ROUND(SUM(b_pfr)/{units},{round}) as b_pfr,ROUND(SUM(b_per)/{units},{round}) as b_per";

        }

        // No branch matched reportName, so the whole filter is serialized to JSON and logged;
        // processing continues with the empty sqlQuery.
        if (String.IsNullOrEmpty(sqlQuery))
        {
            string sBody = Newtonsoft.Json.JsonConvert.SerializeObject(reportFilter);
            Services.Logger.Info($"Report prepare failed\n" + sBody);
        }

        // Forms whose row key is KBK. Part 1 lists one row per S20300 with its name from
        // mo_dict.KBK, taking max(NAIM) per KOD so a code with several names joins once; the
        // columns are key, the 17 amounts and NAIM. Part 2 is one ungrouped row with itogName and
        // the totals over the same data.
        if (reportFilter.reportParam.reportForm == ReportForm.KBK || reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO || reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED)
        {
            
            if (part == 1)
            {
                fullQuery = $@"
                            SELECT ""S20300"",{colType},b.NAIM  
                            FROM {sqlQuery} LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD =""S20300"" 
							{ReportCondition}
							GROUP BY ""S20300"",b.NAIM  
							ORDER BY ""S20300"",b.NAIM 
                            ";
            }
            if (part == 2)
            {
                fullQuery = $@"
                            SELECT '{itogName}',{colType} 
                            FROM {sqlQuery} {ReportCondition}
                            ";
            }

        }

        // Forms whose row key is OKTMO; names come from mo_dict.OKTMO and the total row has the
        // same shape as in the KBK case.
        if (reportFilter.reportParam.reportForm == ReportForm.OKTMO || reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK || reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED)
        {

            if (part == 1)
            {
                fullQuery = $@"
                            SELECT OKTMO,{colType},b.NAIM 
							FROM {sqlQuery} LEFT JOIN mo_dict.OKTMO b ON b.KOD = OKTMO
							{ReportCondition} 
							GROUP BY OKTMO,b.NAIM 
							ORDER BY OKTMO,b.NAIM 
							";
            }
            if (part == 2)
            {
                fullQuery = $@"
                            SELECT '{itogName}',{colType} 
							FROM {sqlQuery} {ReportCondition}
							";
            }

        }

        // Forms whose row key is the S10100 code; names come from mo_dict.okved_all.
        if (reportFilter.reportParam.reportForm == ReportForm.OKVED || reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK || reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO)
        {

            if (part == 1)
            {
                fullQuery = $@"
                            SELECT ""S10100"",{colType},b.NAIM 
							FROM {sqlQuery} LEFT JOIN mo_dict.okved_all b ON b.kod = ""S10100""
							{ReportCondition} 
							GROUP BY ""S10100"",b.NAIM 
							ORDER BY ""S10100"",b.NAIM 
							";
            }
            if (part == 2)
            {
                fullQuery = $@"
                            SELECT '{itogName}',{colType}
							FROM {sqlQuery} {ReportCondition}
							";
            }

        }

        #endregion

        #region Выборка групп для сводных форм отчетов

        // Group keys for combined forms: the distinct values of the grouping dimension left after
        // ReportCondition, each as "code-name" with the name cut to 200 characters and the text
        // 'null' when no name is found, since the RIGHT JOIN keeps codes missing from the
        // dictionary. WHR is a second column the generator does not read. Rows come ordered by the
        // combined text.
        if (part == 3)
            {
                if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKTMO || reportFilter.reportParam.reportForm == ReportForm.OKVED_OKTMO)
                {
                    fullQuery = $@"SELECT distinct concat(b.OKTMO,'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM, concat('OKTMO=','~',b.OKTMO,'~') as WHR 
								FROM mo_dict.OKTMO a RIGHT JOIN (SELECT DISTINCT OKTMO FROM {sqlQuery} {ReportCondition}) b ON a.KOD =b.OKTMO 		
								ORDER BY NAM
								";
                }

                if (reportFilter.reportParam.reportForm == ReportForm.OKTMO_KBK || reportFilter.reportParam.reportForm == ReportForm.OKVED_KBK)
                {
                    fullQuery = $@"SELECT distinct concat(b.""S20300"",'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM, concat('KBK=','~',b.""S20300"",'~') as WHR 
								FROM (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) a RIGHT JOIN (SELECT DISTINCT ""S20300"" FROM {sqlQuery} {ReportCondition}) b ON a.KOD =b.""S20300"" 		
								ORDER BY NAM
								";
                }

                if (reportFilter.reportParam.reportForm == ReportForm.KBK_OKVED || reportFilter.reportParam.reportForm == ReportForm.OKTMO_OKVED)
                {
                    fullQuery = $@"SELECT distinct concat(b.""S10100"",'-',LEFT(coalesce(a.NAIM,'null'),200)) as NAM, concat('OKVED=','~',b.""S10100"",'~') as WHR 
								FROM mo_dict.okved_all a RIGHT JOIN (SELECT DISTINCT ""S10100"" FROM {sqlQuery} {ReportCondition}) b ON a.KOD =b.""S10100"" 		
								ORDER BY NAM
								";
                }
            
        }
        #endregion

        // The query runs through PgSQLWorker. Any exception is logged and not rethrown, so the
        // method then returns the empty table created at its start.
        PgSQLWorker pgSQLWorker = new PgSQLWorker();

        try
        {
            dt_result = await pgSQLWorker.GetDataAsync(fullQuery);
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
        }
        

        return dt_result;
    }
}
