/*
 * Groups the deferred version work of one database backup task and reuses that task's Id as the
 * deferred task Id. Item contexts are indexed by a long key, and each SQL backup manager maps to a
 * list of item contexts.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using USNBackup;

namespace Sytetor.Backup.Desktop.VersionManager.Model;

internal class UsnTaskExecutionContext : DeferredVersionTask
{
    public DatabaseBackupTask DatabaseBackupTask { get; }
    public ConcurrentDictionary<long, UsnItemExecutionContext> ItemExecutionData { get; } = new();
    public ConcurrentDictionary<SQLBackupManager, List<UsnItemExecutionContext>> Managers { get; } = new();

    /// <summary>
    /// databaseBackupTask must not be null, since its Id is read for the base constructor.
    /// </summary>
    public UsnTaskExecutionContext(DatabaseBackupTask databaseBackupTask, IDeferredVersionTaskHandler handler) :
        base(databaseBackupTask.Id, handler)
    {
        DatabaseBackupTask = databaseBackupTask;
    }
}
