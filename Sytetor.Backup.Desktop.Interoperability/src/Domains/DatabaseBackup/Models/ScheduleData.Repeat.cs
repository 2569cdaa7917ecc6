/*
 * Schedule settings on their own: an enable switch, a cron string, a schedule type and structured
 * daily, weekly, monthly and periodic fields. The same set appears in the task create and update
 * requests, both plain and multi-server.
 */
using System;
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
