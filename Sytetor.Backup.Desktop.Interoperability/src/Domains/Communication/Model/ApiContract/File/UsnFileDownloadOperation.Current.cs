/*
 * Describes a download operation by numeric id and Uuid, with the target file name, the byte count
 * to write and the number of parts.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

public class UsnFileDownloadOperation
{
    public long BytesToWriteOnDisk { get; set; }
    public string FileName { get; set; }
    public string Uuid { get; set; }
    public int TotalPartCount { get; set; }
    public long OperationId { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
