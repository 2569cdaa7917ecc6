/*
 * Lists database backup tasks, marking any with a pending change as locally updating, and
 * physically deletes a task by removing its backup items, then its backup task record, then its
 * scheduled task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        public override async Task<IEnumerable<DatabaseBackupTask>> GetTaskBasesAsync(bool isDeleted)
        {
            // Deleted listings use the injected repository; otherwise the read goes through a
            // fresh repository scope.
            var databaseBackupTasks = isDeleted ? await _databaseBackupTaskRepository.GetAllAsync() : await _databaseBackupTaskRepositoryFactory.ScopeAsync(_ => _.GetAllAsync());

            foreach (var taskChange in _taskChangeList)
            {
                // Each changed id marks its matching task as locally updating, setting both the
                // status and its id; unmatched ids are ignored.
                var selectedTask = databaseBackupTasks.FirstOrDefault(_ => _.TaskBaseId.Equals(taskChange));

                if (selectedTask != null)
                {
                    selectedTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating;
                    selectedTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating.Id;
                }
            }

            // The status change exists only on the returned objects; nothing is saved here.
            return databaseBackupTasks;
        }

        public override async Task DeleteTaskPhysicallyAsync(long taskId, bool isForceDelete = false)
        {
            var taskBase = await _taskBaseRepo.GetAsync(taskId);

            // An unknown id does nothing.
            if (taskBase != null)
            {
                var databaseBackupItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(_ => _.GetAllAsync(_ => _.DatabaseBackupTaskId.Equals(taskId)));

                foreach (var databaseBackupItem in databaseBackupItems)
                    await _databaseBackupItemRepository.DeleteAsync(databaseBackupItem);

                var selectedDatabaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(_ => _.TaskId == taskId);

                if (selectedDatabaseBackupTask != null)
                    await _databaseBackupTaskRepository.DeleteAsync(selectedDatabaseBackupTask);

                // The scheduled task is removed last, waited on through Result; an unsuccessful
                // result becomes a component exception carrying the underlying exception.
                var deleteResult = _taskSchedulingService.DeleteScheduledTaskPhysciallyAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(sender: this, taskBase)).Result;

                if (!deleteResult.IsSuccessful)
                    throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not deleted.", deleteResult.Exception);
            }
        }
    }
}
