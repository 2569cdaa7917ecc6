/*
 * Groups download items with a target folder; both lists are null until set because neither has an
 * initializer.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupDownloadRequestData
{
    public List<DatabaseBackupDownloadItemInfo> DatabasesToDownload { get; set; }
    public List<DatabaseBackupDownloadItemInfo> Databases { get; set; }
    public string DownloadFolder { get; set; }
}
