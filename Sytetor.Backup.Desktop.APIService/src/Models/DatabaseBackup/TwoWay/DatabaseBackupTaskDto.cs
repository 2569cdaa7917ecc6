/*
 * Full definition of a database backup task: id, name, scheduling flag, description, temp
 * directory, connection info, the databases to back up, a flag for new databases, and schedule
 * details.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay
{
    public class DatabaseBackupTaskDto
    {
        public long Id { get; set; }
        public string TaskName { get; set; }
        public bool TaskSchedulingEnabled { get; set; }
        public string TaskDescription { get; set; }
        public string BackupTempDirectory { get; set; }
        public DatabaseConnectionInfoDto DatabaseConnectionInfo { get; set; }
        /// <summary>
        /// Each entry is a DatabaseBackupItemSummaryDto that ties one database to a task id.
        /// </summary>
        public IEnumerable<DatabaseBackupItemSummaryDto> DatabasesToBackup { get; set; }
        public bool BackupNewDatabases { get; set; }
        public TaskScheduleInfoDto ScheduleInfo { get; set; }
    }

}
