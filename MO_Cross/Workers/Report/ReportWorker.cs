/*
 * Builds a report workbook. GenerateReportAsync opens the template named after the report, writes
 * the filter values onto the "Параметры" sheet and fills the second sheet with rows from
 * PostgreSQL. Each block of rows comes from GetReportsDataAsync, which turns the filter into one
 * SQL query over bc_kls weighted by a budget share k: part 1 gives rows, part 2 a total and part 3
 * the groups of a grouped form. WriteRows appends a result table at rowNum and returns the next
 * free row, which threads through the calls in order.
 */
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MO_Cross.Workers.Report;

/// <summary>
/// Класс для формирования отчета
/// </summary>
class ReportWorker
{
	/// <summary>
	/// Формирование отчета
	/// </summary>
	/// <param name="reportFilter">Данные для формирования отчета</param>
	public static async Task GenerateReportAsync(Entity.Report reportFilter)
	{
		XSSFWorkbook workbook;
		// The template is looked up by report name under Templates, relative to the working
		// directory; a missing file throws out of this method, since nothing here catches it.
		using (var fs = new FileStream($"Templates{Path.DirectorySeparatorChar}{reportFilter.reportName}.xlsx", FileMode.Open, FileAccess.Read))
		{
			workbook = new XSSFWorkbook(fs);
		}
		// The "as of" date is the first day after the period: year 2024 with month 3 gives
		// 01.04.2024, and 2024 without a month gives 01.01.2025. A non-numeric year or month
		// throws FormatException, and a month outside 1..12 throws ArgumentOutOfRangeException.
		DateTime reportValidDate;
		if (String.IsNullOrEmpty(reportFilter.reportParam.month))
		{
			reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 1).AddMonths(1);
		}
		else
		{
			reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 1).AddMonths(1);
		}

		// Cells are addressed by fixed row and column of the template; NPOI's GetRow gives null
		// for a row the template does not define, so every row written here must exist there.
		ISheet parameters = workbook.GetSheet("Параметры");
		parameters.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
		parameters.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);
		if (!String.IsNullOrEmpty(reportFilter.reportParam.month))
		{
			parameters.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.npStatus))
		{
			parameters.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.paymentType))
		{
			parameters.GetRow(3).GetCell(2).SetCellValue(reportFilter.reportParam.paymentType);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.npCode))
		{
			parameters.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
		}

		// КБК из фильтра КБК заменяет выбранный КБК
		string kbk = reportFilter.reportParam.KBKFilterList?.Count > 0 ? string.Join(",", reportFilter.reportParam.KBKFilterList) : reportFilter.reportParam.KBK;
		if (!String.IsNullOrEmpty(kbk))
		{
			parameters.GetRow(4).GetCell(2).SetCellValue(kbk);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKElementCode))
		{
			parameters.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.KBKElementCode);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKList))
		{
			parameters.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.KBKList);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVED))
		{
			parameters.GetRow(7).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVEDList))
		{
			parameters.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMO))
		{
			parameters.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMOList))
		{
			parameters.GetRow(10).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.budget))
		{
			parameters.GetRow(11).GetCell(2).SetCellValue(reportFilter.reportParam.budget);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.isNull))
		{
			parameters.GetRow(12).GetCell(2).SetCellValue(reportFilter.reportParam.isNull);
		}

		parameters.GetRow(13).GetCell(2).SetCellValue(FormName(reportFilter.reportParam.reportForm, "+"));
		parameters.GetRow(14).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));
		if (!String.IsNullOrEmpty(reportFilter.reportParam.measureUnit))
		{
			parameters.GetRow(14).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.isKBKGroup))
		{
			parameters.GetRow(15).GetCell(2).SetCellValue(reportFilter.reportParam.isKBKGroup);
		}

		ISheet sheet = workbook.GetSheetAt(1);
		sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
		sheet.GetRow(3).GetCell(0).SetCellValue(FormName(reportFilter.reportParam.reportForm, "/"));

		// One format code serves both styles: integers with a separator give "#,##0", without one
		// "0", otherwise "#,##0.00" or "0.00". The query already rounds to the same digits through
		// @round.
		var isInt = reportFilter.reportParam.isInteger == "Да" ? "0" : "0.00";
		short dataFormat = workbook.CreateDataFormat().GetFormat(reportFilter.reportParam.isSeparator == "Да" ? "#,##" + isInt : isInt);

		// Создание шрифта
		XSSFFont font = (XSSFFont)workbook.CreateFont();
		font.FontHeightInPoints = 8;
		font.FontName = "Arial Cyr";

		XSSFFont headerFont = (XSSFFont)workbook.CreateFont();
		headerFont.IsBold = true;
		headerFont.FontHeightInPoints = 8;
		headerFont.FontName = "Arial Cyr";

		// Создание стиля ячейки с шрифтом
		ICellStyle styleMain = workbook.CreateCellStyle();
		styleMain.BorderBottom = BorderStyle.Dotted;
		styleMain.BorderTop = BorderStyle.Dotted;
		styleMain.BorderLeft = BorderStyle.Dotted;
		styleMain.BorderRight = BorderStyle.Dotted;
		styleMain.SetFont(font);
		styleMain.DataFormat = dataFormat;

		ICellStyle styleSumm = workbook.CreateCellStyle();
		styleSumm.BorderBottom = BorderStyle.Thin;
		styleSumm.BorderTop = BorderStyle.Thin;
		styleSumm.BorderLeft = BorderStyle.Thin;
		styleSumm.BorderRight = BorderStyle.Thin;
		styleSumm.SetFont(headerFont);
		styleSumm.DataFormat = dataFormat;

		// Data begins at the sixth row (index 5), below the template's header rows.
		int rowNum = 5;
		// A form name with '_' (such as KBK_OKTMO) is grouped and fetched in order: groups (part
		// 3), then for each group its rows (part 1) and its total (part 2), each filtered by the
		// group code.
		if (!reportFilter.reportParam.reportForm.ToString().Contains('_'))
		{
			DataTable resultRep = await GetReportsDataAsync(reportFilter.reportName, 1, 1, reportFilter);
			rowNum = WriteRows(sheet, rowNum, resultRep, styleMain);
		}
		else
		{
			// Сводная форма: заголовок группы, строки группы и итог по группе
			DataTable groups = await GetReportsDataAsync(reportFilter.reportName, 1, 3, reportFilter);
			foreach (DataRow group in groups.Rows)
			{
				ICell cell = sheet.CreateRow(rowNum++).CreateCell(0);
				// A code that has no dictionary name gets DBNull from the left join, which prints
				// as empty, so the header reads "code - ".
				cell.SetCellValue($"{group[0]} - {group[1]}");
				cell.CellStyle = styleSumm;

				DataTable resultRep = await GetReportsDataAsync(reportFilter.reportName, 1, 1, reportFilter, group[0].ToString());
				rowNum = WriteRows(sheet, rowNum, resultRep, styleMain);
				DataTable resultGroup = await GetReportsDataAsync(reportFilter.reportName, 1, 2, reportFilter, group[0].ToString());
				rowNum = WriteRows(sheet, rowNum, resultGroup, styleSumm);
			}
		}

		// Итоговая строка
		DataTable resultTotal = await GetReportsDataAsync(reportFilter.reportName, 1, 2, reportFilter);
		// The grand total repeats part 2 without a group, so it sums every row the filters select.
		WriteRows(sheet, rowNum, resultTotal, styleSumm);

		using var fsm = new FileStream(reportFilter.outputPath, FileMode.Create, FileAccess.Write);
		workbook.Write(fsm, false);
	}

	/// <summary>
	/// Получение данных отчета
	/// </summary>
	/// <param name="reportName">Имя отчета</param>
	/// <param name="list">Номер листа</param>
	/// <param name="part">1 - строки, 2 - итоговая строка, 3 - группы сводной формы</param>
	/// <param name="reportFilter">Данные для формирования отчета</param>
	/// <param name="group">Код группы сводной формы для строк и итога по группе</param>
	private static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter, string group = null)
	{
		// Stays an empty table when the query throws, so callers get no rows rather than an
		// exception; a failed groups query therefore writes no groups at all.
		DataTable dt_result = new();
		var stQuery = "";

		// Разрезы формы: строки и, в сводной форме, группы (KBK_OKTMO - КБК по группам ОКТМО)
		string[] form = reportFilter.reportParam.reportForm.ToString().Split('_');
		string rowCode = DimensionCode(form[0], reportFilter);
		string groupCode = form.Length > 1 ? DimensionCode(form[1], reportFilter) : "";

		// @div turns rubles into thousands when that unit is chosen and @round keeps 0 or 2
		// decimals; @year also limits the budget norm lookups below.
		var parameters = new List<NpgsqlParameter>
		{
			new("year", Convert.ToInt32(reportFilter.reportParam.year)),
			new("div", reportFilter.reportParam.measureUnit == "Тыс. рублей" ? 1000 : 1),
			new("round", reportFilter.reportParam.isInteger == "Да" ? 0 : 2)
		};

		string filter = "f.file_year = @year";
		if (!String.IsNullOrEmpty(reportFilter.reportParam.month))
		{
			filter += " and f.file_month = @month";
			parameters.Add(new("month", Convert.ToInt32(reportFilter.reportParam.month)));
		}

		var prmKBK = Prepare.prepareParamName(reportFilter.reportParam.KBK);
		if (!String.IsNullOrEmpty(prmKBK))
		{
			filter += " and a.\"S20300\" = @kbk";
			parameters.Add(new("kbk", prmKBK));
		}

		// This and the single-KBK condition above are separate, so when both are set a row must
		// match both.
		if (reportFilter.reportParam.KBKFilterList?.Count > 0)
		{
			filter += " and a.\"S20300\" = any(@kbkFilter)";
			parameters.Add(new("kbkFilter", reportFilter.reportParam.KBKFilterList.ToArray()));
		}

		if (reportFilter.reportParam.IgnoreKBKFilterList?.Count > 0)
		{
			filter += " and a.\"S20300\" <> all(@kbkIgnore)";
			parameters.Add(new("kbkIgnore", reportFilter.reportParam.IgnoreKBKFilterList.ToArray()));
		}

		var prmKBKList = Prepare.prepareParamName(reportFilter.reportParam.KBKList);
		if (!String.IsNullOrEmpty(prmKBKList))
		{
			filter += " and a.\"S20300\" in (select kbk from mo_dict.listkbk2 k2 where k2.idparent::text = @kbkList)";
			parameters.Add(new("kbkList", prmKBKList));
		}

		var prmKBKElement = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);
		if (!String.IsNullOrEmpty(prmKBKElement))
		{
			// SQL substring counts from 1, so this takes the 12th and 13th characters of the KBK:
			// 18210102010011000110 gives 01, and 18210601020041000110 gives 04.
			filter += " and substring(a.\"S20300\",12,2) = any(@kbkElement)";
			// Quotes are stripped and the list is split on commas, so a value like '01','02' is
			// passed as the array {01, 02}.
			parameters.Add(new("kbkElement", prmKBKElement.Replace("'", "").Split(',')));
		}

		var prmOKTMO = Prepare.prepareParamName(reportFilter.reportParam.OKTMO);
		if (!String.IsNullOrEmpty(prmOKTMO))
		{
			filter += " and a.\"S20200\" = @oktmo";
			parameters.Add(new("oktmo", prmOKTMO));
		}

		var prmOKVED = Prepare.prepareOkvedCode(reportFilter.reportParam.OKVED);
		if (!String.IsNullOrEmpty(prmOKVED))
		{
			// Code "0" is matched exactly; any other code is a prefix, so 47 also selects 47.11.
			filter += prmOKVED == "0" ? " and a.\"S10100\" = @okved" : " and a.\"S10100\" like @okved || '%'";
			parameters.Add(new("okved", prmOKVED));
		}

		var prmOKVEDList = Prepare.prepareParamName(reportFilter.reportParam.OKVEDList);
		if (!String.IsNullOrEmpty(prmOKVEDList))
		{
			// The row's OKVED, with its dots removed, must fall between nachalo and konec of the
			// chosen entry by string comparison, so 47.11 is compared as 4711.
			filter += " and exists (select 1 from mo_dict.okved o where o.okved = @okvedList and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','') <= o.konec)";
			parameters.Add(new("okvedList", prmOKVEDList));
		}

		var prmNPCode = Prepare.prepareParamName(reportFilter.reportParam.npCode);
		if (!String.IsNullOrEmpty(prmNPCode))
		{
			filter += " and a.\"S10300\" = @npCode";
			parameters.Add(new("npCode", prmNPCode));
		}

		var prmNPStatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);
		if (!String.IsNullOrEmpty(prmNPStatus))
		{
			filter += " and a.\"S10200\" = any(@npStatus)";
			parameters.Add(new("npStatus", prmNPStatus.Replace("'", "").Split(',')));
		}

		// Limits the query to one group. groupCode comes from form[1], so only grouped forms pass
		// a group, as GenerateReportAsync does.
		if (!String.IsNullOrEmpty(group))
		{
			filter += $" and {groupCode} = @grp";
			parameters.Add(new("grp", group));
		}

		// Доля бюджета по нормативам mo_dict.reg_budget (КБК+ОКТМО), иначе mo_dict.fed_budget; 40101 - сумма целиком
		string share = "1";
		string regShare = "";
		string fedShare = "";
		// The budget name picks which norm columns give the share. For the federal budget, a
		// matching regional norm row yields 0, so fed_budget is used only when reg_budget has no
		// row for the KBK and OKTMO.
		if (reportFilter.reportParam.budget == "01-Федеральный")
		{
			regShare = "0";
			fedShare = "fed_bud";
		}
		if (reportFilter.reportParam.budget == "02-Субьекта РФ")
		{
			regShare = fedShare = "reg_bud";
		}
		if (reportFilter.reportParam.budget == "03-Местный бюджет")
		{
			regShare = fedShare = "bud_m_mr+bud_m_go+bud_m_gd+bud_m_vr+bud_m_p+bud_m_ps+bud_m_dop";
		}
		if (reportFilter.reportParam.budget == "04-Фонды")
		{
			regShare = fedShare = "bud_ffoms+bud_tfoms+bud_fss+bud_pfr";
		}
		// k is the norm divided by 100 and falls to 0 when neither table has a row; with no budget
		// chosen, k stays 1 and the full amount counts.
		if (fedShare != "")
		{
			share = $"coalesce((select {regShare} from mo_dict.reg_budget r where r.kod = a.\"S20300\" and r.oktmo = a.\"S20200\" and r.year = @year limit 1)," +
				$" (select {fedShare} from mo_dict.fed_budget r where r.kod = a.\"S20300\" and r.year = @year limit 1), 0)/100";
		}
		// The subquery keeps the alias a, so the sums and dimension codes below refer to the
		// a."S…" columns and to a.k in the same way whether or not a budget is chosen.
		string mainCode = $"(select a.*, {share} k from mo_data.bc_kls a join mo_data.file_info f on f.file_id = a.file_id where {filter}) a";

		// Показатели отчета по частям платежа: налог, пени, штраф, проценты
		var indicators = new List<string[]>();
		// Each indicator holds four expressions, in the order tax, penalties, fines, interest; "0"
		// fills a part the report has no column for.
		if (reportName == "mo_br_otch119" || reportName == "mo_br_otch2_oktmo")
		{
			// Начислено (уменьшено), Поступило (возвращено)
			indicators.Add(Graphs("N30110", "N30120", "N30130", "N30140"));
			indicators.Add(Graphs("N30210-N30310", "N30220-N30320", "N30230-N30330", "N30240-N30340"));
		}
		if (reportName == "mo_br_otch11_oktmo" || reportName == "mo_br_otch7_oktmo")
		{
			// Недоимка / неурегулированная задолженность, Переплата
			indicators.Add(Graphs("N40200", "N40300", "N40400", "0"));
			indicators.Add(Graphs("N50100", "N50200", "N50300", "N50400"));
		}
		if (reportName == "mo_br_otch10_oktmo" || reportName == "mo_br_otch6_oktmo")
		{
			// Задолженность
			indicators.Add(Graphs("N40110", "N40120", "N40130", "N40140"));
		}
		if (reportName == "mo_br_otch12_oktmo" || reportName == "mo_br_otch8_oktmo")
		{
			// Урегулированная задолженность: отсрочка + приостановлено + у приставов
			indicators.Add(Graphs("N40610+N40710+N40810", "N40620+N40720+N40820", "N40630+N40730+N40830", "0"));
		}
		if (reportName == "mo_br_otch12_oktmo")
		{
			// Отсрочка, Приостановлено, У приставов
			indicators.Add(Graphs("N40610", "N40620", "N40630", "0"));
			indicators.Add(Graphs("N40710", "N40720", "N40730", "0"));
			indicators.Add(Graphs("N40810", "N40820", "N40830", "0"));
		}

		// Вид платежа: 01-все, 02-налог, 03-пени и штрафы, 04-пени, 05-штрафы, 06-проценты
		var paymentType = String.IsNullOrEmpty(reportFilter.reportParam.paymentType) ? "" : reportFilter.reportParam.paymentType.Substring(0, 2);
		// Parts are 1-based positions in each indicator: "03" gives [2, 3], so an indicator sums
		// its penalties and fines; "01", an empty value or any other code keeps all four.
		int[] paymentParts = [1, 2, 3, 4];
		if (paymentType == "02")
		{
			paymentParts = [1];
		}
		if (paymentType == "03")
		{
			paymentParts = [2, 3];
		}
		if (paymentType == "04")
		{
			paymentParts = [2];
		}
		if (paymentType == "05")
		{
			paymentParts = [3];
		}
		if (paymentType == "06")
		{
			paymentParts = [4];
		}

		// Отчеты в разрезе Н,П,Ш,% дают по каждому показателю всего, налог, пени, штраф, проценты
		bool byParts = reportName == "mo_br_otch2_oktmo" || reportName == "mo_br_otch7_oktmo" || reportName == "mo_br_otch6_oktmo" || reportName == "mo_br_otch8_oktmo";
		// byParts forms ignore the payment type and give five columns per indicator, the total and
		// then each part, so two indicators make c0 to c9. Other forms give one column per
		// indicator.
		var columns = new List<string>();
		foreach (string[] indicator in indicators)
		{
			if (byParts)
			{
				columns.Add(string.Join("+", indicator));
				columns.AddRange(indicator);
			}
			else
			{
				columns.Add(string.Join("+", paymentParts.Select(p => indicator[p - 1])));
			}
		}

		string sums = string.Join(", ", columns.Select((c, i) => $"sum(({c})*a.k) c{i}"));
		string rounded = string.Join(", ", columns.Select((c, i) => $"coalesce(round(t.c{i}/@div, @round),0) c{i}"));
		// Unless zero rows are wanted, groups whose every column sums to 0 are dropped; this
		// applies to parts 1 and 3, not to the totals.
		string prmNull = reportFilter.reportParam.isNull == "Да" ? "" : " having " + string.Join(" or ", columns.Select(c => $"sum(({c})*a.k) <> 0"));

		if (part == 1)
		{
			stQuery = $"select t.kod, b.naim, {rounded} from (select {rowCode} kod, {sums} from {mainCode} group by 1{prmNull}) t {DimensionNames(form[0])} order by t.kod";
		}
		if (part == 2)
		{
			// The label and the empty second column keep the layout of part 1; with no group by,
			// this always returns one row, with zeros when nothing matches.
			stQuery = $"select '{(group == null ? "Итого" : "Итого по группе")}', '', {rounded} from (select {sums} from {mainCode}) t";
		}
		if (part == 3)
		{
			stQuery = $"select t.kod, b.naim from (select {groupCode} kod from {mainCode} group by 1{prmNull}) t {DimensionNames(form[1])} order by t.kod";
		}

		try
		{
			dt_result = await PgSQLWorker.ExecuteQueryAsync(stQuery, Properties.ConnectionSettings.Default._cs_data, parameters);
		}
		catch (Exception ex)
		{
			Services.Logger.Error(ex);
		}

		return dt_result;
	}

	// Вывод строк таблицы на лист начиная со строки rowNum; возвращает следующую свободную строку
	private static int WriteRows(ISheet sheet, int rowNum, DataTable table, ICellStyle style)
	{
		foreach (DataRow dataRow in table.Rows)
		{
			IRow row = sheet.CreateRow(rowNum++);
			for (int colNum = 0; colNum < table.Columns.Count; colNum++)
			{
				ICell cell = row.CreateCell(colNum);
				if (colNum < 2)
				{
					cell.SetCellValue(dataRow[colNum].ToString());
				}
				else
				{
					cell.SetCellValue(Convert.ToDouble(dataRow[colNum]));
				}
				cell.CellStyle = style;
			}
		}
		return rowNum;
	}

	// Наименование вида формы: KBK_OKTMO - "КБК+ОКТМО" или "КБК/ОКТМО"
	private static string FormName(Entity.ReportForm form, string separator)
	{
		return form.ToString().Replace("KBK", "КБК").Replace("OKTMO", "ОКТМО").Replace("OKVED", "ОКВЭД").Replace("_", separator);
	}

	// Код строки по разрезу формы; КБК с группировкой - группа доходов (8 знаков КБК)
	private static string DimensionCode(string dimension, Entity.Report reportFilter)
	{
		if (dimension == "KBK" && reportFilter.reportParam.isKBKGroup == "Да")
		{
			return "left(a.\"S20300\",8)";
		}
		if (dimension == "KBK")
		{
			return "a.\"S20300\"";
		}
		if (dimension == "OKTMO")
		{
			// Rows without an OKTMO share the code '--------'; since the group filter compares
			// against this same expression, such a group still finds its rows.
			return "coalesce(a.\"S20200\",'--------')";
		}
		return "a.\"S10100\"";
	}

	// Наименования кодов разреза формы из справочника
	private static string DimensionNames(string dimension)
	{
		var dictionary = "okved_all";
		if (dimension == "KBK")
		{
			dictionary = "kbk";
		}
		if (dimension == "OKTMO")
		{
			dictionary = "oktmo";
		}
		// max(naim) per kod keeps one row per code, so a code listed several times in the
		// dictionary does not repeat report rows.
		return $"left join (select kod, max(naim) naim from mo_dict.{dictionary} group by kod) b on b.kod = t.kod";
	}

	// Графы bc_kls показателя по частям платежа (налог, пени, штраф, проценты), пустые графы - 0
	private static string[] Graphs(params string[] parts)
	{
		// Each five-digit column reference is wrapped: "N30210-N30310" becomes
		// coalesce(a."N30210",0)-coalesce(a."N30310",0), so a null part counts as 0 instead of
		// nulling the expression; "0" stays as it is.
		return parts.Select(p => Regex.Replace(p, "N[0-9]{5}", "coalesce(a.\"$0\",0)")).ToArray();
	}
}
