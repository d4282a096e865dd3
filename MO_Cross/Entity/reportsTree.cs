/*
 * Describes the report menu. A reportsTree groups Report entries under one parent name, and each
 * Report carries a ReportParam with its settings. Nearly every parameter is text, including flags
 * such as isSeparator and numbers such as year, so the code that reads them must parse them.
 * reportForm picks one of nine code layouts.
 */
using System.Collections.Generic;

namespace MO_Cross.Entity
{
    public class reportsTree
    {
        public string treeParentName { get; set; }
        public List<Report> reportList { get; set; }
    }
    public class Report
    {
        public int ID { get; set; }
        public string reportFullname { get; set; }
        public string outputPath { get; set; }
        public string reportName { get; set;}
        public ReportParam reportParam { get; set; }
    }
    public class ReportParam
    {
        public string year { get; set; }
        public string month { get; set; }
        public string KBK { get; set; }
        public string KBKList { get; set; }
        public string KBKElementCode { get; set; }
        public string OKTMO { get; set; }
        public string OKTMOList { get; set; }
        public string npCode { get; set; }
        public string npStatus { get; set; }
        public string paymentType { get; set; }
        public string measureUnit { get; set; }
        /// <summary>
        /// A ReportParam created without setting this gets ReportForm.OKTMO, the member with value
        /// 0.
        /// </summary>
        public ReportForm reportForm { get; set; }
        public string OKVED { get; set; }
        public string OKVEDList { get; set; }
        public string isSeparator { get; set; }
        public string isInteger { get; set; }
        public string isNull { get; set; }
        public string budget { get; set; }
        public string INN { get; set; }

        /// <summary>
        /// These lists are nullable, so null and an empty list are distinct states to a reader.
        /// </summary>
        public List<string>? KBKFilterList { get; set; }
        public List<string>? IgnoreKBKFilterList { get; set; }
        public string? KBKEnum { get; set; }
        public string? isKBKGroup { get; set; }
    }
    /// <summary>
    /// Names combine OKTMO, KBK and OKVED, with two-part names giving both codes in written order.
    /// The nine members are numbered 0 to 8 in declaration order.
    /// </summary>
    public enum ReportForm
    {
        OKTMO,
        KBK,
        OKVED,
        KBK_OKTMO,
        OKTMO_KBK,
        KBK_OKVED,
        OKVED_KBK,
        OKVED_OKTMO,
        OKTMO_OKVED
    }
}
