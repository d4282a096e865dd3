/*
 * Holds one document record: a nullable file id, a document id and date, then numbered blocks of
 * fields, where names starting with S are strings and names starting with N are doubles.
 * FindResult in Dictionary.cs reuses most of these names but types every value as a nullable
 * string. It also has no S20100, N30330 or S50600, and no FILE_ID, DOC_ID or DATADOK.
 */
using System;

namespace MO_Cross.Entity;

public class BC_KLS
{
    /// <summary>
    /// Nullable, unlike the doubles below, so a record with no file id reads as null rather than 0.
    /// </summary>
    public int? FILE_ID { get; set; }
    public string DOC_ID { get; set; }
    public DateTime? DATADOK { get; set; }
    public string S10100 { get; set; }
    public string S10200 { get; set; }
    public string S10300 { get; set; }
    public string S20100 { get; set; }
    public string S20200 { get; set; }
    public string S20300 { get; set; }
    /// <summary>
    /// The N fields are non-nullable doubles. A value never assigned reads as 0, so an absent
    /// figure cannot be told apart from a real zero.
    /// </summary>
    public double N30100 { get; set; }
    public double N30110 { get; set; }
    public double N30120 { get; set; }
    public double N30130 { get; set; }
    public double N30140 { get; set; }
    public double N30200 { get; set; }
    public double N30210 { get; set; }
    public double N30220 { get; set; }
    public double N30230 { get; set; }
    public double N30240 { get; set; }
    public double N30300 { get; set; }
    public double N30310 { get; set; }
    public double N30320 { get; set; }
    public double N30330 { get; set; }
    public double N30340 { get; set; }
    public double N40100 { get; set; }
    public double N40110 { get; set; }
    public double N40120 { get; set; }
    public double N40130 { get; set; }
    public double N40140 { get; set; }
    public double N40200 { get; set; }
    public double N40300 { get; set; }
    public double N40400 { get; set; }
    public double N40600 { get; set; }
    public double N40610 { get; set; }
    public double N40620 { get; set; }
    public double N40630 { get; set; }
    public double N40700 { get; set; }
    public double N40710 { get; set; }
    public double N40720 { get; set; }
    public double N40730 { get; set; }
    public double N40800 { get; set; }
    public double N40810 { get; set; }
    public double N40820 { get; set; }
    public double N40830 { get; set; }
    public double N50000 { get; set; }
    public double N50100 { get; set; }
    public double N50200 { get; set; }
    public double N50300 { get; set; }
    public double N50400 { get; set; }
    public string S50500 { get; set; }
    public string S50600 { get; set; }
    public string S50700 { get; set; }
    public string S50800 { get; set; }
    public string S50900 { get; set; }
    public double N60000 { get; set; }
    public string S60100 { get; set; }
    public string S60200 { get; set; }
    public string S60300 { get; set; }
    public string S60400 { get; set; }
    public string S60500 { get; set; }
    public string S60600 { get; set; }
    public string S60700 { get; set; }
    public string S60800 { get; set; }
    public string S60900 { get; set; }
    public double N70000 { get; set; }
}
