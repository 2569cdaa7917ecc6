/*
 * Handles lists of database task configurations: one call checks for deleted backup tasks, the
 * other automates backup tasks.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Automatization;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service
{
    public interface IActivityAutomatizationManager
    {
        Task CheckDeletedDatabaseBackupTaskAsync(List<DatabaseTaskConfig> tasks);

        Task AutomatizateDatabaseBackupTasks(List<DatabaseTaskConfig> tasks);
    }
}
