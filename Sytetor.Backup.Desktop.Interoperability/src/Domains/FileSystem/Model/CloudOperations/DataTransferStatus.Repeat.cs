/*
 * Generic status report for a transfer of some origin object TOrigin: size, status with its date
 * and description, path and the download request time.
 */
using System;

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
