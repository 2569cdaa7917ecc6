/*
 * Execution state for one run of a database backup task, extending ExecutionContext with the task
 * id, the task entity and a list of items to retry.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskExecutionContext : ExecutionContext
{
    public long TaskId { get; set; }
    public override string ToString()
    {
        // Null-conditional access keeps ToString from throwing when the task, its Task or its
        // StatusType is unset; each missing part prints as empty text.
        return $"Database Backup Task: {DatabaseBackupTask?.Task?.Name}|Status:{DatabaseBackupTask?.StatusType?.EnumerationKey}', {base.ToString()}";
    }

    /// <summary>
    /// Starts as an empty list, so items can be added without a null check.
    /// </summary>
    public List<DatabaseBackupItem> DatabaseBackupItemsToRetry { get; set; } = new();
    public DatabaseBackupTask DatabaseBackupTask { get; set; }
}
