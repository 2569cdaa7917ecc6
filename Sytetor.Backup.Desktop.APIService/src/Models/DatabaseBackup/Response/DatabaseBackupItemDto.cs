/*
 * One database in a backup listing: id, name, owning task, optional last update, type as text,
 * size, server, last backup status and whether backup is enabled for it.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupItemDto
    {
        public long DatabaseId { get; set; }
        public string DatabaseName { get; set; }
        public string TaskName { get; set; }
        public DateTime? LastUpdate { get; set; }
        public string DatabaseType { get; set; }
        public long DatabaseSize { get; set; }
        public string ServerName { get; set; }
        public string LastBackupStatus { get; set; }
        public bool IsBackupEnabled { get; set; }
    }
}
