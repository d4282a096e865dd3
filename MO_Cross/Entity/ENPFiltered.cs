/*
 * Display row for one ENP record. Sum and Date are strings here, and two extra text fields,
 * NaimKBK and NaimOKTMO, sit beside the codes.
 */
namespace MO_Cross.Entity;

public class ENPFiltered
{
    public string NaimKBK { get; set; }
    public string NaimOKTMO { get; set; }
    public string NaimTaxpayer { get; set; }
    public string INN { get; set; }
    public string KPP { get; set; }
    public string Sum { get; set; }
    public string Date { get; set; }
    public string OKTMO { get; set; }
    public string INNAdb { get; set; }
    public string KPPAdb { get; set; }
    public string KBK { get; set; }
}
