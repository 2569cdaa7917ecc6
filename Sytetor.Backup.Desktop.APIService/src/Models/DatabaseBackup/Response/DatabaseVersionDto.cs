/*
 * Identifies one database backup version by database id, with an optional version number and date.
 */
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseVersionDto
    {
        public long DatabaseId { get; set; }
        public int? VersionNumber { get; set; }
        public DateTime? VersionDate { get; set; }
    }
}
