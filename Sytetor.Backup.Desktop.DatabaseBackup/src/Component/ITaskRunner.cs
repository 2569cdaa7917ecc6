/*
 * Declares the component that executes database backup tasks. Validators return a bool and pass
 * their message back through an out parameter. Per-item work takes a cancellation token and
 * returns an activity output. Task-level members start, cancel and finish runs, and list the tasks
 * currently running.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using DatabaseBackupItem =
    Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem;
using DatabaseBackupTask =
    Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface ITaskRunner : IComponent<IDatabaseBackupContext>
{
    Task StopAsync();
    bool ValidateDatabaseBackupPreconditions(out string validationResult);
    /// <summary>
    /// Despite the Async suffix, this validator and the next one are synchronous.
    /// </summary>
    bool ValidateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask, out string validationResult);
    bool ValidateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem, out string validationResult);
    Task<IActivityOutput<File>> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem,
        CancellationToken ct = default);
    /// <summary>
    /// Takes the same item as creation and yields a VersionInfo, which synchronization needs as its
    /// second argument.
    /// </summary>
    Task<IActivityOutput<VersionInfo>> VersionDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem,
        CancellationToken ct = default);

    /// <summary>
    /// Needs the File produced by CreateDatabaseBackupAsync and the VersionInfo produced by
    /// VersionDatabaseBackupAsync, so it comes last in that sequence.
    /// </summary>
    Task<IActivityOutput<bool>> SynchronizeDatabaseBackupAsync(File databaseBackupFile, VersionInfo version,
        CancellationToken ct = default);
    IEnumerable<DatabaseBackupTask> GetRunningDatabaseBackupTasks();
    Task<bool> RunDatabaseBackupTaskAsync(DatabaseBackupTask task);
    Task<bool> CancelDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask);
    Task FinishDatabaseBackupTaskExecutionAsync(DatabaseBackupTask databaseBackupTask);
}
