/*
 * Read model of a multi-server database backup task: id, name, description, scheduling switch,
 * server type, per-server database lists, cron string, temp directory and structured schedule
 * fields.
 */
using System;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDbBackupTaskInfo
{
    /// <summary>
    /// Declared directly here, while UsnDbBackupTaskRequestData derives from BaseDto&lt;long&gt;
    /// instead.
    /// </summary>
    public long Id { get; set; }
    public string TaskName { get; set; }
    public string TaskDescription { get; set; }
    public bool TaskSchedulingEnabled { get; set; }
    public DatabaseServerType ServerType { get; set; }
    /// <summary>
    /// Each entry names one server with its databases and new-database flag.
    /// </summary>
    public List<USNDbServerData> USNDbServerDataList { get; set; }
    public string CronString { get; set; }
    public TaskScheduleType ScheduleType { get; set; }
    public string BackupTempDirectory { get; set; }
    public DateTime? StartTime { get; set; }
    public TaskDailyTimeType DailyTimeType { get; set; }
    public string Days { get; set; }
    public TaskWeeklyTimeType WeeklyTimeType { get; set; }
    public TaskWeeklyTimeDay WeeklyTimeDay { get; set; }
    public string Months { get; set; }
    public int Period { get; set; }
    public TaskPeriodicTimeType PeriodicTimeType { get; set; }
}
