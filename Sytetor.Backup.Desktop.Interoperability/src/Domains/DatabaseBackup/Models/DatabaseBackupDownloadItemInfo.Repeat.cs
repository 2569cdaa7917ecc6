/*
 * Describes one requested download of a database backup item: the cloud item, version, database
 * and file ids, the transfer status, an optional message and the request time.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupDownloadItemInfo
{
    public long DatabaseBackupItemCloudId { get; set; }
    public int VersionNumber { get; set; }

    public string? Message { get; set; }

    public FileTransferStatus Status { get; set; }
    public long DatabaseId { get; set; }
    public long FileId { get; set; }
    public DateTime DownloadRequestDate { get; set; }
}
