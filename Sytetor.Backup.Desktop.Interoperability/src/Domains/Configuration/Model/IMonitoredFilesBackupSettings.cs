/*
 * Read-only contract for monitored-files backup settings, plus default interface methods that
 * derive behaviour from those values. GetWorkingDays picks the days that apply, GetTodaysSchedule
 * uses it to turn today's scheduled times into start and end windows, and ToStringA renders the
 * settings as text. Because these are default interface members, callers reach them only through
 * an IMonitoredFilesBackupSettings reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public interface IMonitoredFilesBackupSettings
    {
        /// <summary>
        /// All seven DayOfWeek values, Sunday through Saturday, created once and shared by every
        /// implementation.
        /// </summary>
        public static DayOfWeek[] AllWeekDays { get; } = Enum.GetValues<DayOfWeek>();

        long? Id { get; }

        MonitoredFilesBackupMode BackupMode { get; }

        TimeSpan BackupPeriod { get; }

        TimeSpan[] BackupSchedule { get; }

        DayOfWeek[] BackupScheduleDays { get; }

        int? BackupScheduleTimezone { get; }

        ExtensionFilter InstantBackupExtensionsFilter { get; }

        bool IsDefault { get; }

        ConfigurationSource Source { get; }

        /// <summary>
        /// Non-scheduled modes, and Scheduled mode with null or empty days, all mean every day of
        /// the week; only Scheduled mode with at least one day returns BackupScheduleDays. Example:
        /// Periodic with days {Monday} still returns all seven.
        /// </summary>
        public DayOfWeek[] GetWorkingDays()
        {
            return BackupMode != MonitoredFilesBackupMode.Scheduled ||
                   BackupScheduleDays == null ||
                   BackupScheduleDays.Length <= 0
                ? AllWeekDays
                : BackupScheduleDays;
        }

        public IEnumerable<ScheduleMapItem> GetTodaysSchedule(TimeSpan rearMargin = new TimeSpan(),
            TimeSpan forwardMargin = new TimeSpan())
        {
            // Read once from the local clock, so every window uses the same date even though the
            // Select below runs lazily on enumeration.
            var today = DateTime.Now;

            // Yields no windows unless the mode is Scheduled and today is a working day. Each
            // schedule entry becomes a window around that time on today's date: 14:30 with
            // rearMargin 5 minutes and forwardMargin 10 minutes gives 14:25 to 14:40. Only the
            // Hours, Minutes and Seconds parts of each TimeSpan are used.
            return BackupMode != MonitoredFilesBackupMode.Scheduled ||
                   !GetWorkingDays()
                       .Contains(today.DayOfWeek)
                ? Array.Empty<ScheduleMapItem>()
                : BackupSchedule.Select(schedule => new ScheduleMapItem
                {
                    Start = new DateTime(today.Year, today.Month, today.Day, schedule.Hours,
                        schedule.Minutes,
                        schedule.Seconds) - rearMargin,
                    End = new DateTime(today.Year, today.Month, today.Day, schedule.Hours,
                        schedule.Minutes,
                        schedule.Seconds) + forwardMargin
                });
        }

        /// <summary>
        /// Builds a multi-line description from source and id, then a mode-specific line, then the
        /// extension list.
        /// </summary>
        public string ToStringA()
        {
            var result = $"\nConfiguration source: {Source}\nId: {Id}";

            // Scheduled mode lists times, days (null days print as none) and a timezone suffix: 3
            // gives UTC+3, -5 gives UTC-5, and 0 or null give plain UTC. Any other mode value
            // throws ArgumentOutOfRangeException.
            result += BackupMode switch
            {
                MonitoredFilesBackupMode.Default or MonitoredFilesBackupMode.Periodic =>
                    $"\n{BackupMode} with {BackupPeriod} periods",
                MonitoredFilesBackupMode.Scheduled =>
                    $"\n{BackupMode} at times {string.Join(", ", BackupSchedule.Select(item => item.ToString()))} on days {string.Join(", ", (BackupScheduleDays ?? Array.Empty<DayOfWeek>()).Select(item => item.ToString()))} of timezone UTC{(BackupScheduleTimezone == 0 ? "" : (BackupScheduleTimezone > 0 ? "+" : "") + BackupScheduleTimezone)}",
                _ => throw new ArgumentOutOfRangeException()
            };

            // Default mode adds nothing; Scheduled and Periodic append the instant-backup
            // extensions, which print as an empty list when the filter or its Value is null.
            result += BackupMode switch
            {
                MonitoredFilesBackupMode.Default => "",
                MonitoredFilesBackupMode.Scheduled or MonitoredFilesBackupMode
                    .Periodic =>
                    "\nInstant backup extensions: " + string.Join(", ",
                        InstantBackupExtensionsFilter?.Value?.Select(item => item.ToString()) ?? Enumerable.Empty<string>()),
                _ => throw new ArgumentOutOfRangeException()
            };

            return result;
        }
    }
}
