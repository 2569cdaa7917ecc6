/*
 * Prepares an execution context for a database backup task, first tearing down any context already
 * registered under the task's id. A context whose cancellation is still live is cancelled through
 * CancelDatabaseBackupTaskAsync; otherwise it is removed from _executionData and its cancellation
 * source disposed. Either way its runtime task is disposed, and for the MsSqlUSN server type the
 * deferred version task's execution is finished. The shared _cancellationTokenSource is then
 * readied before the context is fetched or added.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>,
        ITaskRunner,
        IExceptionProcessor<DatabaseBackupItem>
    {

        private async Task<DatabaseBackupTaskExecutionContext> AddExecutionContextAsync
            (DatabaseBackupTask databaseBackupTask, string reason)
        {
            if (_executionData.TryGetValue(databaseBackupTask.Id,
                out DatabaseBackupTaskExecutionContext
                existingExistingExecutionContext))
            {
                Logger.LogDebug("Disposing existing database backup execution context: " +
                    "{ExistingExistingExecutionContext}. Case: {Reason}",
                    existingExistingExecutionContext.ToString(),
                    reason);
                // The property pattern matches only a non-null source without a requested
                // cancellation; a null or already-cancelled source takes the removal branch
                // instead.
                if (existingExistingExecutionContext.Cancellation is
                    { IsCancellationRequested: false })
                    await CancelDatabaseBackupTaskAsync(databaseBackupTask)
                        .ConfigureAwait(false);
                else
                {
                    // TryRemove overwrites the out variable with the removed entry; if removal
                    // fails, the component exception stops the new execution from starting.
                    if (!_executionData.TryRemove(existingExistingExecutionContext.TaskId,
                        out existingExistingExecutionContext))
                        throw Context.MessageFactory.CreateComponentException(
                            this,
                            "Existing execution context removal failed, unable to start new execution for database backup task: " +
                            databaseBackupTask.Task.Name,
                            null);
                    existingExistingExecutionContext.Cancellation?.Dispose();
                }
                // Runs after both branches, so the runtime task is always disposed.
                existingExistingExecutionContext.DisposeRuntimeTask();
                if (databaseBackupTask.ServerTypeId ==
                    Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)
                {
                    IDeferredVersionTask deferredVersionTask =
                        (await _versionManagementService.GetDeferredVersionTaskAsync
                        (Context.MessageFactory.CreateServiceRequest(this,
                            databaseBackupTask.Id))).Data;
                    // The null-conditional call skips the step when no deferred version task
                    // exists for this id.
                    deferredVersionTask?.FinishTaskExecution();
                }
            }
            _cancellationTokenSource ??= new();
            // A cancelled source cannot be reused, so it is disposed and replaced with a fresh
            // one.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new();
            }
            // GetOrAdd returns any entry still stored under the id and creates a new context only
            // when none is present.
            return _executionData.GetOrAdd(databaseBackupTask.Id,
                (_) => new DatabaseBackupTaskExecutionContext());
        }
    }
}
