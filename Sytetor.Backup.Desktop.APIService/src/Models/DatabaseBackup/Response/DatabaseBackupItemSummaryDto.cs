/*
 * Links a database to a backup task by task id, with an optional database id and a name.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response
{
    public class DatabaseBackupItemSummaryDto
    {
        public long DatabaseBackupTaskId { get; set; }
        public long? DatabaseId { get; set; }
        public string DatabaseName { get; set; }
    }
}
