/*
 * Request body for downloading database backups: two lists of download item descriptions,
 * DatabasesToDownload and Databases, plus a DownloadFolder path string.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupDownloadRequestData
{
    public List<DatabaseBackupDownloadItemInfo> DatabasesToDownload { get; set; }
    public List<DatabaseBackupDownloadItemInfo> Databases { get; set; }
    public string DownloadFolder { get; set; }
}
