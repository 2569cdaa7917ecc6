/*
 * A history row like DatabaseBackupItemHistoryDto, except that the total size is named
 * BackupFileSize.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class UsnDatabaseBackupItemHistoryDto
    {
        public string DatabaseName { get; set; }
        public DateTime StatusDateTime { get; set; }
        public string Status { get; set; }
        public string TaskName { get; set; }
        public TimeSpan Duration { get; set; }
        public long BackupFileSize { get; set; }
        public long CompletedBackupFileSize { get; set; }
    }
}
