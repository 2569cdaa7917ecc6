/*
 * Current status of one database backup, with the same fields as a history row: name, status time,
 * status, task, duration, and total and completed file sizes.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupItemStatusDto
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
