/*
 * Request to create a database backup task, deriving from BaseDto<long>: name and description, a
 * scheduling switch with cron string and schedule type, server type, address and credentials, the
 * databases to back up, a flag for new databases and a temp directory.
 */
using System;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskCreateRequestData : BaseDto<long>
{
    public string TaskName { get; set; }
    public string TaskDescription { get; set; }
    public bool TaskSchedulingEnabled { get; set; }

    public string CronString { get; set; }
    public TaskScheduleType ScheduleType { get; set; }
    public DatabaseServerType ServerType { get; set; }

    public string ServerAddress { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string DatabaseFilePath { get; set; }
    /// <summary>
    /// Databases are named as plain strings, unlike DatabaseBackupTaskInfo, which lists
    /// DatabaseBackupItemInfo objects.
    /// </summary>
    public List<string> DatabaseList { get; set; }
    public bool BackupNewDatabases { get; set; }

    public string BackupTempDirectory { get; set; }
    /// <summary>
    /// From here down, together with TaskSchedulingEnabled, CronString and ScheduleType above, the
    /// fields match ScheduleData one for one.
    /// </summary>
    public DateTime? StartTime { get; set; }
    public TaskDailyTimeType DailyTimeType { get; set; }
    public string Days { get; set; }
    public TaskWeeklyTimeType WeeklyTimeType { get; set; }
    public TaskWeeklyTimeDay WeeklyTimeDay { get; set; }
    public string Months { get; set; }
    public int Period { get; set; }
    public TaskPeriodicTimeType PeriodicTimeType { get; set; }
}
