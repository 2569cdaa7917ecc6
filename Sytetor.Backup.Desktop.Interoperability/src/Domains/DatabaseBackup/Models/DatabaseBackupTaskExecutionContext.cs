/*
 * Extends the version-management ExecutionContext with the task id, the loaded task, the items to
 * retry and each item's encryption state from the previous run.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using ExecutionContext = Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models.ExecutionContext;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupTaskExecutionContext : ExecutionContext
{
    public long TaskId { get; set; }
    public DatabaseBackupTask DatabaseBackupTask { get; set; }
    
    /// <summary>
    /// Null-conditional access prints empty text instead of throwing when the task, its Task or its
    /// StatusType is missing, and the base description follows.
    /// </summary>
    public override string ToString()
    {
        return $"Database Backup Task: {DatabaseBackupTask?.Task?.Name}" + 
               $"|Status:{DatabaseBackupTask?.StatusType?.EnumerationKey}', " +
               $"{base.ToString()}";
    }

    public List<DatabaseBackupItem> DatabaseBackupItemsToRetry { get; set; } = [];

    /// <summary>
    /// This property is get-only and starts as an empty dictionary, so callers add entries rather
    /// than replace it; a null value leaves an item's state unknown.
    /// </summary>
    public Dictionary<long, bool?> PreviousRunIsEncryptedByItemId { get; } = [];
}
