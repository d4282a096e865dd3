/*
 * Search criteria for ENP records. Every member is nullable, so each criterion can be left unset.
 */
namespace MO_Cross.Entity;

public class ENPSearchFilters
{
    public int? year { get; set; }
    public int? month { get; set; }    
    public string? Naim { get; set; }
    public string? INN { get; set; }
    public string? KPP { get; set; }
    public string? Oktmo { get; set; }
    public string? INNAdb { get; set; }
    public string? KPPAdb { get; set; }
    public string? KBK { get; set; }
}
