/*
 * Read model of a database backup task: name, description, cron string, server type, connection
 * details, its database items, a flag for new databases, a temp directory and the structured
 * schedule fields.
 */
using System;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskInfo : BaseDto<long>
{
    public string TaskName { get; set; }
    public string TaskDescription { get; set; }
    /// <summary>
    /// Unlike the create and update requests, this type carries no TaskSchedulingEnabled flag.
    /// </summary>
    public string CronString { get; set; }
    public DatabaseServerType ServerType { get; set; }

    public string ServerAddress { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string DatabaseFilePath { get; set; }
    /// <summary>
    /// Holds full DatabaseBackupItemInfo objects, where the create and update requests take only
    /// database names as strings.
    /// </summary>
    public IEnumerable<DatabaseBackupItemInfo> DatabaseList { get; set; }
    public bool BackupNewDatabases { get; set; }

    public string BackupTempDirectory { get; set; }
    public TaskScheduleType ScheduleType { get; set; }
    public DateTime? StartTime { get; set; }
    public TaskDailyTimeType DailyTimeType { get; set; }
    public string Days { get; set; }
    public TaskWeeklyTimeType WeeklyTimeType { get; set; }
    public TaskWeeklyTimeDay WeeklyTimeDay { get; set; }
    public string Months { get; set; }
    public int Period { get; set; }
    public TaskPeriodicTimeType PeriodicTimeType { get; set; }
   
}
