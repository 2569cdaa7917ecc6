/*
 * Describes a database backup task for automation: its name and description, temp folder,
 * connection, the databases to back up, whether new databases are included, and its schedule.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

public class AutomatizationDatabaseBackupTaskDto
{
    public long Id { get; set; }
    public string TaskName { get; set; }
    public bool TaskSchedulingEnabled { get; set; }
    public string TaskDescription { get; set; }
    public string BackupTempDirectory { get; set; }
    public AutomatizationDatabaseConnectionInfoDto DatabaseConnectionInfo { get; set; }
    public IEnumerable<AutomatizationDatabaseBackupItemSummaryDto> DatabasesToBackup { get; set; }
    public bool BackupNewDatabases { get; set; }
    public AutomatizationTaskScheduleInfoDto ScheduleInfo { get; set; }
}
