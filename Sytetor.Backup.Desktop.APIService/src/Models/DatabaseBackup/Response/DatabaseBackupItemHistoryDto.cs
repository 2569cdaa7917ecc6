/*
 * One history row for a database backup: when the status was recorded, the status and task, how
 * long it ran, and total against completed backup file size.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupItemHistoryDto
    {
        public string DatabaseName { get; set; }
        public DateTime StatusDateTime { get; set; }
        public string Status { get; set; }
        public string TaskName { get; set; }
        public TimeSpan Duration { get; set; }
        public long TotalBackupFileSize { get; set; }
        public long CompletedBackupFileSize { get; set; }
    }
}
