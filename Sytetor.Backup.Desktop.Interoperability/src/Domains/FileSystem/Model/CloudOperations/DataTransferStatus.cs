/*
 * Generic status snapshot for a transfer, where TOrigin is the type of object the status refers
 * to, alongside size, path, status and dates.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

public class DataTransferStatus<TOrigin>
{
    public TOrigin Origin { get; set; }
    public long Size { get; set; }
    public DateTime StatusDate { get; set; }
    public FileTransferStatus Status { get; set; }
    public string Path { get; set; }
    public string StatusDescription { get; set; }
    public DateTime DownloadRequestDate { get; set; }
}
