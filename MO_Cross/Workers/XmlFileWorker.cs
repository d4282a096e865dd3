/*
 * Loads external files into entity lists for the database layer. ParseENP validates an SMEV
 * response file against an XSD and deserializes its payment records through a chain of fallback
 * root types. It logs each stage through PgSQLWorker and bulk-inserts the records only after a log
 * entry has produced a file ID. ParseDictinaryFile reads either the first sheet of an .xlsx
 * workbook or a delimited text file into a DataTable of string values. The Convert*DataTable
 * methods then map that table's columns by position onto entity lists. The class holds no fields,
 * so calls share no state.
 */
using MO_Cross.Entity;
using MO_Cross.Services;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MO_Cross.Workers
{   // работа с файлами XML
    class XmlFileWorker
    {
        /// <summary>
        /// Returns true only when the records were inserted and status 1 was logged. Every failure
        /// path logs status 2 with a message and returns false.
        /// </summary>
        public static bool ParseENP(string filePath)
        {
            // Registers the code-pages provider so that Encoding.GetEncoding can return legacy
            // code pages such as the 866 requested in ParseDictinaryFile.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string fileName = Path.GetFileName(filePath);
            // This minimal record is what gets logged if the file fails before its response header
            // has been read.
            SMEVFile file = new SMEVFile()
            {
                fileName = fileName,
                filePath = filePath,
                SMEVType = SMEVType.ENP
            };
            string localXmlString;
            string arefacts = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.1";
            string arefactsBacik = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/basic/1.1";
            try
            {
                SVZACHResponse response = new SVZACHResponse();
                Envelope resp1 = new Envelope();
                ResponseMessage resp2 = new ResponseMessage();
                Encoding coding = Encoding.GetEncoding("UTF-8");
                string testXml = File.ReadAllText(filePath, coding);
                // Both message-exchange namespaces are rewritten from 1.1 to 1.2 in the text that
                // is deserialized later. Validation below still reads the unmodified file from
                // disk.
                testXml = testXml.Replace(arefacts, "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/1.2");
                testXml = testXml.Replace(arefactsBacik, "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/basic/1.2");
                XmlSchemaSet schemaSet = new XmlSchemaSet();
                schemaSet.Add("urn://x-artefacts-fns-svzach/root/310-83/4.0.0", @"schemas/enp/schemas.xsd");
                // Validates the original file from disk, not the rewritten text, against the
                // single schema added for the SVZACH root namespace.
                System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Load(filePath);
                bool errors = false;
                List<string> errList = new List<string>();
                doc.Validate(schemaSet, (o, e) =>
                {
                    // Only the first ten messages are kept, but any error sets the flag.
                    if (errList.Count < 10)
                    {
                        errList.Add(e.Message);
                    }
                    errors = true;
                });
                // An invalid file is logged twice: the status 0 call returns a file ID, then
                // status 2 carries the messages joined with ';'.
                if (errors)
                {
                    file.fileID = PgSQLWorker.ImportSMEVLog(file, 0);
                    PgSQLWorker.ImportSMEVLog(file, 2, String.Join(";", errList));
                    return false;
                }
                localXmlString = testXml;
                try
                {
                    // Deserialization of the rewritten text tries smaller and smaller roots in
                    // turn: the full Envelope, then GetResponseResponse, then ResponseMessage,
                    // then SVZACHResponse itself. Each failure falls through to the next catch.
                    var serializer = new XmlSerializer(typeof(Envelope));
                    using (StringReader reader = new StringReader(localXmlString))
                    {
                        response = ((Envelope)serializer.Deserialize(reader)).Body.GetResponseResponse.ResponseMessage.Response.SenderProvidedResponseData.MessagePrimaryContent.SVZACHResponse;
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        var serializer = new XmlSerializer(typeof(GetResponseResponse));
                        using (StringReader reader = new StringReader(localXmlString))
                        {
                            response = ((GetResponseResponse)serializer.Deserialize(reader)).ResponseMessage.Response.SenderProvidedResponseData.MessagePrimaryContent.SVZACHResponse;
                        }
                    }
                    catch (Exception)
                    {
                        try
                        {
                            var serializer = new XmlSerializer(typeof(ResponseMessage));
                            using (StringReader reader = new StringReader(localXmlString))
                            {
                                response = ((ResponseMessage)serializer.Deserialize(reader)).Response.SenderProvidedResponseData.MessagePrimaryContent.SVZACHResponse;
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var serializer = new XmlSerializer(typeof(SVZACHResponse));
                                using (StringReader reader = new StringReader(localXmlString))
                                {
                                    response = (SVZACHResponse)serializer.Deserialize(reader);
                                }
                            }
                            catch (Exception)
                            {
                                string localStr = "";
                                // As a last resort, cuts out the first prefixed SVZACHResponse
                                // element and deserializes it alone. The match is lazy, spans
                                // lines and ignores case. With no match the reader gets an empty
                                // string, Deserialize throws, and the outer catch logs the
                                // failure.
                                Regex regexSVZACH = new Regex("(<SVZACHResponse:SVZACHResponse)(.*?)(</SVZACHResponse:SVZACHResponse>)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                                MatchCollection regex1Matches = regexSVZACH.Matches(localXmlString);
                                if (regex1Matches.Count > 0)
                                {
                                    localStr = regex1Matches[0].Value;
                                }
                                var serializer = new XmlSerializer(typeof(SVZACHResponse));
                                using (StringReader reader = new StringReader(localStr))
                                {
                                    response = (SVZACHResponse)serializer.Deserialize(reader);
                                }
                            }
                        }
                    }
                }
                // A new record carries the identifiers and message numbering read from the
                // response. It replaces the earlier record, which never received an ID on this
                // path.
                file = new SMEVFile()
                {
                    fileName = fileName,
                    filePath = filePath,
                    SMEVType = SMEVType.ENP,
                    RequestID = response.RequestID,
                    ResponseID = response.ResponseID,
                    MessageNumber = response.MessageNumber,
                    MessageCount = response.MessageCount
                };
                // Status 0 is logged first because the ID it returns is stamped on every inserted
                // record.
                file.fileID = PgSQLWorker.ImportSMEVLog(file, 0);
                try
                {
                    // Insert failures are logged with status 2 against the ID already obtained.
                    // This includes a null record array, which fails inside convertENPResponse.
                    PgSQLWorker.BulkInsertEnp(convertENPResponse(response.ENPResponse, file.fileID));
                    PgSQLWorker.ImportSMEVLog(file, 1);
                }
                catch (Exception ex2)
                {
                    PgSQLWorker.ImportSMEVLog(file, 2, ex2.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
                // An ID is requested only if none exists yet, so a failure after the first log
                // call does not create a second entry.
                if (file.fileID == null || file.fileID == 0)
                {
                    file.fileID = PgSQLWorker.ImportSMEVLog(file, 0);
                }
                PgSQLWorker.ImportSMEVLog(file, 2, ex.Message);
                return false;
            }
            return true;
        }   // разбор файла Единого Налогового Платежа для СМЭВ 3.0

        /// <summary>
        /// Copies each response record into an ENP entity tagged with the log file ID. A null array
        /// throws when foreach starts.
        /// </summary>
        private static List<ENP> convertENPResponse(ENPResponse[] resp, int? fileID)
        {
            List<ENP> result = new List<ENP>();
            foreach (ENPResponse enp in resp)
            {
                result.Add(new ENP()
                {
                    FileID = fileID,
                    Naim = enp.Naim,
                    Date = enp.Date,
                    INN = enp.INN,
                    INNAdb = enp.INNAdb,
                    KBK = enp.KBK,
                    KPP = enp.KPP,
                    KPPAdb = enp.KPPAdb,
                    Summ = enp.Summ,
                    Oktmo = enp.OKTMO
                });
            }
            return result;
        }   // преобразование ответа в датасет

        /// <summary>
        /// Парсинг файлов-справочников: Excel 2007 (fed_budget, reg_budget, okved_list) и текстовых (kbk и прочие)
        /// </summary>
        public static DataTable ParseDictinaryFile(string filePath, string dict)
        {
            // Every cell becomes a string column value; no types are inferred.
            DataTable result = new DataTable();
            // Only these three dictionary names are read as .xlsx. Every other name, kbk included,
            // is read as delimited text.
            if (dict == "fed_budget" || dict == "reg_budget" || dict == "okved_list") // Excel 2007
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var workbook = new XSSFWorkbook(stream);
                    NPOI.SS.UserModel.ISheet sheet = workbook.GetSheetAt(0);
                    NPOI.SS.UserModel.IRow headerRow = sheet.GetRow(0);
                    // Row 0 supplies the column names, and its LastCellNum (one past the last cell
                    // index) fixes the column count. The header needs a cell at every index below
                    // that, because a missing cell fails on ToString.
                    int cellCount = headerRow.LastCellNum;
                    for (int j = 0; j < cellCount; j++)
                    {
                        NPOI.SS.UserModel.ICell cell = headerRow.GetCell(j);
                        result.Columns.Add(cell.ToString());
                    }
                    int rowCount = sheet.LastRowNum;
                    // Data rows run from the row after the first through LastRowNum inclusive.
                    // Rows that NPOI returns as null are not added, so blank rows disappear
                    // instead of becoming empty rows.
                    for (int i = (sheet.FirstRowNum + 1); i <= rowCount; i++)
                    {
                        NPOI.SS.UserModel.IRow row = sheet.GetRow(i);
                        DataRow dataRow = result.NewRow();
                        if (row != null)
                        {
                            for (int j = row.FirstCellNum; j < cellCount; j++)
                            {
                                // FirstCellNum is -1 for a row with no cells, so this guard keeps
                                // the index valid. Cells missing from a row leave DBNull in that
                                // column.
                                if (j >= 0)
                                {
                                    NPOI.SS.UserModel.ICell cell = row.GetCell(j);
                                    if (cell != null)
                                        dataRow[j] = cell.ToString();
                                }
                            }
                            result.Rows.Add(dataRow);
                        }
                    }
                }
            }
            else // текстовые справочники
            {
                char delimiter = ';';
                Encoding encoding = Encoding.Default;
                int startLine = 0;
                if (dict == "kbk")
                {
                    delimiter = '|';
                    encoding = Encoding.GetEncoding(866);
                    startLine = 1;
                }
                string[] lines = File.ReadAllLines(filePath, encoding);
                // An empty file yields a table with no columns or rows. For kbk, a file with only
                // one line fails on lines[1].
                if (lines.Length > 0)
                {
                    // The column count comes from the first line read, and columns are named "1",
                    // "2", ... by position rather than by header text.
                    string[] columns = lines[startLine].Replace("\"", "").Split(delimiter);
                    for (int i = 0; i < columns.Length; i++)
                    {
                        columns[i] = (i + 1).ToString();
                        result.Columns.Add(new DataColumn(columns[i]));
                    }
                    // The loop starts at startLine, so that first line read is also added as a
                    // data row. Every line needs at least as many fields as that line: fewer
                    // throws, and extras are dropped. Double quotes are stripped before splitting,
                    // so quoted fields that contain the delimiter are split as well.
                    for (int i = startLine; i < lines.Length; i++)
                    {
                        string[] content = lines[i].Replace("\"", "").Split(delimiter);
                        DataRow data = result.NewRow();
                        int j = 0;
                        foreach (string column in columns)
                        {
                            data[column] = content[j++];
                        }
                        result.Rows.Add(data);
                    }
                }
            }
            return result;
        }   // разбор файлов - справочников

        public static List<OKTMO> ConvertOKTMODataTable(DataTable dt)
        {
            List<OKTMO> list = new List<OKTMO>();
            foreach (DataRow data in dt.Rows)
            {
                OKTMO it = new OKTMO();
                // The code joins columns 0-2 when column 5 is "1" and columns 0-3 otherwise. For
                // example, "45","000","000","001" with column 5 as "2" gives "45000000001". Column
                // 4 is never read.
                it.kod = data[5].ToString() == "1" ? $"{data[0]}{data[1]}{data[2]}" : $"{data[0]}{data[1]}{data[2]}{data[3]}";
                it.razdel = data[5].ToString();
                it.naim = data[6].ToString();
                it.centrum = data[7].ToString();
                it.coment = data[8].ToString();
                list.Add(it);
            }
            return list;
        }   // конвертирование таблицы ОКТМО

        public static List<OKVED> ConvertOKVEDDataTable(DataTable dt)
        {
            List<OKVED> list = new List<OKVED>();
            foreach (DataRow data in dt.Rows)
            {
                OKVED it = new OKVED();
                it.razdel = data[0].ToString();
                it.kod = data[1].ToString();
                it.naim = data[2].ToString();
                // Only the first three columns are read, and text is left empty.
                it.text = "";
                list.Add(it);
            }
            return list;
        }   // конвертирование таблицы ОКВЭД

        public static List<KBK> ConvertKBKDataTable(DataTable dt, int year = 0)
        {
            List<KBK> list = new List<KBK>();
            foreach (DataRow data in dt.Rows)
            {
                KBK it = new KBK();
                // Columns 0-7 are concatenated into one code string and column 8 is the name. The
                // year is stamped on every item and is 0 when not supplied.
                it.kod = $"{data[0]}{data[1]}{data[2]}{data[3]}{data[4]}{data[5]}{data[6]}{data[7]}";
                it.naim = data[8].ToString();
                it.year = year;
                list.Add(it);
            }
            return list;
        }   // конвертирование таблицы КБК

        public static List<OKVEDList> ConvertOKVEDListDataTable(DataTable dt)
        {
            List<OKVEDList> list = new List<OKVEDList>();
            foreach (DataRow data in dt.Rows)
            {
                OKVEDList it = new OKVEDList();
                // Copies eight columns by position, as strings.
                it.id = data[0].ToString();
                it.name_str = data[1].ToString();
                it.OKVED = data[2].ToString();
                it.Kod_str = data[3].ToString();
                it.nachalo = data[4].ToString();
                it.konec = data[5].ToString();
                it.Kod_str1 = data[6].ToString();
                it.adm = data[7].ToString();
                list.Add(it);
            }
            return list;
        }   // конвертирование таблицы ОКВЭД

        public static List<FedBudget> ConvertFedBudgetDataTable(DataTable dt)
        {
            List<FedBudget> list = new List<FedBudget>();
            foreach (DataRow data in dt.Rows)
            {
                FedBudget it = new FedBudget();
                it.KOD = data[0].ToString();
                it.NAIM = data[1].ToString();
                // Empty amount cells become "0". This includes DBNull from missing Excel cells,
                // because DBNull's ToString is empty. Code and name are copied unchanged, and
                // OKTMO is left empty.
                it.FED_BUD = data[2].ToString() == "" ? "0" : data[2].ToString();
                it.REG_BUD = data[3].ToString() == "" ? "0" : data[3].ToString();
                it.BUD_M_MR = data[4].ToString() == "" ? "0" : data[4].ToString();
                it.BUD_M_P = data[5].ToString() == "" ? "0" : data[5].ToString();
                it.BUD_M_GO = data[6].ToString() == "" ? "0" : data[6].ToString();
                it.BUD_M_DOP = data[7].ToString() == "" ? "0" : data[7].ToString();
                it.BUD_M_GD = data[8].ToString() == "" ? "0" : data[8].ToString();
                it.BUD_M_VR = data[9].ToString() == "" ? "0" : data[9].ToString();
                it.BUD_M_PS = data[10].ToString() == "" ? "0" : data[10].ToString();
                it.BUD_DR_REG = data[11].ToString() == "" ? "0" : data[11].ToString();
                it.BUD_FFOMS = data[12].ToString() == "" ? "0" : data[12].ToString();
                it.BUD_TFOMS = data[13].ToString() == "" ? "0" : data[13].ToString();
                it.BUD_FSS = data[14].ToString() == "" ? "0" : data[14].ToString();
                it.BUD_PFR = data[15].ToString() == "" ? "0" : data[15].ToString();
                it.OKTMO = "";
                list.Add(it);
            }
            return list;
        }   // конвертирование таблицы федерального бюджета

        public static List<RegBudget> ConvertRegBudgetDataTable(DataTable dt)
        {
            List<RegBudget> list = new List<RegBudget>();
            foreach (DataRow data in dt.Rows)
            {
                RegBudget it = new RegBudget();
                // Unlike the federal table, column 0 is the OKTMO and the amounts start at column
                // 3. Column 16 (OKATO) is not defaulted to "0".
                it.OKTMO = data[0].ToString();
                it.KOD = data[1].ToString();
                it.NAIM = data[2].ToString();
                it.REG_BUD = data[3].ToString() == "" ? "0" : data[3].ToString();
                it.BUD_M_MR = data[4].ToString() == "" ? "0" : data[4].ToString();
                it.BUD_M_P = data[5].ToString() == "" ? "0" : data[5].ToString();
                it.BUD_M_GO = data[6].ToString() == "" ? "0" : data[6].ToString();
                it.BUD_M_DOP = data[7].ToString() == "" ? "0" : data[7].ToString();
                it.BUD_M_GD = data[8].ToString() == "" ? "0" : data[8].ToString();
                it.BUD_M_VR = data[9].ToString() == "" ? "0" : data[9].ToString();
                it.BUD_M_PS = data[10].ToString() == "" ? "0" : data[10].ToString();
                it.BUD_DR_REG = data[11].ToString() == "" ? "0" : data[11].ToString();
                it.BUD_FFOMS = data[12].ToString() == "" ? "0" : data[12].ToString();
                it.BUD_TFOMS = data[13].ToString() == "" ? "0" : data[13].ToString();
                it.BUD_FSS = data[14].ToString() == "" ? "0" : data[14].ToString();
                it.BUD_PFR = data[15].ToString() == "" ? "0" : data[15].ToString();
                it.OKATO = data[16].ToString();
                list.Add(it);
            }
            return list;
        }   // конвертирование таблицы регионального бюджета

        private static DataTable ConvertToDataTable<T>(IList<T> data)
        {   // конвертирование общим способом
            // Builds columns from T's properties and unwraps Nullable<T> to its underlying type,
            // because DataColumn does not accept nullable types. Null property values are stored
            // as DBNull.
            System.ComponentModel.PropertyDescriptorCollection properties = System.ComponentModel.TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();
            foreach (System.ComponentModel.PropertyDescriptor prop in properties)
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            foreach (T item in data)
            {
                DataRow row = table.NewRow();
                foreach (System.ComponentModel.PropertyDescriptor prop in properties)
                    row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }   
    }
}
