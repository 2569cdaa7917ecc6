/*
 * Soft-deletes database backup tasks by id. Each task that exists, is not already deleted, is not
 * in progress and is not being changed elsewhere goes through these steps: its backup items are
 * deleted, its backup-task and base-task records get the deleted status, and its scheduled task is
 * removed. The shared task change list marks a task as busy during this. The cloud ids of tasks
 * whose schedule removal succeeded are sent in one bulk delete call at the end.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class USNTaskManager : TaskManagerBase
{
    #region Public Methods 

    /// <summary>
    /// Returns true once the loop and the bulk call finish, however many ids were skipped or
    /// failed. Ids that match no task are logged and skipped.
    /// </summary>
    public async Task<bool> DeleteDatabaseBackupTasksAsync(List<long> databaseBackupTaskIds)
    {
        // Holds cloud ids rather than the local task ids passed in, since the bulk API call
        // receives these.
        List<long> deletedDatabaseBackupTaskIds = new List<long>();

        foreach (var databaseBackupTaskId in databaseBackupTaskIds)
        {
            DatabaseBackupTask? databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == databaseBackupTaskId);

            if (databaseBackupTask == null)
            {
                Logger.LogDebug($"Database with Id {{DatabaseBackupTaskId}} not found", databaseBackupTaskId);
                continue;
            }

            TaskBase? taskBase = databaseBackupTask.Task;

            if (taskBase == null)
            {
                Logger.LogDebug("TaskBase not found with Id {DatabaseBackupTaskId}", databaseBackupTaskId);
                continue;
            }

            // Either record carrying the deleted status counts as already deleted, so a deletion
            // that stopped partway is not repeated.
            if (databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id ||
                taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)
            {
                Logger.LogDebug("Task already deleted! Task Id: {Id}, Task Name: {Name}",
                                 taskBase.Id, taskBase.Name);
                continue;

            }

            if (taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                Logger.LogWarning("Running task cannot be deleted! with name : {TaskName}", databaseBackupTask.Task.Name);
                continue;
            }

            // A nonzero result means the id is already in the change list, so another operation is
            // holding this task.
            if (_taskChangeList.Find((long taskId) => taskId == taskBase.Id) != 0)
            {
                Logger.LogDebug("Cannot delete while changing task! Task Id: {Id}, Task Name: {Name}",
                                 taskBase.Id, taskBase.Name);
                continue;
            }

            try
            {
                Logger.LogInformation("Deleting task... Task Id: {Id}, Task Name: {Name}",
                    taskBase.Id, taskBase.Name);

                // Registering the id blocks concurrent changes to this task. The finally block
                // removes it even when a step throws or the loop continues.
                _taskChangeList.Add(taskBase.Id);

                // Items are loaded into a list inside the repository scope, then deleted one at a
                // time through DeleteDatabaseBackupItemAsync.
                var databaseBackupItems = await _databaseBackupItemRepositoryFactory.
                 ScopeAsync(repository => Task.FromResult<IEnumerable<DatabaseBackupItem>>(repository.DatabaseBackupItems.Where(x => x.DatabaseBackupTask.TaskId == databaseBackupTaskId).ToList()));

                foreach (var databaseBackupItem in databaseBackupItems)
                {
                    await DeleteDatabaseBackupItemAsync(databaseBackupItem);
                }

                // The navigation property is cleared so the new StatusTypeId is not paired with
                // the old status object.
                databaseBackupTask.StatusType = null;
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                // The status is saved before the scheduled task is removed. A failed removal
                // therefore leaves both records marked deleted but keeps the task out of the bulk
                // list.
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                taskBase.StatusType = null;
                taskBase.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                taskBase = await _taskBaseRepo.UpdateAsync(taskBase);

                var deleteScheduledServiceResponse = await _taskSchedulingService
                          .DeleteScheduledTaskAsync(_taskSchedulingService.Context.
                          MessageFactory.CreateServiceRequest(this, taskBase));

                // On failure the cloud id is not collected, so the server is not told about this
                // task, while the saved status change stays.
                if (!deleteScheduledServiceResponse.IsSuccessful)
                {
                    Logger.LogDebug("ScheduledTask not deleted. {Exception}", deleteScheduledServiceResponse.Exception.ToString());
                    continue;
                }

                deletedDatabaseBackupTaskIds.Add((long)databaseBackupTask.CloudId);


            }
            finally
            {
                _taskChangeList.Remove(taskBase.Id);
            }
        }

        Logger.LogDebug("Deleteting bulk task called");

        // Called even when no task was deleted, in which case an empty list is sent.
        await _databaseBackupApiClient.DeleteBulkTaskAsync(deletedDatabaseBackupTaskIds);

        return true;
        #endregion
    }
}
