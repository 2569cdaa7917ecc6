/*
 * Task list row for multi-server database backup tasks: name, schedule type, database type and
 * item count as strings, status, and nullable last run time, last run duration and next run time.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDbBackupTaskSummary : BaseDto<long>
{
    public string TaskName { get; set; }
    public TaskScheduleType TaskScheduleType { get; set; }
    public string DatabaseType { get; set; }
    public string ItemsCount { get; set; }
    public DatabaseBackupStatus TaskStatus { get; set; }
    public DateTime? LastExecutionTime { get; set; }
    public TimeSpan? LastExecutionDuration { get; set; }
    public DateTime? NextExecutionTime { get; set; }
}
