/*
 * Holds only the scheduling fields that the task create and update requests also carry: an enable
 * flag, a cron string, and the typed daily, weekly, month and periodic settings.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class ScheduleData
{
    public bool TaskSchedulingEnabled { get; set; }
    
    public string CronString { get; set; }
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
