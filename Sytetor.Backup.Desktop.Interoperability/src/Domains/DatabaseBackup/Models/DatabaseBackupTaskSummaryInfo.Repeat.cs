/*
 * Row for a task list: id and name, schedule type, database type and item count as strings, task
 * status, and nullable last run time, last run duration and next run time. UsnDbBackupTaskSummary
 * has the same fields but derives from BaseDto<long> instead of declaring Id.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskSummaryInfo
{
    public long Id { get; set; }
    public string TaskName { get; set; }
    public TaskScheduleType TaskScheduleType { get; set; }
    public string DatabaseType { get; set; }
    public string ItemsCount { get; set; }
    public DatabaseBackupStatus TaskStatus { get; set; }
    public DateTime? LastExecutionTime { get; set; }
    public TimeSpan? LastExecutionDuration { get; set; }
    public DateTime? NextExecutionTime { get; set; }
}
