/*
 * Describes one received SMEV file and its place in a multi-part answer: MessageNumber out of
 * MessageCount, tied to RequestID and ResponseID, with the period DateFrom to DateTo.
 */
using System;

namespace MO_Cross.Entity;

public class SMEVFile
{
    public int? fileID { get; set; }
    public string fileName { get; set; }
    public string filePath { get; set; }
    public SMEVType SMEVType { get; set; }
    public string RequestID { get; set; }
    public string ResponseID { get; set; }
    public int MessageNumber { get; set; }
    public int MessageCount { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
}

/// <summary>
/// ENP is 0, so a new SMEVFile has SMEVType ENP until it is set.
/// </summary>
public enum SMEVType
{
    ENP,
    ALL
}
