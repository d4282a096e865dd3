/*
 * Two private static helpers turn a KLSSearchFilters object into one SQL text and run it through
 * PgSQLWorker.GetData; the window itself only wires its DataContext. Each helper builds an inner
 * query over mo_data.bc_kls joined to mo_data.file_info for one year and month, narrowed by the
 * filter fields that are set. It then wraps that query in an outer select whose columns come from
 * the pipe-separated field lists, optionally joined to dictionary tables for names, filtered on a
 * positive sum and grouped. GetDataByFilters maps each returned row into a FindResult by column
 * alias, while GetDataByFiltersDT returns the raw DataTable from the same SQL.
 */
using Avalonia;
using Avalonia.Controls;
using System.Collections.Generic;
using MO_Cross.ViewModels;
using System;
using System.Data;
using MO_Cross.Workers;
using MsBox.Avalonia.Enums;
using MO_Cross.Entity;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using System.Reflection.Emit;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MO_Cross.Services;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls.Utils;
using Avalonia.Controls.ApplicationLifetimes;

namespace MO_Cross.Views
{
    public partial class FindAndViewWindow : Window
    {
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// The window does not create its own view model: it binds to whatever MainView.mvm holds
        /// when the window is constructed.
        /// </summary>
        public FindAndViewWindow()
        {
            InitializeComponent();
            DataContext = MainView.mvm;
        }

        /// <summary>
        /// Builds the query text in three parts (select list, inner source query, outer where and
        /// group by), runs it, and copies every column whose alias it knows into a FindResult. A
        /// column alias such as "2.3" is what links a selected field to a FindResult property, so
        /// the alias text built here and the checks in the mapping loop must stay in step. Errors
        /// thrown while parsing the field lists happen before the try block and reach the caller;
        /// errors from the database call or the mapping are logged and end the loop.
        /// </summary>
        private static List<FindResult> GetDataByFilters(KLSSearchFilters filters )
        {
            string sql = "";

            // KBK, OKTMO and the other code filters go through Prepare helpers before being
            // spliced into LIKE patterns, while OKVED has its own preparation because the value
            // "0" later selects an exact match instead of a prefix.
            string kbk = Prepare.prepareParamName(filters.kbk);
            string oktmo = Prepare.prepareParamName(filters.oktmo);
            string okved = Prepare.prepareOkvedCode(filters.okved);
            // npCode, npStatus, paymentType and the element code are inserted into the SQL exactly
            // as given, so they must already be SQL fragments: comma-separated literals for the IN
            // lists, and for paymentType text that follows "(0 " as in "+ ...".
            string npCode= filters.npCode;
            string npStatus = filters.npStatus;
            string paymentType= filters.paymentType;
            string KBKELementCode = filters.KBKElementCode;
            string KBKELementCodeLegal = filters.KBKElementCode;
            // For the INN and name filters, each single quote is doubled so the value can sit
            // inside a quoted LIKE literal; a null filter stays null and its condition is dropped
            // later by IsNullOrEmpty.
            string privateInn = filters.privateInn?.Replace("'", "''");
            string privateFIO = filters.privateFIO?.Replace("'", "''");
            string privateOKTMO = Prepare.prepareParamName(filters.privateOKTMO);
            string privateInnEmp = filters.privateInnEmp?.Replace("'", "''");
            string legalInn = filters.legalInn?.Replace("'", "''");
            string legalFIO = filters.legalFIO?.Replace("'", "''");
            string legalKBK = Prepare.prepareParamName(filters.legalKBK);
            string legalOKTMO = Prepare.prepareParamName(filters.legalOKTMO);
            string legalOKVED = Prepare.prepareParamName(filters.legalOKVED);

            // mainFields collects the outer select list, each entry prefixed with a comma; the
            // leading comma is removed once all fields are added.
            string mainFields = "";

            if (!string.IsNullOrEmpty(filters.mainFieldsName))
            {
                // Each item is expected to hold a label, a space and the column name in square
                // brackets. For an item "2.3. Name [S20300]", name is "2.3." and value is
                // "S20300", giving ,"S20300" as "2.3". An item without '[' makes Split('[')[1]
                // throw IndexOutOfRangeException, and an empty label makes Substring throw.
                foreach (string item in filters.mainFieldsName.Split('|'))
                {
                    string name = item.Split(' ')[0].Trim();
                    string value = item.Split('[')[1].Replace("]", "").Trim();
                    // The label's last character, the trailing dot in the example, is cut off so
                    // the alias becomes "2.3", which is the exact key the mapping loop below looks
                    // for.
                    mainFields += $",\"{value}\" as \"{ name.Substring(0,name.Length-1) }\"";
                }
            }

            // summFields starts as the literal 0 so every N column can be appended as " + column"
            // and the sum still parses as SQL when no N column is chosen.
            string summFields = "0";

            if (!string.IsNullOrEmpty(filters.fieldsName))
            {
                // Items in fieldsName are parsed like those in mainFieldsName, but their column
                // prefix decides how they enter the select list: S columns as plain values, others
                // rounded, N columns also counted in the positive-sum filter.
                foreach (string item in filters.fieldsName.Split('|'))
                {
                    string name = item.Split(' ')[0].Trim();
                    string value = item.Split('[')[1].Replace("]", "").Trim();
                    // An S column is selected as-is only when there is no grouping or the group
                    // list names it, because a plain column that is not grouped cannot appear next
                    // to SUM aggregates. groupFieldsName has to be an empty string, not null, when
                    // there is no grouping, since a null value is not equal to "" and reaches
                    // Contains.
                    if (value.StartsWith("S"))
                    {
                        if (filters.groupFieldsName == "" || filters.groupFieldsName.Contains(value))
                        {
                            mainFields += $",\"{value}\" as \"{name.Substring(0, name.Length - 1)}\"";
                            continue;//Если выбрал строковое поле и оно присутствует в гроуп баи то добавляем его
                        }
                    }                                                           
                    // An S column that failed the test above is left out of the select list.
                    if (value.StartsWith("S"))
                    {
                        continue; // Если выбрал строковое поле, которого нет в ГРУПП БАЙ, то только пропускаем дальше без добавления
                    }
                    // With grouping, each non-S column is summed inside its group; without
                    // grouping it is taken row by row. Both forms divide by measureUnit and round
                    // to decimalNumbers, so with measureUnit 1000 and decimalNumbers 2 the N30100
                    // column becomes ROUND(SUM("N30100")/1000,2) as "3.1".
                    if (!string.IsNullOrEmpty(filters.groupFieldsName))
                    {
                        mainFields += $",ROUND(SUM(\"{value}\")/{filters.measureUnit},{filters.decimalNumbers}) as \"{name.Substring(0, name.Length - 1)}\"";
                    }
                    else
                    {
                        mainFields += $",ROUND(\"{value}\"/{filters.measureUnit},{filters.decimalNumbers}) as \"{name.Substring(0, name.Length - 1)}\"";
                    }
                    // Only N columns are added to summFields. Choosing N30100 and N30200 gives 0 +
                    // "N30100" + "N30200", which later becomes the condition that this total is
                    // above zero; columns with another non-S prefix are rounded but not counted.
                    if (value.StartsWith("N"))
                    {
                        summFields += " + \""+ value + "\"";
                    }
                }
            }   

            // Drops the comma in front of the first entry so the select list starts with a column.
            if (!string.IsNullOrEmpty(mainFields))
                mainFields = mainFields.Substring(1);

            // The inner query picks all bc_kls columns for rows whose file matches the requested
            // year and month, then adds one AND condition per non-empty filter: LIKE with a
            // trailing % for prefix filters, IN lists for the code filters, the two characters
            // from position 12 of S20300 for the element code, and an exact '0' match when the
            // prepared OKVED is "0". year and month are inserted as they are, without quotes.
            string source = $"SELECT a.* " +
		$"FROM  mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {filters.year} and f.file_month = {filters.month} " +
				$" {(string.IsNullOrEmpty(kbk) ? "" : " and a.\"S20300\" like '"+ kbk + "%' ")}" +
				$"{(string.IsNullOrEmpty(oktmo) ? "" : " and a.\"S20200\" like '" + oktmo + "%' ")}" +
				$"{(string.IsNullOrEmpty(okved) ? "" : (okved=="0"? " and a.\"S10100\" = '0' ": " and a.\"S10100\" like '" + okved + "%' "))}" +
				$"{(string.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\" in (" + npCode + ") ")}" +
				$"{(string.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}" +
				$"{(string.IsNullOrEmpty(paymentType) ? "" : " and (0 " + paymentType + ")>0 ")}" +
				$"{(string.IsNullOrEmpty(KBKELementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKELementCode + ") ")}" +
				$"{(string.IsNullOrEmpty(KBKELementCodeLegal) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKELementCodeLegal + ") ")}" +
                                    $"{(string.IsNullOrEmpty(privateInn) ? "" : " and a.\"S50700\" like '" + privateInn + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(privateFIO) ? "" : " and a.\"S50500\" like '" + privateFIO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(privateOKTMO) ? "" : " and a.\"S50900\" like '" + privateOKTMO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(privateInnEmp) ? "" : " and a.\"S60200\" like '" + privateInnEmp + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalInn) ? "" : " and a.\"S60500\" like '" + legalInn + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalFIO) ? "" : " and a.\"S60400\" like '" + legalFIO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalKBK) ? "" : " and a.\"S60700\" like '" + legalKBK + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalOKTMO) ? "" : " and a.\"S60800\" like '" + legalOKTMO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalOKVED) ? "" : " and a.\"S60900\" like '" + legalOKVED + "%' ")}" +
                "";

            // When isNullString is set, rows whose selected N columns total zero or less are kept.
            // Otherwise the outer query keeps only rows where that total is above zero, and the
            // filter is applied before grouping.
            if (filters.isNullString)
            {
                summFields = "";
            }
            else
            {
                summFields = " where (" + summFields + ") > 0 ";
            }

            string groupBy = "";
            // groupFieldsName is appended after "group by" word for word, so it must be a SQL
            // column list that matches the column names in the select list.
            if (!string.IsNullOrEmpty(filters.groupFieldsName))
            {
                groupBy = " group by " + filters.groupFieldsName;
            }

            // Without grouping, the name columns from the KBK, OKTMO and OKVED dictionaries are
            // added and joined whenever mainFieldsName mentions S20300, S20200 or S10100. This
            // test uses Contains directly, so mainFieldsName must not be null here even though the
            // loop above allows it.
            if (filters.groupFieldsName == "")
            {
                // The KBK dictionary is collapsed to one row per KOD with max(NAIM) before the
                // left join, so a code that appears several times in mo_data's dictionary still
                // yields one output row. The OKTMO and OKVED joins use their tables directly, so
                // repeated codes there would repeat rows.
                sql = $" select " +
                        $"{(filters.mainFieldsName.Contains("S20300") ? " b1.NAIM \"Наименование КБК\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S20200") ? " b2.NAIM \"Наименование ОКТMО\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S10100") ? " b3.NAIM \"Наименование ОКВЭД\", " : "")}" +
                        $"{mainFields}\r\n" +
                    $"from ({source}) t\r\n" +
        $"{(filters.mainFieldsName.Contains("S20300") ? " left join (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b1 ON b1.KOD = t.\"S20300\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S20200") ? " left join mo_dict.OKTMO b2 ON b2.KOD = t.\"S20200\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S10100") ? " left join mo_dict.okved_all b3 ON b3.KOD = t.\"S10100\" " : "")}" +
                    $"{summFields}" +
                    $"{groupBy}" +
                    $"";
            }
            else
            {
                // With grouping, a dictionary name is added only when its code is both selected
                // and grouped on, and it is wrapped in max() so it is valid next to the group by.
                // Since the code is grouped, each group has one code and max() just returns its
                // name.
                sql = $" select " +
                        $"{(filters.mainFieldsName.Contains("S20300") && filters.groupFieldsName.Contains("S20300") ? " max(b1.NAIM) \"Наименование КБК\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S20200") && filters.groupFieldsName.Contains("S20200") ? " max(b2.NAIM) \"Наименование ОКТMО\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S10100") && filters.groupFieldsName.Contains("S10100") ? " max(b3.NAIM) \"Наименование ОКВЭД\", " : "")}" +
                        $"{mainFields}\r\n" +
                    $"from ({source}) t\r\n" +
        $"{(filters.mainFieldsName.Contains("S20300") && filters.groupFieldsName.Contains("S20300") ? " left join (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b1 ON b1.KOD = t.\"S20300\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S20200") && filters.groupFieldsName.Contains("S20200") ? " left join mo_dict.OKTMO b2 ON b2.KOD = t.\"S20200\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S10100") && filters.groupFieldsName.Contains("S10100") ? " left join mo_dict.okved_all b3 ON b3.KOD = t.\"S10100\" " : "")}" +
                    $"{summFields}" +
                    $"{groupBy}" +
                    $"";
            }    

            List<FindResult> rets = new List<FindResult>();
            // The database call and the row mapping share one try block, so a failure midway
            // returns the rows already added rather than throwing.
            try
            {
                var rows = Workers.PgSQLWorker.GetData(sql).Rows;
                foreach (DataRow dataRow in rows)
                {
                    FindResult row = new FindResult();
                    // Each alias is copied only when the result actually has that column;
                    // properties for columns that were not selected keep their default value.
                    // ToString turns a database NULL (DBNull) into an empty string.
                    if (dataRow.Table.Columns.Contains("Наименование КБК"))
                    {
                        row.KBK = dataRow["Наименование КБК"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("Наименование ОКТMО"))
                    {
                        row.OKTMO = dataRow["Наименование ОКТMО"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("Наименование ОКВЭД"))
                    {
                        row.OKVED = dataRow["Наименование ОКВЭД"].ToString();
                    }
                    // From here on, every numbered alias built from a field label maps to one
                    // FindResult property. Adding a new selectable field needs a matching check
                    // here, or its column is fetched but never shown.
                    if (dataRow.Table.Columns.Contains("1.1"))
                    {
                        row.S10100 = dataRow["1.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("1.2"))
                    {
                        row.S10200 = dataRow["1.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("1.3"))
                    {
                        row.S10300 = dataRow["1.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("2.2"))
                    {
                        row.S20200 = dataRow["2.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("2.3"))
                    {
                        row.S20300 = dataRow["2.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.1"))
                    {
                        row.N30100 = dataRow["3.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.1.1"))
                    {
                        row.N30110 = dataRow["3.1.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.1.2"))
                    {
                        row.N30120 = dataRow["3.1.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.1.3"))
                    {
                        row.N30130 = dataRow["3.1.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.1.4"))
                    {
                        row.N30140 = dataRow["3.1.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.2"))
                    {
                        row.N30200 = dataRow["3.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.2.1"))
                    {
                        row.N30210 = dataRow["3.2.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.2.2"))
                    {
                        row.N30220 = dataRow["3.2.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.2.3"))
                    {
                        row.N30230 = dataRow["3.2.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.2.4"))
                    {
                        row.N30240 = dataRow["3.2.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.3"))
                    {
                        row.N30300 = dataRow["3.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.3.1"))
                    {
                        row.N30310 = dataRow["3.3.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.3.2"))
                    {
                        row.N30320 = dataRow["3.3.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("3.3.4"))
                    {
                        row.N30340 = dataRow["3.3.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.1"))
                    {
                        row.N40100 = dataRow["4.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.1.1"))
                    {
                        row.N40110 = dataRow["4.1.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.1.2"))
                    {
                        row.N40120 = dataRow["4.1.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.1.3"))
                    {
                        row.N40130 = dataRow["4.1.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.1.4"))
                    {
                        row.N40140 = dataRow["4.1.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.2"))
                    {
                        row.N40200 = dataRow["4.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.3"))
                    {
                        row.N40300 = dataRow["4.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.4"))
                    {
                        row.N40400 = dataRow["4.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.6"))
                    {
                        row.N40600 = dataRow["4.6"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.6.1"))
                    {
                        row.N40610 = dataRow["4.6.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.6.2"))
                    {
                        row.N40620 = dataRow["4.6.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.6.3"))
                    {
                        row.N40630 = dataRow["4.6.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.7"))
                    {
                        row.N40700 = dataRow["4.7"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.7.1"))
                    {
                        row.N40710 = dataRow["4.7.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.7.2"))
                    {
                        row.N40720 = dataRow["4.7.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.7.3"))
                    {
                        row.N40730 = dataRow["4.7.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.8"))
                    {
                        row.N40800 = dataRow["4.8"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.8.1"))
                    {
                        row.N40810 = dataRow["4.8.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.8.2"))
                    {
                        row.N40820 = dataRow["4.8.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("4.8.3"))
                    {
                        row.N40830 = dataRow["4.8.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("5"))
                    {
                        row.N50000 = dataRow["5"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("5.1"))
                    {
                        row.N50100 = dataRow["5.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("5.2"))
                    {
                        row.N50200 = dataRow["5.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("5.3"))
                    {
                        row.N50300 = dataRow["5.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("5.4"))
                    {
                        row.N50400 = dataRow["5.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.1"))
                    {
                        row.S50500 = dataRow["6.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.2"))
                    {
                        row.S50700 = dataRow["6.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.3"))
                    {
                        row.S50800 = dataRow["6.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.4"))
                    {
                        row.S50900 = dataRow["6.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.5"))
                    {
                        row.N60000 = dataRow["6.5"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.6"))
                    {
                        row.S60100 = dataRow["6.6"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.7"))
                    {
                        row.S60200 = dataRow["6.7"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("6.8"))
                    {
                        row.S60300 = dataRow["6.8"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.1"))
                    {
                        row.S60400 = dataRow["7.1"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.2"))
                    {
                        row.S60500 = dataRow["7.2"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.3"))
                    {
                        row.S60600 = dataRow["7.3"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.4"))
                    {
                        row.S60700 = dataRow["7.4"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.5"))
                    {
                        row.S60800 = dataRow["7.5"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.6"))
                    {
                        row.S60900 = dataRow["7.6"].ToString();
                    }
                    if (dataRow.Table.Columns.Contains("7.7"))
                    {
                        row.N70000 = dataRow["7.7"].ToString();
                    }

                    // Each database row yields one FindResult, in the order the query returned
                    // them; the SQL has no ORDER BY.
                    rets.Add(row);
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the caller cannot tell a failed query from one
                // that matched no rows: both give an empty list.
                Services.Logger.Error(ex);
            }

            return rets;
        }
        /// <summary>
        /// Builds the same SQL as GetDataByFilters, step for step, but returns the DataTable as the
        /// database gives it, with the numbered aliases as column names. Any change to the query
        /// logic has to be made in both methods, or the two results will differ.
        /// </summary>
        private static DataTable GetDataByFiltersDT(KLSSearchFilters filters)
        {
            // Starts as an empty table with no columns, which is what the caller receives if the
            // query fails.
            DataTable ret = new DataTable();
            string sql = "";

            // Filter values are prepared the same way as in GetDataByFilters: Prepare helpers for
            // code prefixes, doubled quotes for the INN and name filters, and the other values
            // passed through unchanged.
            string kbk = Prepare.prepareParamName(filters.kbk);
            string oktmo = Prepare.prepareParamName(filters.oktmo);
            string okved = Prepare.prepareOkvedCode(filters.okved);
            string npCode = filters.npCode;
            string npStatus = filters.npStatus;
            string paymentType = filters.paymentType;
            string KBKELementCode = filters.KBKElementCode;
            string KBKELementCodeLegal = filters.KBKElementCode;
            string privateInn = filters.privateInn?.Replace("'", "''");
            string privateFIO = filters.privateFIO?.Replace("'", "''");
            string privateOKTMO = Prepare.prepareParamName(filters.privateOKTMO);
            string privateInnEmp = filters.privateInnEmp?.Replace("'", "''");
            string legalInn = filters.legalInn?.Replace("'", "''");
            string legalFIO = filters.legalFIO?.Replace("'", "''");
            string legalKBK = Prepare.prepareParamName(filters.legalKBK);
            string legalOKTMO = Prepare.prepareParamName(filters.legalOKTMO);
            string legalOKVED = Prepare.prepareParamName(filters.legalOKVED);

            string mainFields = "";

            // The same label parsing as above: "2.3. Name [S20300]" becomes ,"S20300" as "2.3",
            // and a malformed item throws before the try block.
            if (!string.IsNullOrEmpty(filters.mainFieldsName))
            {
                foreach (string item in filters.mainFieldsName.Split('|'))
                {
                    string name = item.Split(' ')[0].Trim();
                    string value = item.Split('[')[1].Replace("]", "").Trim();
                    mainFields += $",\"{value}\" as \"{name.Substring(0, name.Length - 1)}\"";
                }
            }

            string summFields = "0";

            // The same rules decide how each fieldsName column enters the select list: plain S
            // columns only when ungrouped or grouped on, rounded and scaled values for other
            // columns, summed when grouped, and N columns added to the positive-sum filter.
            if (!string.IsNullOrEmpty(filters.fieldsName))
            {
                foreach (string item in filters.fieldsName.Split('|'))
                {
                    string name = item.Split(' ')[0].Trim();
                    string value = item.Split('[')[1].Replace("]", "").Trim();
                    if (value.StartsWith("S"))
                    {
                        if (filters.groupFieldsName == "" || filters.groupFieldsName.Contains(value))
                        {
                            mainFields += $",\"{value}\" as \"{name.Substring(0, name.Length - 1)}\"";
                            continue;//Если выбрал строковое поле и оно присутствует в гроуп баи то добавляем его
                        }
                    }
                    if (value.StartsWith("S"))
                    {
                        continue; // Если выбрал строковое поле, которого нет в ГРУПП БАЙ, то только пропускаем дальше без добавления
                    }
                    if (!string.IsNullOrEmpty(filters.groupFieldsName))
                    {
                        mainFields += $",ROUND(SUM(\"{value}\")/{filters.measureUnit},{filters.decimalNumbers}) as \"{name.Substring(0, name.Length - 1)}\"";
                    }
                    else
                    {
                        mainFields += $",ROUND(\"{value}\"/{filters.measureUnit},{filters.decimalNumbers}) as \"{name.Substring(0, name.Length - 1)}\"";
                    }
                    if (value.StartsWith("N"))
                    {
                        summFields += " + \"" + value + "\"";
                    }
                }
            }

            // Removes the leading comma from the first select entry.
            if (!string.IsNullOrEmpty(mainFields))
                mainFields = mainFields.Substring(1);

            // The same inner query over bc_kls and file_info for the chosen year and month, with
            // one AND condition per non-empty filter.
            string source = $"SELECT a.* " +
		$"FROM  mo_data.bc_kls a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {filters.year} and f.file_month = {filters.month} " +
				$" {(string.IsNullOrEmpty(kbk) ? "" : " and a.\"S20300\" like '" + kbk + "%' ")}" +
				$"{(string.IsNullOrEmpty(oktmo) ? "" : " and a.\"S20200\" like '" + oktmo + "%' ")}" +
				$"{(string.IsNullOrEmpty(okved) ? "" : (okved == "0" ? " and a.\"S10100\" = '0' " : " and a.\"S10100\" like '" + okved + "%' "))}" +
				$"{(string.IsNullOrEmpty(npCode) ? "" : " and a.\"S10300\" in (" + npCode + ") ")}" +
				$"{(string.IsNullOrEmpty(npStatus) ? "" : " and a.\"S10200\" in (" + npStatus + ") ")}" +
				$"{(string.IsNullOrEmpty(paymentType) ? "" : " and (0 " + paymentType + ")>0 ")}" +
				$"{(string.IsNullOrEmpty(KBKELementCode) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKELementCode + ") ")}" +
				$"{(string.IsNullOrEmpty(KBKELementCodeLegal) ? "" : " and SUBSTRING(a.\"S20300\",12,2) in (" + KBKELementCodeLegal + ") ")}" +
                                    $"{(string.IsNullOrEmpty(privateInn) ? "" : " and a.\"S50700\" like '" + privateInn + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(privateFIO) ? "" : " and a.\"S50500\" like '" + privateFIO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(privateOKTMO) ? "" : " and a.\"S50900\" like '" + privateOKTMO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(privateInnEmp) ? "" : " and a.\"S60200\" like '" + privateInnEmp + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalInn) ? "" : " and a.\"S60500\" like '" + legalInn + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalFIO) ? "" : " and a.\"S60400\" like '" + legalFIO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalKBK) ? "" : " and a.\"S60700\" like '" + legalKBK + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalOKTMO) ? "" : " and a.\"S60800\" like '" + legalOKTMO + "%' ")}" +
                                    $"{(string.IsNullOrEmpty(legalOKVED) ? "" : " and a.\"S60900\" like '" + legalOKVED + "%' ")}" +
                "";

            // Either no row filter, or only rows whose selected N columns add up to more than
            // zero.
            if (filters.isNullString)
            {
                summFields = "";
            }
            else
            {
                summFields = " where (" + summFields + ") > 0 ";
            }

            string groupBy = "";
            if (!string.IsNullOrEmpty(filters.groupFieldsName))
            {
                groupBy = " group by " + filters.groupFieldsName;
            }

            // An empty groupFieldsName selects the ungrouped form with plain dictionary names; any
            // other non-null value selects the grouped form with max() names.
            if (filters.groupFieldsName == "")
            {
                sql = $" select " +
                        $"{(filters.mainFieldsName.Contains("S20300") ? " b1.NAIM \"Наименование КБК\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S20200") ? " b2.NAIM \"Наименование ОКТMО\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S10100") ? " b3.NAIM \"Наименование ОКВЭД\", " : "")}" +
                        $"{mainFields}\r\n" +
                    $"from ({source}) t\r\n" +
        $"{(filters.mainFieldsName.Contains("S20300") ? " left join (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b1 ON b1.KOD = t.\"S20300\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S20200") ? " left join mo_dict.OKTMO b2 ON b2.KOD = t.\"S20200\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S10100") ? " left join mo_dict.okved_all b3 ON b3.KOD = t.\"S10100\" " : "")}" +
                    $"{summFields}" +
                    $"{groupBy}" +
                    $"";
            }
            else
            {
                // In the grouped form a dictionary name is joined only when its code appears in
                // both the selected fields and the group list.
                sql = $" select " +
                        $"{(filters.mainFieldsName.Contains("S20300") && filters.groupFieldsName.Contains("S20300") ? " max(b1.NAIM) \"Наименование КБК\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S20200") && filters.groupFieldsName.Contains("S20200") ? " max(b2.NAIM) \"Наименование ОКТMО\", " : "")}" +
                        $"{(filters.mainFieldsName.Contains("S10100") && filters.groupFieldsName.Contains("S10100") ? " max(b3.NAIM) \"Наименование ОКВЭД\", " : "")}" +
                        $"{mainFields}\r\n" +
                    $"from ({source}) t\r\n" +
        $"{(filters.mainFieldsName.Contains("S20300") && filters.groupFieldsName.Contains("S20300") ? " left join (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b1 ON b1.KOD = t.\"S20300\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S20200") && filters.groupFieldsName.Contains("S20200") ? " left join mo_dict.OKTMO b2 ON b2.KOD = t.\"S20200\" " : "")}" +
        $"{(filters.mainFieldsName.Contains("S10100") && filters.groupFieldsName.Contains("S10100") ? " left join mo_dict.okved_all b3 ON b3.KOD = t.\"S10100\" " : "")}" +
                    $"{summFields}" +
                    $"{groupBy}" +
                    $"";
            }

            // Only the database call is guarded, because this method maps no rows.
            try
            {
                ret = Workers.PgSQLWorker.GetData(sql);
            }
            catch (Exception ex)
            {
                // After a failure the empty table created at the start is returned, so callers see
                // no columns and no rows.
                Services.Logger.Error(ex);
            }

            return ret;
        }

    }
}
