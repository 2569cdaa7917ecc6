/*
 * Describes one database inside a backup task, with its size, server, last status and encryption
 * flags. The FileInfo alias makes CloudFile the API contract file type, not System.IO.FileInfo.
 */
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupItemInfo
{
    public long Id { get; set; }
    public long DatabaseBackupTaskId { get; set; }
    public string DatabaseName { get; set; }
    public DatabaseServerType DatabaseType { get; set; }
    public DatabaseBackupTaskInfo DatabaseBackupTask { get; set; }
    public long DatabaseSize { get; set; }
    public string ServerAddress { get; set; }
    public DatabaseBackupStatus LastBackupStatus { get; set; }
    public DateTime? StatusDate { get; set; }
    public bool IsBackupEnabled { get; set; }
    /// <summary>
    /// Both encryption flags are nullable, so each can be true, false or unset.
    /// </summary>
    public bool? IsEncrypted { get; set; }
    public bool? WasEncrypted { get; set; }
    public FileInfo CloudFile { get; set; }
}
