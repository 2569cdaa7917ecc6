/*
 * Summary line for a database backup task: id, name, schedule and database type as text, item
 * count as a string, status, and optional last run time, duration and next run time.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupTaskSummaryInfoDto
    {
        public long Id { get; set; }
        public string TaskName { get; set; }
        public string TaskScheduleType { get; set; }
        public string DatabaseType { get; set; }
        public string ItemsCount { get; set; }
        public string TaskStatus { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public TimeSpan? LastExecutionDuration { get; set; }
        public DateTime? NextExecutionTime { get; set; }
    }
}
