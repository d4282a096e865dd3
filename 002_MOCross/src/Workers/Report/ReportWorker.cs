using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MO_Cross.Workers.Report;

internal class ReportWorker
{
    // Графы bc_kls по части платежа p (4-я цифра кода): 1-налог, 2-пени, 3-штраф, 4-проценты
    static string C(string code) => $"coalesce(a.\"{code}\",0)";
    static string Nach(int p) => C($"N301{p}0");
    static string Post(int p) => $"{C($"N302{p}0")}-{C($"N303{p}0")}";
    static string Nedoim(int p) => p == 4 ? "0" : C($"N40{p + 1}00");
    static string Perepl(int p) => C($"N50{p}00");
    static string Zadol(int p) => C($"N401{p}0");
    static string Otsroch(int p) => p == 4 ? "0" : C($"N406{p}0");
    static string Priost(int p) => p == 4 ? "0" : C($"N407{p}0");
    static string Pristav(int p) => p == 4 ? "0" : C($"N408{p}0");
    static string Uregul(int p) => $"{Otsroch(p)}+{Priost(p)}+{Pristav(p)}";

    // Показатели отчётов; отчёты в разрезе Н,П,Ш,% дают по каждому показателю всего, налог, пени, штраф, проценты
    static readonly Dictionary<string, (bool npsh, Func<int, string>[] cols)> reports = new()
    {
        ["mo_br_otch119"] = (false, [Nach, Post]),
        ["mo_br_otch2_oktmo"] = (true, [Nach, Post]),
        ["mo_br_otch11_oktmo"] = (false, [Nedoim, Perepl]),
        ["mo_br_otch7_oktmo"] = (true, [Nedoim, Perepl]),
        ["mo_br_otch10_oktmo"] = (false, [Zadol]),
        ["mo_br_otch6_oktmo"] = (true, [Zadol]),
        ["mo_br_otch12_oktmo"] = (false, [Uregul, Otsroch, Priost, Pristav]),
        ["mo_br_otch8_oktmo"] = (true, [Uregul]),
    };

    // Разрезы вида формы: подпись, код строки, справочник наименований
    static readonly Dictionary<string, (string name, string key, string dict)> dims = new()
    {
        ["KBK"] = ("КБК", "a.\"S20300\"", "kbk"),
        ["OKTMO"] = ("ОКТМО", "coalesce(a.\"S20200\",'--------')", "oktmo"),
        ["OKVED"] = ("ОКВЭД", "a.\"S10100\"", "okved_all"),
    };

    public static async Task GenerateReportAsync(Entity.Report reportFilter)
    {
        var prm = reportFilter.reportParam;
        XSSFWorkbook workbook;
        using (var file = new FileStream($"Templates{Path.DirectorySeparatorChar}{reportFilter.reportName}.xlsx", FileMode.Open, FileAccess.Read))
        {
            workbook = new XSSFWorkbook(file);
        }

        // дата формирования
        DateTime reportValidDate = new DateTime(Convert.ToInt32(prm.year), string.IsNullOrEmpty(prm.month) ? 12 : Convert.ToInt32(prm.month), 1).AddMonths(1);
        // разрез строк и, в сводных формах, разрез групп: KBK_OKTMO - КБК по группам ОКТМО
        string[] form = prm.reportForm.ToString().Split('_');

        ISheet sheet = workbook.GetSheet("Параметры");
        sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
        string kbk = prm.KBKFilterList?.Count > 0 ? string.Join(",", prm.KBKFilterList) : prm.KBK;
        foreach (var (r, c, value) in new (int, int, string)[] { (2, 2, prm.year), (2, 4, prm.month), (2, 7, prm.npStatus), (3, 2, prm.paymentType), (3, 7, prm.npCode),
            (4, 2, kbk), (5, 2, prm.KBKElementCode), (6, 2, prm.KBKList), (7, 2, prm.OKVED), (8, 2, prm.OKVEDList), (9, 2, prm.OKTMO), (10, 2, prm.OKTMOList),
            (11, 2, prm.budget), (12, 2, prm.isNull), (13, 2, string.Join("+", form.Select(d => dims[d].name))), (14, 2, DateTime.Now.ToString("dd.MM.yyyy")),
            (14, 8, prm.measureUnit), (15, 2, prm.isKBKGroup) })
        {
            if (!string.IsNullOrEmpty(value)) sheet.GetRow(r).GetCell(c).SetCellValue(value);
        }

        sheet = workbook.GetSheetAt(1);
        sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
        sheet.GetRow(3).GetCell(0).SetCellValue(string.Join("/", form.Select(d => dims[d].name)));

        string isInt = prm.isInteger == "Да" ? "0" : "0.00";
        short dataFormat = workbook.CreateDataFormat().GetFormat(prm.isSeparator == "Да" ? "#,##" + isInt : isInt);
        ICellStyle CreateStyle(BorderStyle border, bool bold)
        {
            IFont font = workbook.CreateFont();
            font.FontHeightInPoints = 8;
            font.FontName = "Arial Cyr";
            font.IsBold = bold;
            ICellStyle style = workbook.CreateCellStyle();
            style.BorderBottom = style.BorderTop = style.BorderLeft = style.BorderRight = border;
            style.SetFont(font);
            style.DataFormat = dataFormat;
            return style;
        }
        ICellStyle styleMain = CreateStyle(BorderStyle.Dotted, false);
        ICellStyle styleSumm = CreateStyle(BorderStyle.Thin, true);

        int rowNum = 5;
        if (form.Length == 1)
        {
            rowNum = WriteRows(sheet, rowNum, await GetReportsDataAsync(reportFilter, form, 1, null), styleMain);
        }
        else
        {
            foreach (DataRow group in (await GetReportsDataAsync(reportFilter, form, 3, null)).Rows)
            {
                ICell cell = sheet.CreateRow(rowNum++).CreateCell(0);
                cell.SetCellValue($"{group[0]} - {group[1]}");
                cell.CellStyle = styleSumm;
                rowNum = WriteRows(sheet, rowNum, await GetReportsDataAsync(reportFilter, form, 1, group[0].ToString()), styleMain);
                rowNum = WriteRows(sheet, rowNum, await GetReportsDataAsync(reportFilter, form, 2, group[0].ToString()), styleSumm);
            }
        }
        WriteRows(sheet, rowNum, await GetReportsDataAsync(reportFilter, form, 2, null), styleSumm);

        using (var fs = new FileStream(reportFilter.outputPath, FileMode.Create, FileAccess.Write))
        {
            workbook.Write(fs, false);
        }
    }

    static int WriteRows(ISheet sheet, int rowNum, DataTable dt, ICellStyle style)
    {
        foreach (DataRow dr in dt.Rows)
        {
            IRow row = sheet.CreateRow(rowNum++);
            for (int j = 0; j < dt.Columns.Count; j++)
            {
                ICell cell = row.CreateCell(j);
                if (j < 2) cell.SetCellValue(dr[j].ToString()); else cell.SetCellValue(Convert.ToDouble(dr[j]));
                cell.CellStyle = style;
            }
        }
        return rowNum;
    }

    // part 1 - строки, part 2 - итог, part 3 - группы сводной формы; group - код группы для part 1 и 2
    static async Task<DataTable> GetReportsDataAsync(Entity.Report reportFilter, string[] form, int part, string group)
    {
        var prm = reportFilter.reportParam;
        var report = reports[reportFilter.reportName];
        string Key(string dim) => dim == "KBK" && prm.isKBKGroup == "Да" ? "left(a.\"S20300\",8)" : dims[dim].key;
        string[] List(string quoted) => quoted.Replace("'", "").Split(',');

        var parameters = new List<NpgsqlParameter>
        {
            new("year", Convert.ToInt32(prm.year)),
            new("div", prm.measureUnit == "Тыс. рублей" ? 1000 : 1),
            new("round", prm.isInteger == "Да" ? 0 : 2)
        };
        string where = "f.file_year = @year";
        void Filter(object value, string condition, string name)
        {
            if (value is null || value as string == "") return;
            where += " and " + condition;
            parameters.Add(new NpgsqlParameter(name, value));
        }
        Filter(string.IsNullOrEmpty(prm.month) ? null : Convert.ToInt32(prm.month), "f.file_month = @month", "month");
        Filter(Prepare.prepareParamName(prm.KBK), "a.\"S20300\" = @kbk", "kbk");
        Filter(prm.KBKFilterList?.Count > 0 ? prm.KBKFilterList.ToArray() : null, "a.\"S20300\" = any(@kbkFilter)", "kbkFilter");
        Filter(prm.IgnoreKBKFilterList?.Count > 0 ? prm.IgnoreKBKFilterList.ToArray() : null, "a.\"S20300\" <> all(@kbkIgnore)", "kbkIgnore");
        Filter(Prepare.prepareParamName(prm.KBKList), "a.\"S20300\" in (select kbk from mo_dict.listkbk2 k2 where k2.idparent::text = @kbkList)", "kbkList");
        Filter(Prepare.prepareKBKElementCode(prm.KBKElementCode) is { Length: > 0 } element ? List(element) : null, "substring(a.\"S20300\",12,2) = any(@kbkElement)", "kbkElement");
        Filter(Prepare.prepareParamName(prm.OKTMO), "a.\"S20200\" = @oktmo", "oktmo");
        string okved = Prepare.prepareOkvedCode(prm.OKVED);
        Filter(okved, okved == "0" ? "a.\"S10100\" = @okved" : "a.\"S10100\" like @okved || '%'", "okved");
        Filter(Prepare.prepareParamName(prm.OKVEDList), "exists (select 1 from mo_dict.okved o where o.okved = @okvedList and replace(a.\"S10100\",'.','') >= o.nachalo and replace(a.\"S10100\",'.','') <= o.konec)", "okvedList");
        Filter(Prepare.prepareParamName(prm.npCode), "a.\"S10300\" = @npCode", "npCode");
        Filter(Prepare.prepareNPStatus(prm.npStatus) is { Length: > 0 } status ? List(status) : null, "a.\"S10200\" = any(@npStatus)", "npStatus");
        if (group != null) Filter(group, $"{Key(form[1])} = @grp", "grp");

        // доля бюджета по нормативам mo_dict.reg_budget (КБК+ОКТМО), иначе mo_dict.fed_budget; 40101 - сумма целиком
        string share = prm.budget switch
        {
            "01-Федеральный" => "fed_bud",
            "02-Субьекта РФ" => "reg_bud",
            "03-Местный бюджет" => "bud_m_mr+bud_m_go+bud_m_gd+bud_m_vr+bud_m_p+bud_m_ps+bud_m_dop",
            "04-Фонды" => "bud_ffoms+bud_tfoms+bud_fss+bud_pfr",
            _ => null
        };
        string k = share == null ? "1" : $"""
            coalesce((select {(share == "fed_bud" ? "0" : share)} from mo_dict.reg_budget r where r.kod = a."S20300" and r.oktmo = a."S20200" and r.year = @year limit 1),
                (select {share} from mo_dict.fed_budget r where r.kod = a."S20300" and r.year = @year limit 1), 0)/100
            """;
        string inner = $"(select a.*, {k} k from mo_data.bc_kls a join mo_data.file_info f on f.file_id = a.file_id where {where}) a";

        // Вид платежа: 01-все, 02-налог, 03-пени и штрафы, 04-пени, 05-штрафы, 06-проценты
        int[] all = [1, 2, 3, 4];
        int[] paid = (string.IsNullOrEmpty(prm.paymentType) ? "" : prm.paymentType[..2]) switch
        {
            "02" => [1], "03" => [2, 3], "04" => [2], "05" => [3], "06" => [4], _ => all
        };
        var cols = report.cols.SelectMany(col => report.npsh ? all.Select(col).Prepend(string.Join("+", all.Select(col))) : [string.Join("+", paid.Select(col))]).ToList();

        string sums = string.Join(", ", cols.Select((c, i) => $"sum(({c})*a.k) c{i}"));
        string having = prm.isNull == "Да" ? "" : " having " + string.Join(" or ", cols.Select(c => $"sum(({c})*a.k) <> 0"));
        string rounded = string.Join(", ", cols.Select((c, i) => $"coalesce(round(t.c{i}/@div, @round),0) c{i}"));
        string names(string dim) => $"left join (select kod, max(naim) naim from mo_dict.{dims[dim].dict} group by kod) b on b.kod = t.kod";

        string sql = part switch
        {
            1 => $"select t.kod, b.naim, {rounded} from (select {Key(form[0])} kod, {sums} from {inner} group by 1{having}) t {names(form[0])} order by t.kod",
            2 => $"select '{(group == null ? "Итого" : "Итого по группе")}', '', {rounded} from (select {sums} from {inner}) t",
            _ => $"select t.kod, b.naim from (select {Key(form[1])} kod from {inner} group by 1{having}) t {names(form[1])} order by t.kod"
        };

        try
        {
            return await PgSQLWorker.ExecuteQueryAsync(sql, Properties.ConnectionSettings.Default._cs_data, parameters);
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            return new DataTable();
        }
    }
}
