/*
 * Writes DataTables out as .xlsx sheets with NPOI, and imports ENP rows into the database through
 * PgSQLWorker, either from a fixed-layout .xls sheet or from pipe-separated windows-1251 text
 * files. Each import first logs the file with status 0 to get an id, and every parsed ENP row
 * carries that id. Rows whose date cannot be read are skipped silently; rows that throw are logged
 * and dropped. The collected rows then go through CkeckEnpPeriod on the UI thread, and only if it
 * returns true are they bulk inserted and the file logged with status 1. Failures log status 2
 * with a message and make the import return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MO_Cross.Services;
using MO_Cross.Entity;
using System.IO;
using System.Threading.Tasks;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using HtmlAgilityPack;
using Npgsql;
using System.Text;

namespace MO_Cross.Workers
{
    /// <summary>
    /// Has no state of its own; every member is static.
    /// </summary>
    public class ExcelWorker
    {

        /// <summary>
        /// Creates or overwrites the file at exceloutFilePath and writes one sheet. Row 0 holds the
        /// column names and each DataRow follows in table order. Every value is stored as text via
        /// ToString, so numbers and dates are not numeric cells and DBNull becomes an empty cell. A
        /// table with 3 columns and 2 rows gives sheet rows 0 to 2.
        /// </summary>
        public static void SaveDataSetAsExcel(DataTable dataTable, string exceloutFilePath)
        {
            using (FileStream stream = new FileStream(exceloutFilePath, FileMode.Create, FileAccess.Write))
            {
                IWorkbook workbook = new XSSFWorkbook();
                ISheet excelSheet = workbook.CreateSheet("Журнал приёма");
                // The names are kept so each data row is read in the same column order as the
                // header cells were written.
                List<string> columns = new List<string>();

                IRow row = excelSheet.CreateRow(0);
                int columnIndex = 0;

                foreach (DataColumn column in dataTable.Columns)
                {
                    columns.Add(column.ColumnName);
                    row.CreateCell(columnIndex).SetCellValue(column.ColumnName);
                    columnIndex++;
                }
                int rowIndex = 1;
                foreach (DataRow dsrow in dataTable.Rows)
                {
                    row = excelSheet.CreateRow(rowIndex);
                    int cellIndex = 0;
                    foreach (String col in columns)
                    {
                        row.CreateCell(cellIndex).SetCellValue(dsrow[col].ToString());
                        cellIndex++;
                    }

                    rowIndex++;
                }
                // Nothing reaches the file until the whole workbook is written here at the end.
                workbook.Write(stream, false);
            }
        }
        /// <summary>
        /// Writes a DataTable like SaveDataSetAsExcel, but tries to store each value as a number
        /// and styles it by column. Columns whose name starts with 3, 4 or 5 use the caller's
        /// format, with thousands grouping when isSep is true; all other columns use the integer
        /// format "0". The sheet is named "1".
        /// </summary>
        public static void SaveSearchResultAsExcel(DataTable dataTable, bool isSep,string format, string exceloutFilePath)
        {
            using (FileStream stream = new FileStream(exceloutFilePath, FileMode.Create, FileAccess.Write))
            {
                IWorkbook workbook = new XSSFWorkbook();
                ISheet excelSheet = workbook.CreateSheet("1");
                List<string> columns = new List<string>();

                IRow row = excelSheet.CreateRow(0);
                // Both styles are created once and shared by every cell. Their formats depend only
                // on the arguments, so setting DataFormat again for each cell leaves them
                // unchanged.
                ICellStyle numberStyle = workbook.CreateCellStyle();
                ICellStyle integerStyle = workbook.CreateCellStyle();
                int columnIndex = 0;



                foreach (DataColumn column in dataTable.Columns)
                {
                    columns.Add(column.ColumnName);
                    row.CreateCell(columnIndex).SetCellValue(column.ColumnName);
                    columnIndex++;
                }
                int rowIndex = 1;
                foreach (DataRow dsrow in dataTable.Rows)
                {
                    row = excelSheet.CreateRow(rowIndex);
                    int cellIndex = 0;
                    foreach (String col in columns)
                    {
                        ICellStyle cellStyle;
                        // Only the first character of the name counts: "3 Total" and "45" get the
                        // number style, while "10" and "Name" do not.
                        if (col.StartsWith("3") || col.StartsWith("4") || col.StartsWith("5"))
                        {
                            // With format "0.00", isSep true gives "#,##0.00", so 1234.5 shows as
                            // 1,234.50; isSep false leaves "0.00" and shows 1234.50.
                            numberStyle.DataFormat = workbook.CreateDataFormat().GetFormat(isSep ? "#,##" + format : format);
                            cellStyle = numberStyle;
                        }
                        else
                        {
                            integerStyle.DataFormat = workbook.CreateDataFormat().GetFormat("0");
                            cellStyle = integerStyle;
                        }
                        ICell cell = row.CreateCell(cellIndex);
                        try
                        {
                            cell.SetCellType(NPOI.SS.UserModel.CellType.Numeric);
                            // The cell is made numeric first, but text longer than 16 characters
                            // is stored as a string value, which turns it into a text cell. This
                            // keeps long digit codes from being rounded by a double, which holds
                            // only about 15 to 17 significant digits.
                            if (dsrow[col].ToString().Length > 16)
                            {
                                cell.SetCellValue(dsrow[col].ToString());
                            }
                            else
                            {
                                cell.SetCellValue(Convert.ToDouble(dsrow[col].ToString()));
                            }

                        }
                        catch
                        {
                            // Any value that fails to parse ends up as a text cell holding its
                            // ToString output.
                            cell.SetCellType(NPOI.SS.UserModel.CellType.String);
                            cell.SetCellValue(dsrow[col].ToString());
                        }
                        // The column style is applied even when the value fell back to text, where
                        // a number format does not change what is shown.
                        cell.CellStyle = cellStyle;
                        cellIndex++;
                    }

                    rowIndex++;
                }
                workbook.Write(stream, false);
            }
        }

        public static void CreateReport()
        {
        }
        /// <summary>
        /// Imports a legacy .xls (HSSF) file. The first sheet must carry the expected header titles
        /// in zero-based rows 6 and 7, and data is read from row 9 on. The result is true only when
        /// the rows passed the period check, were inserted, and the file was logged with status 1.
        /// </summary>
        public static async Task<bool> ParseENPAsync(string filePath)
        {

            // Makes code-page encodings available, which .NET Core and later do not provide
            // without this provider.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            bool isReady = true;

            string fileName = Path.GetFileName(filePath);
            // Declared before the try so the outer catch can still log against it; the try then
            // builds an identical object.
            SMEVFile SMEVFile = new SMEVFile
            { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };
            SVZACHResponse SVZACH = new SVZACHResponse();
            GetResponseResponse response = new GetResponseResponse();
            Envelope envelope = new Envelope();
            List<ENP> listENP = new List<ENP>();
            try
            {

                SMEVFile = new SMEVFile
                { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };

                // Status 0 is logged before anything is read. Its returned id is stamped on every
                // ENP row and used by every later log call for this file.
                SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");

                IWorkbook workbook;
                // HSSFWorkbook reads the whole file in its constructor, so the stream can be
                // closed straight after.
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    workbook = new HSSFWorkbook(file);
                }
                ISheet sheet = workbook.GetSheetAt(0);
                // If the sheet has no such rows, GetRow returns null and the first GetCell call
                // throws into the outer catch, which logs status 2.
                IRow firstRow = sheet.GetRow(6);
                IRow secondRow = sheet.GetRow(7);


                // Convert.ToString gives the cell's text, or an empty string for a missing cell,
                // so any absent or differently titled header cell fails the check.
                if (Convert.ToString(firstRow.GetCell(0)) != "Дата выписки банка" || Convert.ToString(firstRow.GetCell(11)) != "Сумма"
                    || Convert.ToString(secondRow.GetCell(1)) != "По БК" || Convert.ToString(secondRow.GetCell(2)) != "По ОКТМО" || Convert.ToString(secondRow.GetCell(3)) != "Наименование" || Convert.ToString(secondRow.GetCell(4)) != "ИНН"
                    || Convert.ToString(secondRow.GetCell(5)) != "КПП" || Convert.ToString(secondRow.GetCell(9)) != "ИНН"
                    || Convert.ToString(secondRow.GetCell(10)) != "КПП")
                {
                    // A failed layout check logs status 2 and returns before any data row is read.
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 2, "Файл не прошёл форматный контроль");
                    return false;
                }
                // Row 8 is passed over; data begins at zero-based row 9.
                int startRow = 9;
                // LastRowNum is the zero-based index of the last row, so "<=" reads that row too.
                int rowCount = sheet.LastRowNum;
                for (int i = startRow; i <= rowCount; i++)
                {
                    IRow row = sheet.GetRow(i);
                    // Any exception for this row, such as a null row from GetRow or an unreadable
                    // amount, is logged at Info level by the catch. Only this row is lost and the
                    // loop goes on.
                    try
                    {
                        DateTime datesta;
                        datesta = DateTime.MinValue;
                        string date = "";
                        // The date comes from column 0, or from column 8 when column 0 is empty.
                        if (Convert.ToString(row.GetCell(0)) != "")
                        {
                            date = Convert.ToString(row.GetCell(0));
                        }
                        else
                        {
                            date = Convert.ToString(row.GetCell(8));
                        }
                        if (i == 190) { Console.WriteLine(); }
                        // Formats are tried in turn, and each failure is swallowed. datesta stays
                        // DateTime.MinValue, whose Year is 1, until one parse succeeds. For
                        // example, "3.5.24" matches M.d.yy as 5 March 2024, month first.
                        if (date != "")
                        {
                            try
                            {
                                datesta = DateTime.ParseExact(date, "M.d.yy", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch { }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M.dd.yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "MM.d.yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "MM.dd.yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    // The last format reads a full timestamp such as "2024.03.05
                                    // 1:15:00 PM", with tt matching AM or PM.
                                    datesta = DateTime.ParseExact(date, "yyyy.MM.dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                        }
                        // Rows whose date is empty or matches no format are skipped without any
                        // log entry.
                        if (datesta.Year == 1)
                        {
                            continue;
                        }

                        // Columns match the header checked above: 1 KBK, 2 Oktmo, 3 Naim, 4 and 5
                        // INN/KPP, 9 and 10 the second INN/KPP pair, and 11 the amount.
                        // Double.Parse here uses the current culture, and an amount it cannot read
                        // throws and drops the row.
                        ENP enp = new ENP
                        {
                            FileID = SMEVFile.fileID,
                            Date = datesta,
                            INN = Convert.ToString(row.GetCell(4)),
                            INNAdb = Convert.ToString(row.GetCell(9)),
                            KBK = Convert.ToString(row.GetCell(1)),
                            Oktmo = Convert.ToString(row.GetCell(2)),
                            KPP = Convert.ToString(row.GetCell(5)),
                            KPPAdb = Convert.ToString(row.GetCell(10)),
                            Summ = Double.Parse(Convert.ToString(row.GetCell(11))),
                            Naim = Convert.ToString(row.GetCell(3))
                        };
                        listENP.Add(enp);

                    }
                    catch (Exception ex) { Services.Logger.Info(ex); }

                }
                try
                {
                    bool result = false;
                    // CkeckEnpPeriod runs on the UI thread through the dispatcher. Invoke returns
                    // the lambda's task, and awaiting it waits until result has been set.
                    await Avalonia.Threading.Dispatcher.UIThread.Invoke(async () =>
                    {
                        result = await PgSQLWorker.CkeckEnpPeriod(listENP);
                    });
                    // When the check returns false, nothing is inserted and this method logs
                    // neither status 1 nor status 2 before returning false.
                    if (!result)
                    {
                        return false;
                    }
                    // Status 1 is logged only after the bulk insert returns; if the insert throws,
                    // the catch logs status 2 instead.
                    PgSQLWorker.BulkInsertEnp(listENP);
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 1, "");
                }
                catch (Exception ex)
                {
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If the status-0 call left no id (null or 0), a new status-0 entry is made first
                // so the status-2 entry below has an id to go with.
                if (SMEVFile.fileID == null || SMEVFile.fileID == 0)
                {
                    SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");
                }
                PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                return false;
            }

            // isReady never changes, so reaching this line means true.
            return isReady;
        }
        /// <summary>
        /// Imports a pipe-separated text file in windows-1251, with the same logging, period check
        /// and insert steps as ParseENPAsync but without a layout check. Lines from index 4 on are
        /// split on '|', and dates are read day first.
        /// </summary>
        public static async Task<bool> ParseNPE(string filePath)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            bool isReady = true;

            string fileName = Path.GetFileName(filePath);
            SMEVFile SMEVFile = new SMEVFile
            { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };
            SVZACHResponse SVZACH = new SVZACHResponse();
            GetResponseResponse response = new GetResponseResponse();
            Envelope envelope = new Envelope();
            List<ENP> listENP = new List<ENP>();
            try
            {

                SMEVFile = new SMEVFile
                { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };

                SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");

                Encoding encoding = Encoding.GetEncoding("windows-1251");
                string[] readText = File.ReadAllLines(filePath, encoding);
                var startRow = 4;
                var rowCount = readText.Length;
                for (int i = startRow; i < rowCount; i++)
                {
                    // Fields are counted from the split pieces, so a line starting with '|' puts
                    // an empty piece at index 0. A line with too few pieces, such as a blank one,
                    // throws IndexOutOfRangeException inside the try and is logged and skipped.
                    string[] row = readText[i].Split('|');
                    try
                    {
                        DateTime datesta;
                        datesta = DateTime.MinValue;
                        string date = "";
                        // The date comes from field 1, or from field 10 when field 1 is empty.
                        if (row[1].ToString() != "")
                        {
                            date = row[1].ToString();
                        }
                        else
                        {
                            date = row[10].ToString();
                        }
                        if (date != "")
                        {
                            try
                            {
                                // "05.03.2024" parses here as 5 March 2024, day first. The
                                // fallbacks below are month-first short forms and a full
                                // timestamp.
                                datesta = DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch { }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M.dd.yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }

                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "yyyy.MM.dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }

                        }
                        else
                        {
                            // A line with both date fields empty is skipped without logging.
                            continue;
                        }
                        // A date that no format matches skips the line too.
                        if (datesta.Year == 1)
                        {
                            continue;
                        }

                        // Field layout: 3 KBK, 4 Oktmo, 5 Naim, 6 INN, 7 KPP, 11 and 12 the second
                        // INN/KPP pair, 13 the amount. The amount's comma becomes a dot and it is
                        // parsed with the invariant culture, so "1234,56" and "1234.56" read alike.
                        ENP enp = new ENP
                        {
                            FileID = SMEVFile.fileID,
                            Date = datesta,
                            INN = row[6].ToString(),
                            INNAdb = row[11].ToString(),
                            KBK = row[3].ToString(),
                            Oktmo = row[4].ToString(),
                            KPP = row[7].ToString(),
                            KPPAdb = row[12].ToString(),
                            Summ = Double.Parse(row[13].ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                            Naim = row[5].ToString()
                        };
                        listENP.Add(enp);

                    }
                    catch (Exception ex) { Services.Logger.Info(ex); }

                }
                try
                {
                    bool result = false;
                    await Avalonia.Threading.Dispatcher.UIThread.Invoke(async () =>
                    {
                        result = await PgSQLWorker.CkeckEnpPeriod(listENP);
                    });
                    if (!result)
                    {
                        return false;
                    }
                    PgSQLWorker.BulkInsertEnp(listENP);
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 1, "");
                }
                catch (Exception ex)
                {
                    // A failure in the period check, the insert or the status-1 log lands here and
                    // is recorded only as status 2 with the message.
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Same recovery as in ParseENPAsync: a missing id is obtained with a fresh
                // status-0 call before the error is logged.
                if (SMEVFile.fileID == null || SMEVFile.fileID == 0)
                {
                    SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");
                }
                PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                return false;
            }

            return isReady;
        }
        /// <summary>
        /// Follows ParseNPE step for step. It differs only in that both catch blocks also write the
        /// exception to Logger.Error before logging status 2.
        /// </summary>
        public static async Task<bool> ParseNPL(string filePath)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            bool isReady = true;

            string fileName = Path.GetFileName(filePath);
            SMEVFile SMEVFile = new SMEVFile
            { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };
            SVZACHResponse SVZACH = new SVZACHResponse();
            GetResponseResponse response = new GetResponseResponse();
            Envelope envelope = new Envelope();
            List<ENP> listENP = new List<ENP>();
            try
            {

                SMEVFile = new SMEVFile
                { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };

                SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                Encoding encoding = Encoding.GetEncoding("windows-1251");
                string[] readText = File.ReadAllLines(filePath, encoding);
                var startRow = 4;
                var rowCount = readText.Length;
                for (int i = startRow; i < rowCount; i++)
                {
                    // A line too short for index 13 fails inside the try and is only logged at
                    // Info level, so it never reaches listENP.
                    string[] row = readText[i].Split('|');
                    try
                    {
                        DateTime datesta;
                        datesta = DateTime.MinValue;
                        string date = "";
                        if (row[1].ToString() != "")
                        {
                            date = row[1].ToString();
                        }
                        else
                        {
                            date = row[10].ToString();
                        }
                        if (date != "")
                        {
                            try
                            {
                                // Day-first dd.MM.yyyy is tried before the month-first fallbacks,
                                // so "05.03.2024" reads as 5 March and not 3 May.
                                datesta = DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch { }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M.dd.yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }

                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "yyyy.MM.dd h:mm:ss tt",System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }

                        }
                        else
                        {
                            continue;
                        }
                        // A date that no format matches skips the line too.
                        if (datesta.Year == 1)
                        {
                            continue;
                        }

                        // Because every comma in the amount becomes a dot, an amount with comma
                        // grouping such as "1,500.75" turns into "1.500.75". That fails to parse
                        // and drops the line.
                        ENP enp = new ENP
                        {
                            FileID = SMEVFile.fileID,
                            Date = datesta,
                            INN = row[6].ToString(),
                            INNAdb = row[11].ToString(),
                            KBK = row[3].ToString(),
                            Oktmo = row[4].ToString(),
                            KPP = row[7].ToString(),
                            KPPAdb = row[12].ToString(),
                            Summ = Double.Parse(row[13].ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                            Naim = row[5].ToString()
                        };
                        listENP.Add(enp);

                    }
                    catch (Exception ex) { Services.Logger.Info(ex); }

                }
                try
                {
                    bool result = false;
                    // As in the other imports, the check runs on the UI thread, and a false result
                    // returns without inserting.
                    await Avalonia.Threading.Dispatcher.UIThread.Invoke(async () =>
                    {
                        result = await PgSQLWorker.CkeckEnpPeriod(listENP);
                    });
                    if (!result)
                    {
                        return false;
                    }
                    PgSQLWorker.BulkInsertEnp(listENP);
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 1, "");

                }
                catch (Exception ex)
                {
                    // The exception goes to Logger.Error as well as to the status-2 log entry.
                    Services.Logger.Error(ex);
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                if (SMEVFile.fileID == null || SMEVFile.fileID == 0)
                {
                    SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");
                }
                PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                return false;
            }

            return isReady;
        }
        /// <summary>
        /// Identical in steps to ParseNPL, including the Logger.Error calls in both catch blocks,
        /// and reads the same pipe-separated windows-1251 layout.
        /// </summary>
        public static async Task<bool> ParseNPG(string filePath)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            bool isReady = true;

            string fileName = Path.GetFileName(filePath);
            SMEVFile SMEVFile = new SMEVFile
            { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };
            SVZACHResponse SVZACH = new SVZACHResponse();
            GetResponseResponse response = new GetResponseResponse();
            Envelope envelope = new Envelope();
            List<ENP> listENP = new List<ENP>();
            try
            {

                SMEVFile = new SMEVFile
                { fileName = fileName, filePath = filePath, SMEVType = SMEVType.ENP };

                SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");

                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                Encoding encoding = Encoding.GetEncoding("windows-1251");
                string[] readText = File.ReadAllLines(filePath, encoding);
                var startRow = 4;
                var rowCount = readText.Length;
                for (int i = startRow; i < rowCount; i++)
                {
                    string[] row = readText[i].Split('|');
                    try
                    {
                        DateTime datesta;
                        datesta = DateTime.MinValue;
                        string date = "";
                        if (row[1].ToString() != "")
                        {
                            date = row[1].ToString();
                        }
                        else
                        {
                            date = row[10].ToString();
                        }
                        if (date != "")
                        {
                            try
                            {
                                // "31.12.2023" is taken as 31 December 2023. A string that none of
                                // the four formats accept leaves Year at 1, and the line is
                                // skipped.
                                datesta = DateTime.ParseExact(date, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch { }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M.dd.yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "M/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }

                            if (datesta.Year == 1)
                            {
                                try
                                {
                                    datesta = DateTime.ParseExact(date, "yyyy.MM.dd h:mm:ss tt",System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }

                        }
                        else
                        {
                            continue;
                        }
                        // A date that no format matches skips the line too.
                        if (datesta.Year == 1)
                        {
                            continue;
                        }

                        // FileID ties every row to the status-0 log entry made for this file
                        // before parsing.
                        ENP enp = new ENP
                        {
                            FileID = SMEVFile.fileID,
                            Date = datesta,
                            INN = row[6].ToString(),
                            INNAdb = row[11].ToString(),
                            KBK = row[3].ToString(),
                            Oktmo = row[4].ToString(),
                            KPP = row[7].ToString(),
                            KPPAdb = row[12].ToString(),
                            Summ = Double.Parse(row[13].ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
                            Naim = row[5].ToString()
                        };
                        listENP.Add(enp);

                    }
                    catch (Exception ex) { Services.Logger.Info(ex); }

                }
                try
                {
                    bool result = false;
                    // result stays false unless CkeckEnpPeriod completes and returns true. An
                    // exception there goes to the catch, which logs status 2 and also returns
                    // false.
                    await Avalonia.Threading.Dispatcher.UIThread.Invoke(async () =>
                    {
                        result = await PgSQLWorker.CkeckEnpPeriod(listENP);
                    });
                    if (!result)
                    {
                        return false;
                    }
                    // Rows are inserted in one bulk call, and only then is status 1 logged.
                    PgSQLWorker.BulkInsertEnp(listENP);
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 1, "");

                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                    PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                // An id of null or 0 means the status-0 log produced none, so a new one is
                // requested first.
                if (SMEVFile.fileID == null || SMEVFile.fileID == 0)
                {
                    SMEVFile.fileID = PgSQLWorker.ImportSMEVLog(SMEVFile, 0, "");
                }
                PgSQLWorker.ImportSMEVLog(SMEVFile, 2, ex.Message);
                return false;
            }

            // Reached only when both the insert and the status-1 log succeeded.
            return isReady;
        }
    }
}
