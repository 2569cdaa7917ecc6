/*
 * Marks a backup task as deleted once nothing else is using it, returning true on success and
 * false when it is blocked or fails. It first checks that the backup task and its base task exist
 * and are not already deleted, running or being changed. The task id is held in the shared change
 * list for the duration, so other operations on that list can see the deletion in progress.
 * Deletion then removes the backup items, the scheduled task, both stored records and the cloud
 * copy, in that order.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        public async Task<bool> DeleteTaskAsync(long databaseBackupTaskId)
        {
            // Matches on the base task's id (TaskId), not on the backup task's own key.
            var databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == databaseBackupTaskId);
            if (databaseBackupTask == null)
                throw Context.MessageFactory.CreateComponentException(this, $"DatabaseBackupTask not found.");

            var taskBase = databaseBackupTask.Task;
            if (taskBase == null)
                throw Context.MessageFactory.CreateComponentException(this, $"TaskBase not found.");

            // Either record already carrying the Deleted status counts as deleted.
            if (databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id
                || taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)
                throw Context.MessageFactory.CreateComponentException(this, $"Task already deleted! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");

            if(taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                Logger.LogWarning("Running task cannot be deleted!");
                // A running task gives a plain false instead of an exception, and the id is never
                // added to the change list.
                return false;
            }

            if(_taskChangeList.Find(id => id == taskBase.Id) != default)
                throw Context.MessageFactory.CreateComponentException(this, $"Cannot delete while changing task! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");

            Logger.LogInformation("Deleting task... Task Id: {Id}, Task Name: {Name}", taskBase.Id, taskBase.Name);

            try
            {
                _taskChangeList.Add(taskBase.Id);

                var databaseBackupItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(
                    async repository =>
                    {
                        // The query is turned into a list inside the scoped callback, so every
                        // item is loaded before the loop starts.
                        return (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.TaskId == databaseBackupTaskId)).ToList();
                    });

                foreach (var databaseBackupItem in databaseBackupItems)
                {
                    // Items are deleted one at a time; if one throws, the rest are skipped, the
                    // earlier ones stay deleted and the method returns false.
                    await DeleteDatabaseBackupItemAsync(databaseBackupItem);
                }

                //ScheduledTask
                var ct = await _taskSchedulingService.DeleteScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));
                // If the scheduled run cannot be cancelled, this throws. The catch below turns
                // that into a false return before either record is saved as deleted.
                if (!ct.IsSuccessful)
                    throw Context.MessageFactory.CreateComponentException(this, $"ScheduledTask not deleted.", ct.Exception);

                //DatabaseBackupTask
                databaseBackupTask.StatusType = default;
                // Both records get the same Deleted status id that the guard above checks for.
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                //TaskBase
                taskBase.StatusType = default;
                taskBase.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                // The repository's returned object replaces taskBase, and its CloudId and Id are
                // what the last steps use.
                taskBase = await _taskBaseRepo.UpdateAsync(taskBase);

                // Runs after both records are saved, so if this call throws, false is returned
                // with the local records already marked deleted.
                await _databaseBackupApiClient.DeleteBulkTaskAsync(taskBase.CloudId);

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());

                return false;
            }
            finally
            {
                // Runs on every exit from the try, including the false return, so the id never
                // stays in the change list.
                _taskChangeList.Remove(taskBase.Id);
            }
        }
    }
}
