/*
 * Schedule settings for a backup task: an int schedule type, a cron string, an optional start
 * time, day and month lists, a period, and int selectors for daily, weekly and periodic timing.
 * The class does not check these fields against each other.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay
{
    public class TaskScheduleInfoDto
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
}
