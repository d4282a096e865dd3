/*
 * Collects search and output options: a year and month, three field-name lists, code filters,
 * formatting switches, and two groups of filters prefixed private and legal.
 */
namespace MO_Cross.Entity;

public class KLSSearchFilters
{
    public int? year { get; set; }
    public int? month { get; set; }
    public string mainFieldsName { get; set; }
    public string fieldsName { get; set; }
    public string groupFieldsName { get; set; }
    public string kbk { get; set; }
    public string oktmo { get; set; }
    public string okved { get; set; }

    public string okato { get; set; }
    /// <summary>
    /// measureUnit and decimalNumbers are nullable ints. isSeparator and isNullString are plain
    /// bools, so they are false when not set.
    /// </summary>
    public int? measureUnit { get; set; }
    public int? decimalNumbers { get; set; }
    public bool isSeparator { get; set; }
    public bool isNullString { get; set; }
    public string npCode { get; set; }
    public string npStatus { get; set; }
    public string paymentType { get; set; }
    public string KBKElementCode { get; set; }
    public string budget { get; set; }

    public string privateInn { get; set; }
    public string privateFIO { get; set; }
    public string privateOKTMO { get; set; }
    public string privateInnEmp { get; set; }

    public string legalInn { get; set; }
    public string legalFIO { get; set; }
    public string legalKBK { get; set; }
    public string legalOKTMO { get; set; }
    public string legalOKVED { get; set; }
}
