/*
 * Reads a colon-delimited windows-1251 report file line by line into a TAXFile record and BC_KLS
 * rows that are handed to PgSQLWorker, and turns dictionary files (xlsx workbooks or delimited
 * text) into string DataTables and then into entity lists. ParseBcKls first collects header keys
 * and logs the file with ImportLog to get its id. It then gathers rows between "@@@" markers and
 * bulk-inserts each document's rows when the next marker or the end of file is reached. Progress
 * is shown by stepping a ProgressBar once per line read, marshalled to the Avalonia UI thread. The
 * Convert*DataTable methods read tables purely by column position, so the source file's column
 * order decides which property gets each value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;
using MO_Cross.Entity;
using MO_Cross.Services;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Avalonia.Controls;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Data;
using Avalonia.Controls.Primitives;
using System.Text.RegularExpressions;

namespace MO_Cross.Workers
{
    /// <summary>
    /// Has no fields. Each method works only on its arguments and locals, so separate calls share
    /// no parsing state.
    /// </summary>
    class FileWorker
    {
        /// <summary>
        /// Invoke runs the assignment on the UI thread and blocks the caller until it is applied,
        /// so a following UpdateProgressBar call already sees the new Maximum.
        /// </summary>
        private static void SetProgressBarMaximum(ProgressBar progressBar, int maximum)
        {
            Dispatcher.UIThread.Invoke(new Action(() =>
            {
                progressBar.Maximum = maximum;
            }));
        }

        // Метод потокобезопасного обновления ProgressBar на form
        private static void UpdateProgressBar(ProgressBar progressBar)
        {
            // ParseBcKls passes null by default, so progress reporting is optional and every call
            // is then a no-op.
            if (progressBar == null)
            {
                return;
            }
            // Invoke makes the caller wait for the UI thread, so the bar advances in step with the
            // reader. Value is never pushed past Maximum: with Maximum 100 and Value 100, further
            // calls change nothing, so a file with more lines than expected does not overflow the
            // bar.
            Dispatcher.UIThread.Invoke(new Action(() =>
            {
                if (progressBar.Maximum > progressBar.Value)
                {
                    progressBar.Value += 1;
                }
            }));
        }

        // Метод разбора бухгалтерской полной отчетности
        public static async void ParseBcKls(string filePath, ProgressBar progressBar = null)
        {
            // Has no await of its own, so despite being async void it runs to the end on the
            // calling thread before returning, and reaches the UI only through Dispatcher calls.
            // Exceptions inside the read loop are caught below; ones thrown before it, such as
            // when opening the file, leave the async void method uncaught. The code-page provider
            // is registered so that GetEncoding can return windows-1251 on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Определяем кодировку файла
            string enc = "windows-1251";
            // Only the first character is used as the split character. Each keyed line has the
            // form key:value, and only line[1] is read, so a value that itself contains ':' is cut
            // at that colon.
            string delimeter = ":";

            // Объявляем файл
            TAXFile tf = new TAXFile();

            // Определяем размер файла
            FileInfo fi = new FileInfo(filePath);
            // Size in bytes, stored in the TAXFile record that is passed to ImportLog.
            long fz = fi.Length;

            // Открываем файл на чтение
            Encoding encoding = Encoding.GetEncoding(enc);

            // The using block disposes the reader even on the early return in the catch. The
            // explicit Close calls only end reading sooner.
            using (StreamReader sr = new StreamReader(filePath, encoding))
            {
                // Header values start as null and stay null in the TAXFile when their key does not
                // appear in the header block.
                string FileName = null;
                string FileType = null;
                string RecipientName = null;
                string SenderName = null;
                string SenderPhone = null;
                string SenderPosition = null;
                string SenderFIO = null;
                string DocsCount = null;

                // Month and year of the reported period, filled from the ВерсПрог value or,
                // failing that, from the file name.
                int? FileYear = null;
                int? FileMonth = null;

                // Document-level values copied onto every row built until the next "@@@" resets
                // them. The 10xxx codes default to the text "0".
                string DocID = "";
                string S10100 = "0";
                string S10200 = "0";
                string S10300 = "0";
                // Unlike DocID and the 10xxx codes, the date is not reset at "@@@", so a document
                // without a ДатаДок line keeps the previous document's date.
                DateTime? DATA_DOK = null;

                // return_work becomes true once the TAXFile is built and logged, so the header is
                // registered one time per file. is_first becomes true at the first "@@@"; before
                // that, no rows are built.
                bool return_work = false;
                bool is_first = false;

                // bc is rebuilt on each pass that reaches the field chain. BC_rows holds only the
                // current document's rows; after BulkInsertBcKls it is replaced by a new list.
                BC_KLS bc = new BC_KLS();
                List<BC_KLS> BC_rows = new List<BC_KLS>();

                // Задаём первую строку
                string next_line = "";

                // Построчно разбираем файл
                next_line = sr.ReadLine();

                // Each pass starts on an unprocessed line and runs a fixed chain of key checks.
                // When a check matches, it stores the value, reads the next line and re-splits it,
                // so the next check tests that new line. Consecutive keys are consumed in one pass
                // only when they appear in the same order as the checks. The line where the chain
                // stops stays in next_line and starts the next pass.
                while (next_line != null)
                {
                    // Any exception in a pass ends the whole import in the catch below. Examples
                    // are a keyed line without ':' (line[1] out of range) and a number or date
                    // that cannot be parsed.
                    try
                    {
                        next_line.Trim();
                        // Keeps the reference of the line this pass started on. The check near the
                        // end compares references, not text, to learn whether any branch read a
                        // new line.
                        string pass_line = next_line;
                        // For "ИдФайл:value" the split gives ["ИдФайл", "value"]. line[0] is the
                        // key that every check below compares.
                        string[] line = next_line.Split(delimeter.ToCharArray()[0]);

                        // Разбираем в цикле строки файла до тех пор пока не будет признака окончания CRLF (перевод на новую строку)
                        if (line[0] == "ИдФайл")
                        {
                            // Header keys are tested in this order: ИдФайл, ТипИнф, ИдПол,
                            // НаимОтпр, ТелОтпр, ДолжнОтпр, ФИООтпр, ВерсФорм, ВерсПрог, КолДок.
                            // The TAXFile is built at the end of the first pass, so only header
                            // lines that open the file in this order reach it.
                            FileName = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "ТипИнф")
                        {
                            FileType = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "ИдПол")
                        {
                            RecipientName = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "НаимОтпр")
                        {
                            SenderName = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "ТелОтпр")
                        {
                            SenderPhone = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "ДолжнОтпр")
                        {
                            SenderPosition = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "ФИООтпр")
                        {
                            SenderFIO = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "ВерсФорм")
                        {
                            // The form version value is not stored. The line is consumed only so
                            // the chain can move on to ВерсПрог.
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Определяем месяц и год принимаемых данных
                        if (line[0] == "ВерсПрог")
                        {
                            // The period is taken from the text after the last '#'; with no '#',
                            // LastIndexOf gives -1 and the whole value is used. A value ending in
                            // "#03.2024" splits into ["03","2024"], so FileMonth is 3 and FileYear
                            // is 2024. Any other number of dot-separated parts, such as "1.2.3",
                            // falls back to the file name.
                            string[] vers = line[1].Substring(line[1].LastIndexOf('#') + 1).Split('.');
                            if (vers.Count() == 2)
                            {
                                FileMonth = Convert.ToInt32(vers[0]);
                                FileYear = Convert.ToInt32(vers[1]);
                            }
                            else
                            {
                                // The match is "TAX" in any letter case followed by the longest
                                // run of digits in the file name. Characters 15–16 of the match
                                // give the month, and 17–18 give a two-digit year to which 2000 is
                                // added. A match shorter than 19 characters makes Substring throw,
                                // and the catch ends the import. Example: if those four characters
                                // are "0324", the period is month 3 of 2024.
                                Match match = Regex.Match(Path.GetFileName(filePath), @"(TAX)\d+", RegexOptions.IgnoreCase);
                                if (match.Success)
                                {
                                    FileMonth = Convert.ToInt32(match.Value.Substring(15, 2));
                                    FileYear = Convert.ToInt32(match.Value.Substring(17, 2)) + 2000;
                                }
                                else
                                {
                                    // InvokeAsync only queues the message box on the UI thread and
                                    // is not awaited, so parsing does not wait for the user to
                                    // press Ok.
                                    Dispatcher.UIThread.InvokeAsync(new Action(async () => {
                                        var box = MessageBoxManager
                                        .GetMessageBoxStandard("Ошибка файла", "Не распознан период принимаемых данных!\nЗагрузка прервана!",
                                            ButtonEnum.Ok, Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen);
                                        var result = await box.ShowAsync();
                                    }));
                                    // break leaves the while loop, so the statements after the
                                    // loop run while tf is still the empty TAXFile created at the
                                    // start and no rows have been collected.
                                    break;
                                }
                            }
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (line[0] == "КолДок")
                        {
                            // The document count is stored as raw text only.
                            DocsCount = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }

                        // Записываем данные по файлу в экземпляр класса
                        if (!return_work)
                        {
                            // Built once, on the first pass, from the header values read so far.
                            // Header keys found later in the file still update the locals but no
                            // longer reach this record.
                            tf = new TAXFile
                            {
                                fileName = FileName,
                                fileType = FileType,
                                fileYear = FileYear,
                                fileMonth = FileMonth,
                                filePath = filePath,
                                fileSize = fz,
                                recipientName = RecipientName,
                                senderName = SenderName,
                                senderPhone = SenderPhone,
                                senderPosition = SenderPosition,
                                senderFIO = SenderFIO,
                                docsCount = DocsCount
                            };
                            // ImportLog with status 0 registers the file and returns the id that
                            // every BC_KLS row carries as FILE_ID. The same tf is logged again
                            // with status 1 after the loop, or with status 2 in the catch.
                            tf.fileID = PgSQLWorker.ImportLog(tf, 0);
                            return_work = true;
                        }

                        // Разбираем строки документов
                        if (line[0] == "@@@")
                        {
                            // The first "@@@" only opens the document area. Each later one closes
                            // the current document: its rows are bulk-inserted, then the
                            // document-level values are reset. Example: with three "@@@" lines,
                            // BulkInsertBcKls runs twice here, and the rows after the third are
                            // written after the loop.
                            if (is_first)
                            {
                                // Inserting per document keeps only one document's rows in memory.
                                // The catch drops only the rows still waiting in BC_rows, not
                                // those already passed here.
                                PgSQLWorker.BulkInsertBcKls(BC_rows);
                                BC_rows = new List<BC_KLS>();
                                // Очищаем переменные для отчетов
                                DocID = "";
                                S10100 = "0";
                                S10200 = "0";
                                S10300 = "0";
                                // Reading ahead and continuing means the marker line itself never
                                // reaches the row-building code below.
                                next_line = sr.ReadLine();
                                UpdateProgressBar(progressBar);
                                continue;
                            }
                            is_first = true;
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            continue;
                        }
                        // Получаем идентификатор документа
                        if (line[0] == "ИдДок")
                        {
                            // ИдДок, ДатаДок and the 10100/10200/10300 codes are document-level.
                            // They update the shared values that every following row copies,
                            // instead of forming a row of their own.
                            DocID = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Если дата документа
                        if (line[0] == "ДатаДок")
                        {
                            // ParseExact accepts only the dd.MM.yyyy form, for example
                            // "05.03.2024". Any other form throws FormatException, and the catch
                            // ends the import.
                            DATA_DOK = DateTime.ParseExact(line[1], "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Получаем признак вида отчетности
                        if (line[0] == "10100")
                        {
                            S10100 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Получаем признак типа формы
                        if (line[0] == "10200")
                        {
                            S10200 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Получаем признак номера корректировки
                        if (line[0] == "10300")
                        {
                            S10300 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        if (!is_first)
                        {
                            // Until the first "@@@" is seen, no rows are built; the parser reads
                            // the following line and starts a new pass.
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            continue;
                        }

                        // В условии проверки вначале строки могут быть символы равенства или решётки
                        if (line[0] == "###")
                        {
                            // Separator lines are skipped before a row object is created, so they
                            // never produce a row.
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            continue;
                        }
                        if (line[0] == "===")
                        {
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            continue;
                        }

                        // A fresh row is started on every pass that gets here, copying the file id
                        // and the current document-level values. The field checks below then fill
                        // as many consecutive codes as follow in the listed order. Example:
                        // "20100:a", "20200:b", "30100:1.5" fill one row; a following "20100:c" is
                        // left for the next pass and starts a second row.
                        bc = new BC_KLS
                        {
                            FILE_ID = tf.fileID,
                            DOC_ID = DocID,
                            DATADOK = DATA_DOK,
                            S10100 = S10100,
                            S10200 = S10200,
                            S10300 = S10300,
                        };

                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "20100")
                        {
                            // Codes stored in S-prefixed properties keep the value as raw text;
                            // N-prefixed ones are parsed as numbers.
                            bc.S20100 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "20200")
                        {
                            bc.S20200 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "20300")
                        {
                            bc.S20300 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30100")
                        {
                            // Numbers are parsed with the invariant culture, so '.' is the decimal
                            // separator and "1234.56" gives 1234.56. A ',' is read as a group
                            // separator, so "1,5" becomes 15. An empty value throws
                            // FormatException, and the catch ends the import.
                            bc.N30100 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30110")
                        {
                            bc.N30110 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30120")
                        {
                            bc.N30120 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30130")
                        {
                            bc.N30130 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30140")
                        {
                            bc.N30140 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30200")
                        {
                            bc.N30200 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30210")
                        {
                            bc.N30210 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30220")
                        {
                            bc.N30220 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30230")
                        {
                            bc.N30230 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30240")
                        {
                            bc.N30240 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30300")
                        {
                            bc.N30300 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30310")
                        {
                            bc.N30310 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30320")
                        {
                            bc.N30320 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30330")
                        {
                            bc.N30330 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "30340")
                        {
                            bc.N30340 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40100")
                        {
                            // A code that has no check in this chain, or that comes out of the
                            // listed order, stops the chain. That line is then handled on the next
                            // pass and starts a new row.
                            bc.N40100 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40110")
                        {
                            bc.N40110 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40120")
                        {
                            bc.N40120 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40130")
                        {
                            bc.N40130 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40140")
                        {
                            bc.N40140 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40200")
                        {
                            bc.N40200 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40300")
                        {
                            bc.N40300 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40400")
                        {
                            bc.N40400 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40600")
                        {
                            bc.N40600 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40610")
                        {
                            bc.N40610 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40620")
                        {
                            bc.N40620 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40630")
                        {
                            bc.N40630 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40700")
                        {
                            bc.N40700 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40710")
                        {
                            bc.N40710 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40720")
                        {
                            bc.N40720 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40730")
                        {
                            bc.N40730 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40800")
                        {
                            bc.N40800 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40810")
                        {
                            bc.N40810 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40820")
                        {
                            bc.N40820 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "40830")
                        {
                            bc.N40830 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50000")
                        {
                            bc.N50000 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50100")
                        {
                            bc.N50100 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50200")
                        {
                            bc.N50200 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50300")
                        {
                            bc.N50300 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50400")
                        {
                            bc.N50400 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50500")
                        {
                            // Codes 50500 to 50900 are kept as text, unlike the numeric
                            // 50000–50400 just before them.
                            bc.S50500 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50600")
                        {
                            bc.S50600 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50700")
                        {
                            bc.S50700 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50800")
                        {
                            bc.S50800 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "50900")
                        {
                            bc.S50900 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60000")
                        {
                            // 60000 is numeric, while the 60100–60900 codes that follow are text.
                            bc.N60000 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60100")
                        {
                            bc.S60100 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60200")
                        {
                            bc.S60200 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60300")
                        {
                            bc.S60300 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60400")
                        {
                            bc.S60400 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60500")
                        {
                            bc.S60500 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60600")
                        {
                            bc.S60600 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60700")
                        {
                            bc.S60700 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60800")
                        {
                            bc.S60800 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "60900")
                        {
                            bc.S60900 = line[1];
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }
                        // Заполняем экземпляр класса собранными данными по документу
                        if (line[0] == "70000")
                        {
                            // 70000 is the last code in the chain. Whatever line follows it is
                            // left for the next pass, whether it is another code, a separator or
                            // "@@@".
                            bc.N70000 = Convert.ToDouble(line[1], System.Globalization.CultureInfo.InvariantCulture);
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            line = next_line.Split(delimeter.ToCharArray()[0]);
                        }

                        // A line that no branch consumed in this pass is skipped without making a row.
                        if (ReferenceEquals(pass_line, next_line))
                        {
                            next_line = sr.ReadLine();
                            UpdateProgressBar(progressBar);
                            continue;
                        }

                        // The row is added whenever any branch in this pass read a line, including
                        // the document-level checks above.
                        BC_rows.Add(bc);

                    } catch (Exception er)
                    {
                        // Logs the exception, records status 2 for the file through ImportLog and
                        // returns. Rows still waiting in BC_rows are not inserted, and the status
                        // 1 entry after the loop is not written.
                        Services.Logger.Error(er);
                        PgSQLWorker.ImportLog(tf, 2);
                        sr.Close();
                        return;
                    }
                } // Закрывает цикл while

                // Rows of the last document are written when the file ends without a closing "@@@".
                if (BC_rows.Count > 0)
                {
                    PgSQLWorker.BulkInsertBcKls(BC_rows);
                }
                sr.Close();
                // Status 1 is logged when the loop ends, either because the reader reached the end
                // of the file or through the break above.
                PgSQLWorker.ImportLog(tf, 1);
            }
        }

        public static DataTable ParseDictinaryFile(string filePath, string dict)
        {
            // Chooses the reader by dict. The three workbook dictionaries are read from the first
            // sheet of an xlsx file; every other name is read as delimited text. Both branches
            // return a table of strings that the Convert* methods read by column position.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            DataTable dt = new DataTable();

            if (dict == "fed_budget" || dict == "reg_budget" || dict == "okved_list")
            {
                // Открываем файл
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // The whole workbook is loaded from the stream, and only sheet 0 is used.
                    var workbook = new XSSFWorkbook(fs, false);

                    var worksheet = workbook.GetSheetAt(0);

                    // Row 0 supplies the column names from each header cell's text. A missing
                    // header cell or two equal names make the column setup throw, since DataTable
                    // rejects duplicate column names.
                    IRow headrow = worksheet.GetRow(0);

                    // LastCellNum is one past the last cell index, so j < cellcnt visits every
                    // header cell. It also caps how many cells of each data row are read.
                    var cellcnt = headrow.LastCellNum;

                    for (int j = 0; j < cellcnt; j++)
                    {
                        ICell cell = headrow.GetCell(j);
                        dt.Columns.Add(cell.ToString());
                    }

                    var cnt = worksheet.LastRowNum;

                    // Data starts on the row after the first physical row, and LastRowNum is
                    // inclusive. Rows that GetRow returns as null, meaning they were never written
                    // in the sheet, are skipped instead of being added empty.
                    for (int i = worksheet.FirstRowNum + 1; i <= cnt; i++)
                    {
                        IRow row = worksheet.GetRow(i);
                        DataRow dtrow = dt.NewRow();

                        if (row != null)
                        {
                            // FirstCellNum is -1 for a row with no cells, which the j >= 0 guard
                            // filters out. Cells beyond the header width are ignored, and absent
                            // cells stay DBNull, which later converts to an empty string.
                            for (int j = row.FirstCellNum; j < cellcnt; j++)
                            {
                                if (j >= 0)
                                {
                                    ICell cell = row.GetCell(j);
                                    // Every ',' becomes '.', so a cell reading "12,5" is stored as
                                    // "12.5". This applies to text cells as well as numeric ones.
                                    if (cell != null) dtrow[j] = cell.ToString().Replace(',', '.');
                                }
                            }
                            dt.Rows.Add(dtrow);
                        }
                    }
                }
            }
            else
            {
                char dm = ';';
                Encoding en = Encoding.GetEncoding(1251);
                int skp = 0;
                if (dict == "kbk")
                {
                    dm = '|';
                    en = Encoding.GetEncoding(866);
                    skp = 1;
                }
                if (dict == "okved" || dict == "oktmo")
                {
                    en = Encoding.GetEncoding("UTF-8");
                }
                // The whole file is read into memory at once, one string per line.
                string[] lines = File.ReadAllLines(filePath, en);
                if (lines.Length > 0)
                {
                    string[] columns = lines[skp].Replace("\"", "").Split(dm);
                    for (int x = 0; x < columns.Length; x++)
                    {
                        columns[x] = (x + 1).ToString();
                        dt.Columns.Add(new DataColumn(columns[x]));
                    }
                    // Rows also start at skp, so the line used to count columns is loaded as a
                    // data row too.
                    for (int i = skp; i < lines.Length; i++)
                    {
                        // Quotes are removed before splitting, so a quoted field that contains the
                        // delimiter is split into separate values. Each line needs at least as
                        // many fields as the counting line: fewer make values[z++] throw
                        // IndexOutOfRangeException, and extra fields are dropped.
                        string[] values = lines[i].Replace("\"", "").Split(dm);
                        DataRow row = dt.NewRow();
                        int z = 0;
                        foreach (string column in columns)
                        {
                            row[column] = values[z++];
                        }
                        dt.Rows.Add(row);
                    }
                }
            }
            // An empty text file gives a table with no columns and no rows.
            return dt;
        }

        /// <summary>
        /// Needs at least nine columns and reads them by index. Column 5 sets the code length: when
        /// it is "1" the code joins columns 0–2, otherwise columns 0–3. Example: columns 0–3
        /// holding "45", "123", "456", "789" give "45123456" when column 5 is "1", and
        /// "45123456789" for any other value.
        /// </summary>
        public static List<OKTMO> ConvertOKTMODataTable(DataTable dt)
        {
            List<OKTMO> lt = new List<OKTMO>();
            foreach (DataRow row in dt.Rows)
            {
                OKTMO kt = new OKTMO();

                kt.kod = row[5].ToString() == "1" ?
                        $"{row[0]}{row[1]}{row[2]}" :
                        $"{row[0]}{row[1]}{row[2]}{row[3]}";
                kt.razdel = row[5].ToString();
                kt.naim = row[6].ToString();
                kt.centrum = row[7].ToString();
                kt.coment = row[8].ToString();

                lt.Add(kt);
            }
            return lt;
        }

        /// <summary>
        /// Reads columns 0–2 by position as section, code and name. The text property is always set
        /// to an empty string.
        /// </summary>
        public static List<OKVED> ConvertOKVEDDataTable(DataTable dt)
        {
            List<OKVED> lt = new List<OKVED>();
            foreach (DataRow row in dt.Rows)
            {
                OKVED kt = new OKVED();

                kt.razdel = row[0].ToString();
                kt.kod = row[1].ToString();
                kt.naim = row[2].ToString();
                kt.text = "";

                lt.Add(kt);
            }
            return lt;
        }

        /// <summary>
        /// Joins columns 0–7 with no separator into the code and takes column 8 as the name; for
        /// example, the parts "1" through "8" give "12345678". year is copied unchanged and is 0
        /// when the caller omits it.
        /// </summary>
        public static List<KBK> ConvertKBKDataTable(DataTable dt, int year = 0)
        {
            List<KBK> lt = new List<KBK>();
            foreach (DataRow row in dt.Rows)
            {
                KBK kt = new KBK();

                kt.kod = $"{row[0]}{row[1]}{row[2]}{row[3]}{row[4]}{row[5]}{row[6]}{row[7]}";
                kt.naim = row[8].ToString();
                kt.year = year;

                lt.Add(kt);
            }
            return lt;
        }

        /// <summary>
        /// Copies the first eight columns by position as text. Empty cells stay empty strings, with
        /// no "0" default as in the budget converters.
        /// </summary>
        public static List<OKVEDList> ConvertOKVEDListDataTable(DataTable dt)
        {
            List<OKVEDList> lt = new List<OKVEDList>();

            foreach (DataRow row in dt.Rows)
            {
                OKVEDList kt = new OKVEDList();
                kt.id = row[0].ToString();
                kt.name_str = row[1].ToString();
                kt.OKVED = row[2].ToString();
                kt.Kod_str = row[3].ToString();
                kt.nachalo = row[4].ToString();
                kt.konec = row[5].ToString();
                kt.Kod_str1 = row[6].ToString();
                kt.adm = row[7].ToString();

                lt.Add(kt);
            }
            return lt;
        }

        /// <summary>
        /// Needs at least sixteen columns. Columns 2–15 fall back to the text "0" when empty; this
        /// also covers DBNull cells from the workbook reader, because DBNull.ToString() returns an
        /// empty string. KOD and NAIM are copied unchanged, and OKTMO is always set to an empty
        /// string.
        /// </summary>
        public static List<FedBudget> ConvertFedBudgetDataTable(DataTable dt)
        {
            List<FedBudget> lt = new List<FedBudget>();
            foreach (DataRow row in dt.Rows)
            {
                FedBudget kt = new FedBudget();

                kt.KOD = row[0].ToString();
                kt.NAIM = row[1].ToString();
                kt.FED_BUD = row[2].ToString() == "" ? "0" : row[2].ToString();
                kt.REG_BUD = row[3].ToString() == "" ? "0" : row[3].ToString();
                kt.BUD_M_MR = row[4].ToString() == "" ? "0" : row[4].ToString();
                kt.BUD_M_P = row[5].ToString() == "" ? "0" : row[5].ToString();
                kt.BUD_M_GO = row[6].ToString() == "" ? "0" : row[6].ToString();
                kt.BUD_M_DOP = row[7].ToString() == "" ? "0" : row[7].ToString();
                kt.BUD_M_GD = row[8].ToString() == "" ? "0" : row[8].ToString();
                kt.BUD_M_VR = row[9].ToString() == "" ? "0" : row[9].ToString();
                kt.BUD_M_PS = row[10].ToString() == "" ? "0" : row[10].ToString();
                kt.BUD_DR_REG = row[11].ToString() == "" ? "0" : row[11].ToString();
                kt.BUD_FFOMS = row[12].ToString() == "" ? "0" : row[12].ToString();
                kt.BUD_TFOMS = row[13].ToString() == "" ? "0" : row[13].ToString();
                kt.BUD_FSS = row[14].ToString() == "" ? "0" : row[14].ToString();
                kt.BUD_PFR = row[15].ToString() == "" ? "0" : row[15].ToString();
                kt.OKTMO = "";

                lt.Add(kt);
            }
            return lt;
        }

        /// <summary>
        /// Columns 3–15 map to the same budget properties at the same indexes as in the federal
        /// converter, with the same "0" fallback. Here column 0 is OKTMO, the code and name sit in
        /// columns 1 and 2, and OKATO comes from column 16, so at least seventeen columns are
        /// needed.
        /// </summary>
        public static List<RegBudget> ConvertRegBudgetDataTable(DataTable dt)
        {
            List<RegBudget> lt = new List<RegBudget>();
            foreach (DataRow row in dt.Rows)
            {
                RegBudget kt = new RegBudget();

                kt.OKTMO = row[0].ToString();
                kt.KOD = row[1].ToString();
                kt.NAIM = row[2].ToString();
                kt.REG_BUD = row[3].ToString() == "" ? "0" : row[3].ToString();
                kt.BUD_M_MR = row[4].ToString() == "" ? "0" : row[4].ToString();
                kt.BUD_M_P = row[5].ToString() == "" ? "0" : row[5].ToString();
                kt.BUD_M_GO = row[6].ToString() == "" ? "0" : row[6].ToString();
                kt.BUD_M_DOP = row[7].ToString() == "" ? "0" : row[7].ToString();
                kt.BUD_M_GD = row[8].ToString() == "" ? "0" : row[8].ToString();
                kt.BUD_M_VR = row[9].ToString() == "" ? "0" : row[9].ToString();
                kt.BUD_M_PS = row[10].ToString() == "" ? "0" : row[10].ToString();
                kt.BUD_DR_REG = row[11].ToString() == "" ? "0" : row[11].ToString();
                kt.BUD_FFOMS = row[12].ToString() == "" ? "0" : row[12].ToString();
                kt.BUD_TFOMS = row[13].ToString() == "" ? "0" : row[13].ToString();
                kt.BUD_FSS = row[14].ToString() == "" ? "0" : row[14].ToString();
                kt.BUD_PFR = row[15].ToString() == "" ? "0" : row[15].ToString();
                kt.OKATO = row[16].ToString();

                lt.Add(kt);
            }
            return lt;
        }
        /// <summary>
        /// Builds one column per property that TypeDescriptor reports for T, named after the
        /// property. A Nullable&lt;X&gt; property becomes a column of type X, because DataTable
        /// columns cannot hold nullable value types directly. Example: an int? property gives an
        /// Int32 column, and an item whose value is null stores DBNull in that cell.
        /// </summary>
        private static DataTable ConvertToDataTable<T>(IList<T> data)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();
            foreach (PropertyDescriptor prop in properties)
            {
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            }
            foreach (T item in data)
            {
                DataRow row = table.NewRow();
                foreach (PropertyDescriptor prop in properties)
                {
                    // Values are read per item through the same descriptors used for the columns,
                    // so each value lands in the column named after its property.
                    row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
