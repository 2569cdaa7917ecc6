/*
 * Reports one backup item's status with its task, timing and file sizes. CompletedBackupFileSize
 * and TotalBackupFileSize are separate values, and nothing here ties one to the other.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
    
public class DatabaseBackupItemStatusInfo
{
    public long Id { get; set; }
    public string DatabaseName { get; set; }
    public DateTime StatusDateTime { get; set; }
    public DatabaseBackupStatus Status { get; set; }
    public string TaskName { get; set; }
    public DateTime? TaskLastExecutionTime { get; set; }
    public long DatabaseBackupTaskId { get; set; }
    public TimeSpan Duration { get; set; }
    public long BackupFileId { get; set; }
    public long TotalBackupFileSize { get; set; }
    public long CompletedBackupFileSize { get; set; }
}
