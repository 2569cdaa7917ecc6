/*
 * Describes a download operation as strings: its type, base, shift and delta operation parts and
 * status, plus a creation time.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

public class FileDownloadInfo
{
    public string OperationType       { get; set; }
    public string BaseOperation { get; set; }
    public string ShiftOperation { get; set; }
    public string DeltaOperation { get; set; }
    public string Status { get; set; }
    
    public DateTime CreatedAt { get; set; }

}
