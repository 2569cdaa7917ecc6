/*
 * Enumerations describing a scheduled task: its kind, how its schedule repeats, which days a daily
 * schedule covers, and the ordinal, weekday and period units used by other schedule types.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models
{
    public enum TaskType
    {
        DatabaseBackupTask
    }

    public enum TaskScheduleType
    {
        Daily,
        Weekly,
        Periodic,
        Manual,
        Cron,
        Calendar,
        OneTime
    }

    public enum TaskDailyTimeType
    {
        Everyday,
        Weekdays,
        CertainDays,
        Weekend
    }

    public enum TaskWeeklyTimeType
    {
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4
    }
    /// <summary>
    /// Sunday is 1 here, while System.DayOfWeek has Sunday as 0, so casting between the two is off
    /// by one.
    /// </summary>
    public enum TaskWeeklyTimeDay
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 3,
        Wednesday = 4,
        Thursday = 5,
        Friday = 6,
        Saturday = 7
    }

    public enum TaskPeriodicTimeType
    {
        Hour,
        Day,
    }
}
