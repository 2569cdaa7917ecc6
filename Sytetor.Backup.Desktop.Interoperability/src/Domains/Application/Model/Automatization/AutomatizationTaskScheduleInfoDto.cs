/*
 * Holds a task schedule with its type and time options as raw integers, plus a cron string, an
 * optional start time, and the selected days and months.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class AutomatizationTaskScheduleInfoDto
{
    public int ScheduleType { get; set; }
    public string ScheduleCronString { get; set; }
    public DateTime? StartTime { get; set; }
    public int[] Days { get; set; }
    public int[] Months { get; set; }
    public int Period { get; set; }
    public int DailyTimeType { get; set; }
    public int WeeklyTimeType { get; set; }
    public int WeeklyTimeDay { get; set; }
    public int PeriodicTimeType { get; set; }
}
