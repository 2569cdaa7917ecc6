#region Namespaces

using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Npgsql;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors;

#endregion

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Task runner.
    /// </summary>
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner,
        IExceptionProcessor<DatabaseBackupItem>
    {
        #region Type - Methods - Protected Virtual

        /// <summary>
        /// Create database backup task execution context.
        /// </summary>
        /// <param name="databaseBackupTask">Database backup task.</param>
        /// <param name="reason">Reason.</param>
        /// <returns>Database backup task execution context.</returns>
        protected virtual async Task<DatabaseBackupTaskExecutionContext> CreateDatabaseBackupTaskExecutionContextAsync
            (DatabaseBackupTask databaseBackupTask, string reason)
        {
            //
            // Check if there is an existing execution context for the database backup task and remove it before 
            // creating a new one. If the task is currently running, request task cancellation. If we can't remove
            // the exising execution context although we are here to be capable of removing such a context, we 
            // terminate the task execution with an internal exception. We also need to handle USN tasks in a 
            // special manner.
            //

            if (_executionData.TryGetValue(databaseBackupTask.Id, out var existingExecutionContext))
            {
                Logger.LogDebug("Disposing existing database backup execution context: " +
                                "{ExistingExistingExecutionContext}. Case: {Reason}",
                    existingExecutionContext.ToString(), reason);

                // An earlier run whose cancellation source exists and has not been signalled is
                // cancelled through CancelDatabaseBackupTaskAsync. Otherwise the context is
                // removed from _executionData here and its source disposed.
                if (existingExecutionContext.Cancellation != null && !existingExecutionContext.Cancellation.IsCancellationRequested)
                {
                    await CancelDatabaseBackupTaskAsync(databaseBackupTask).ConfigureAwait(false);
                }
                else
                {
                    // The out argument overwrites existingExecutionContext, so on success it is
                    // the instance actually removed. It fails only if the key vanished after
                    // TryGetValue, for example when another caller removed it first, and starting
                    // a second run then would be unsafe.
                    if (!_executionData.TryRemove(existingExecutionContext.TaskId, out existingExecutionContext))
                    {
                        throw Context.MessageFactory.CreateComponentException(this, 
                            "Existing execution context removal failed, unable to start new execution " +
                            "for database backup task: " + databaseBackupTask.Task.Name);
                    }
                    // The source is disposed only after the context has left _executionData. A
                    // null source, or one already cancelled, reaches this branch, hence the
                    // null-conditional call.
                    existingExecutionContext.Cancellation?.Dispose();
                }
    
                // This runs on both branches, so the earlier runtime task is released whether the
                // run was cancelled or just cleared.
                existingExecutionContext.DisposeRuntimeTask();

                // This applies only to MsSqlUSN tasks that had an earlier context. A waiting
                // deferred incremental job is finished so it is not left pending when the earlier
                // run is skipped.
                if (databaseBackupTask.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)
                {
                    //
                    // Get the deferred task which we should finish upon skipping.
                    //

                    var deferredVersionTaskResponse = await _versionManagementService.GetDeferredVersionTaskAsync(
                        Context.MessageFactory.CreateServiceRequest(this, databaseBackupTask.Id))
                    .ConfigureAwait(false);

                    var deferredVersionTask = deferredVersionTaskResponse.Data;

                    // Data is null when no deferred task is waiting, and then nothing is finished.
                    deferredVersionTask?.FinishTaskExecution();
                }
            }
            
            //
            // Initialize cancellation token source (if not yet initialized) and renew it if cancellation has
            // already been requested.
            //

            if (_cancellationTokenSource == null)
            {
                // The source is shared across tasks and created lazily on first use.
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // A cancelled source cannot be reset, so it is disposed and replaced. Otherwise every
            // new run would start already cancelled.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }
           
            //
            // Create a new execution context, because of race conditions.
            //

            var newExecutionContext = _executionData.GetOrAdd(databaseBackupTask.Id,  databaseBackupTaskId =>
                new DatabaseBackupTaskExecutionContext(databaseBackupTaskId, databaseBackupTask.ServerTypeId,
                    from category in Context.Data.Lookup.DatabaseBackupCategories
                    from runtimeGroup in Context.Data.Lookup.VersionManagementRuntimeGroups
                    let categoryInfo = (categoryId: category.Id, categoryName: category.Name,
                        category: Context.Data.Lookup.GetDatabaseBackupCategoryAttribute(category.Id))
                    let groupInfo = (groupId: runtimeGroup.Id, groupName: runtimeGroup.Name,
                        @group: Context.Data.Lookup.GetVersionManagementRuntimeGroupAttribute(runtimeGroup.Id))
                    select new DatabaseBackupTaskExecutionCategory
            {
                // There is one entry per category and runtime group pair. For example, 3
                // categories and 2 groups give 6 entries. If either lookup is empty, the context
                // has no entries.
                CategoryId = categoryInfo.categoryId,
                CategoryName = categoryInfo.categoryName,
                Category = categoryInfo.category,
                GroupId = groupInfo.groupId,
                GroupName = groupInfo.groupName,
                Group = groupInfo.@group
            }));

            // GetOrAdd returns whatever is stored under the task id at that moment. The factory
            // runs only when the key is absent, so a context added concurrently by another caller
            // is returned instead of a new one.
            return newExecutionContext;
        }

        #endregion

    }
}
