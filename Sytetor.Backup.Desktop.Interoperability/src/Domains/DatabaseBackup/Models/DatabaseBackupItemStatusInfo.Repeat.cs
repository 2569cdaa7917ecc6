/*
 * Status snapshot for one backed-up database: when and with what status it was recorded, the
 * owning task's name, id and last run time, the run duration, and the backup file id with its
 * total and completed sizes.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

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
