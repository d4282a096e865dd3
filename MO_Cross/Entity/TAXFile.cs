/*
 * Describes one imported tax file and its sender details. fileSize is a long and docsCount is
 * text. fileYear and fileMonth are nullable ints, which ImportLog holds as strings.
 */
namespace MO_Cross.Entity;

public class TAXFile
{
    public int? fileID { get; set; }
    public string fileName { get; set; }
    public string fileType { get; set; }
    public string filePath { get; set; }
    public long fileSize { get; set; }
    public int? fileYear { get; set; }
    public int? fileMonth { get; set; }
    public string recipientName { get; set; }
    public string senderName { get; set; }
    public string senderPhone { get; set; }
    public string senderPosition { get; set; }
    public string senderFIO { get; set; }
    public string docsCount { get; set; }
}
