/*
 * Sends a database backup task's new status to the cloud API and then saves it locally, while
 * skipping redundant or premature updates and making updates of the same task run one after
 * another. The method resolves a repository, an API client and a task runner from the context's
 * service scope. It ignores status updates that change nothing, and it ignores a "Failed" report
 * while items still have retries left. It then waits for any activity already registered under the
 * task's activity key and registers its own. The cloud update runs first, the local save and
 * re-read follow it, and every failure ends the activity and surfaces as an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.ExecutionContext;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {
        /// <summary>
        /// Returns true both when an update is skipped and when it succeeds; failures are thrown,
        /// never returned as false. isStatusUpdate turns on the no-change shortcut, and
        /// alsoUpdateTaskBase also pushes the task's Task to the cloud.
        /// </summary>
        public async Task<bool> UpdateTaskStatusAsync(DatabaseBackupTask databaseBackupTask, 
            bool alsoUpdateTaskBase = false, bool isStatusUpdate = false)
        {
            DatabaseBackupTask existingDatabaseBackupTask = null;

            var repository = Context.Services.ServiceScope.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();
            var apiClient = Context.Services.ServiceScope.Resolve<IDatabaseBackupApiClient>();

            // The stored row is read before anything changes, so it serves both the no-change
            // check and the previous status that is logged.
            existingDatabaseBackupTask = await repository.GetAsync(databaseBackupTask.Id);

            // The update is skipped only when both the status and the CompletedAndTotal progress
            // equal the stored values. For example, the same status with more items completed
            // still goes through.
            if (isStatusUpdate == true && existingDatabaseBackupTask?.StatusTypeId == databaseBackupTask.StatusTypeId &&
                existingDatabaseBackupTask.CompletedAndTotal.Equals(databaseBackupTask.CompletedAndTotal))
            {
                Logger.LogDebug("Task status update ignored as the status has not changed.");
                return true;
            }

            var taskRunner = Context.Services.ServiceScope.Resolve<ITaskRunner>();

            // Suppresses "Failed" while the running task's current execution context holds an item
            // whose BackupRetryNumber is below 3. An item at retry 2 blocks the status, but one at
            // retry 3 does not. If the task is not running, the chain yields null, the comparison
            // with true fails, and "Failed" is applied.
            if (databaseBackupTask.StatusType.AsEnumeration<DatabaseBackupStatus>() == DatabaseBackupStatus.Failed &&
                taskRunner.GetRunningDatabaseBackupTasks()?.FirstOrDefault(q => q.Id == databaseBackupTask.Id)?.CurrentExecutionContext?.DatabaseBackupItemsToRetry.Any(item => item.BackupRetryNumber < 3) == true)
            {
                Logger.LogDebug("Task status update ignored cause the requested status was 'Failed' yet there were database items that needed to be retried.");
                return true;
            }

            EntityActivity ongoingActivity;

            // The earlier activity is removed only if WaitForFinish returns true. Otherwise its
            // entry stays, and the TryAdd below fails and throws.
            if (Context.OngoingActivities.TryGetValue(EntityExtensions.GetActivityKey(databaseBackupTask),
                out ongoingActivity))
            {
                Logger.LogDebug("Waiting for ongoing update of db backup task: {Name}", databaseBackupTask?.Task?.Name);

                if (ongoingActivity.WaitForFinish())
                {
                    EntityActivity _;
                    Context.OngoingActivities.TryRemove(EntityExtensions.GetActivityKey(databaseBackupTask), out _);
                }
            }

            var activity = new EntityActivity
            {
                SubjectType = EntityType.DatabaseBackupTask,
                Subject = databaseBackupTask,
                Characteristics = ActivityCharacteristics.AutoAddsResult
            };

            // The TryAdd check sits inside the try, so a failed registration still ends this
            // activity with the exception. The entry added here is not removed by this method; the
            // next update of the same task removes it after waiting.
            try
            {
                Context.OngoingActivities.TryAdd(databaseBackupTask.GetActivityKey(), activity)
                    .ThrowIf(false, "Unable to create task update activity runtime data!");

                Logger.LogDebug("Updating database backup task: {TaskName}", databaseBackupTask.Task.Name);
                activity.Begin();
                var requestedStatus = databaseBackupTask.StatusType;
                var previousStatus = existingDatabaseBackupTask.StatusType;

                // The cloud is updated first, and a null result counts as a refused update.
                var dbTaskInfo = await apiClient
                    .UpdateDatabaseBackupTaskAsync(databaseBackupTask);

                DatabaseBackupTask updatedDatabaseBackupTask = null;

                // The local row is saved only after the cloud accepted the change, so a refusal
                // leaves local data untouched.
                if (dbTaskInfo != null)
                {
                    updatedDatabaseBackupTask = await repository.UpdateAsync(databaseBackupTask);
                }
                else
                {
                    updatedDatabaseBackupTask = null;
                }

                // This starts as true so that it can only fail when a task base update was
                // actually requested.
                var taskBaseUpdated = true;

                if (alsoUpdateTaskBase == true)
                {
                    var taskBaseInfo = await apiClient
                        .UpdateTaskBaseAsync(databaseBackupTask.Task);

                    taskBaseUpdated = taskBaseInfo != null;
                }

                DatabaseBackupTask retrievedDatabaseBackupTask;

                // The row is re-read so that the stored status is confirmed instead of trusting
                // the value returned by the save.
                retrievedDatabaseBackupTask = await repository.GetAsync(databaseBackupTask.Id);

                Logger.LogDebug($"Update status of database backup task: {databaseBackupTask.Task.Name}" +
                    $"\r\n        Local db task update: {updatedDatabaseBackupTask != null}, PreviousStatus: {previousStatus}, RequestedStatus: {requestedStatus}, UpdatedStatus: {updatedDatabaseBackupTask?.StatusType}, CurrentStatus: {retrievedDatabaseBackupTask?.StatusType}" +
                    $"\r\n        Cloud db task update: {dbTaskInfo != null}" +
                    $"\r\n        Local task base update: {taskBaseUpdated}");

                short dbRetryNumber = 0;
                // Up to three extra local saves, 15 seconds apart, while the cloud accepted the task
                // and the stored status differs from the requested one. Because ++dbRetryNumber runs
                // only after the status check fails, a first read that already matches costs no
                // retry; at most 45 seconds of waiting are added.
                while (dbTaskInfo != null && retrievedDatabaseBackupTask?.StatusTypeId != requestedStatus.Id && ++dbRetryNumber <= 3)
                {
                    Logger.LogDebug("Retrying database task save in 15 seconds.. {RetryNumber}/3", dbRetryNumber);
                    await Task.Delay(TimeSpan.FromSeconds(15));

                    updatedDatabaseBackupTask = await repository.UpdateAsync(databaseBackupTask);

                    retrievedDatabaseBackupTask = await repository.GetAsync(databaseBackupTask.Id);
                }

                // The cloud failure is reported first; in that case the retry loop did not run.
                if (dbTaskInfo == null)
                    throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.Internal,
                        ActivityDomain.Internal, ActivityCharacteristics.AutoAddsResult,
                        ActivityExceptionType.Error, message: "Database backup task cloud update failed!");

                // Checked after the cloud, because a refused cloud update leaves the local row
                // unsaved. A null save result fails here even if the re-read status matches.
                if (updatedDatabaseBackupTask == null || retrievedDatabaseBackupTask?.StatusTypeId != databaseBackupTask.StatusTypeId)
                    throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.Internal,
                        ActivityDomain.Internal, ActivityCharacteristics.AutoAddsResult,
                        ActivityExceptionType.Error, message: "Database backup task local update failed!");

                // This is checked last, so the local save has already happened when a task base
                // failure is thrown.
                if (taskBaseUpdated == false)
                    throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.Internal,
                        ActivityDomain.Internal, ActivityCharacteristics.AutoAddsResult,
                        ActivityExceptionType.Error, message: "Database backup task base cloud update failed!");

                activity.End();
            }
            catch (Exception exception)
            {
                activity.End(exception);
                // The bare throw keeps the original exception and stack after the activity has
                // recorded it.
                throw;
            }

            return true;
        }
    }
    
}
