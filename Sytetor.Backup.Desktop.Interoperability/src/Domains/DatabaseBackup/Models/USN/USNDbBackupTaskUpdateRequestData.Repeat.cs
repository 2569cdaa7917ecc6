/*
 * Update request for a task spanning several servers: instead of a single address it holds a list
 * of USNDbServerData, each with a server address, database names and a new-database flag. The
 * schedule fields match ScheduleData.
 */
using System;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class USNDbBackupTaskUpdateRequestData : BaseDto<long>
{
    public string TaskName { get; set; }
    public string TaskDescription { get; set; }
    public bool TaskSchedulingEnabled { get; set; }
    public string CronString { get; set; }
    /// <summary>
    /// Unlike UsnDbBackupTaskRequestData, this request carries no ServerType.
    /// </summary>
    public TaskScheduleType ScheduleType { get; set; }


    /// <summary>
    /// No per-server user name or password appears in these entries.
    /// </summary>
    public List<USNDbServerData> USNDbServerDataList { get; set; }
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
