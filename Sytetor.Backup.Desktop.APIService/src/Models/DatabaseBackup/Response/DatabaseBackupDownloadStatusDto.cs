/*
 * Reports download progress for one backed-up database: id, name, task, type code, server, size,
 * status text and description, last update time and download path.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupDownloadStatusDto
    {
        public long DatabaseId { get; set; }
        public string DatabaseName { get; set; }
        public string TaskName { get; set; }
        /// <summary>
        /// The type is an int code here, while DatabaseBackupItemDto carries it as a string.
        /// </summary>
        public int DatabaseType { get; set; }
        public string ServerName { get; set; }
        public long DatabaseSize { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public DateTime LastUpdate { get; set; }
        public string DownloadPath { get; set; }
    }
}
