/*
 * Deletes database backup tasks and lists them, sharing `_taskChangeList` to mark tasks that are
 * being changed. Deletion first checks that the task and its base exist and are not deleted,
 * running or already being changed. It then records the id in `_taskChangeList`, removes the
 * task's backup items locally, deletes the scheduled task, marks both local rows deleted and
 * deletes the task on the server. `GetDatabaseBackupTasksAsync` reads the same list and reports
 * any listed task as locally updating, so a task being deleted shows that status until the
 * `finally` block removes its id.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Returns true once every step has finished. Returns false only when the task is running.
        /// Failed checks and failing steps throw instead.
        /// </summary>
        public async Task<bool> DeleteTaskAsync(long taskId)
        {
            #region Condition Checks

            //check if database backup task exists
            DatabaseBackupTask databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == taskId);
            // Only the first row whose `TaskId` matches is checked, and a missing row ends the
            // call before any state changes.
            if (databaseBackupTask == null) throw Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.");

            //check if task base exists
            TaskBase taskBase = databaseBackupTask.Task;
            // Without the linked base there is no status or `CloudId` to act on, so the call stops
            // here.
            if (taskBase == null) throw Context.MessageFactory.CreateComponentException(this, "TaskBase not found.");

            //check if database backup task status is already `deleted`
            if (databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id || taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id) throw Context.MessageFactory.CreateComponentException(this, $"Task already deleted! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");

            //check if database backup task status is already `in progress`
            if (taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                // A running task is reported through the return value rather than an exception, so
                // callers can tell it apart from invalid input.
                Logger.LogWarning("Running task cannot be deleted!");
                return false;
            }

            // `Find` on a list of ids returns the matched id, or the default 0 when none matches.
            // For example, with `[7]` in the list, deleting task 7 gets 7 back and throws. This
            // check sits outside the `try`, so the `finally` never removes an id it did not add.
            if (_taskChangeList.Find(id => id == taskBase.Id) != 0) throw Context.MessageFactory.CreateComponentException(this, $"Cannot delete while changing task! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");

            #endregion

            Logger.LogInformation("Deleting task... Task Id: {Id}, Task Name: {Name}", taskBase.Id, taskBase.Name);
            try
            {
                // While the id is listed, a second delete of the same task is refused by the check
                // above, and listings show the task as locally updating.
                _taskChangeList.Add(taskBase.Id);

                //get task's database backup items list
                var databaseBackupItemList = await _databaseBackupItemRepositoryFactory.ScopeAsync(async (repository) => (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.TaskId == taskId)).ToList());

                //delete local database backup items and database backup items on local storage
                await DeleteDatabaseBackupItemsLocalBulkAsync(databaseBackupItemList);

                //remove scheduled task
                var isSuccessfulExecuted = await _taskSchedulingService.DeleteScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));
                // By the time this throws, the local items are gone, but neither local row is
                // saved as deleted yet. The cloud task delete below is then not attempted.
                if (!isSuccessfulExecuted.IsSuccessful) throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not deleted.", isSuccessfulExecuted.Exception);

                //update database backup task
                databaseBackupTask.StatusType = null;
                databaseBackupTask.StatusTypeId = this.Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                // The backup task row is saved before the base row. If the base update or the
                // server call throws, the backup task row is already marked deleted.
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                //update task base
                taskBase.StatusType = null;
                taskBase.StatusTypeId = this.Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                taskBase = await _taskBaseRepository.UpdateAsync(taskBase);

                //delete server task
                await _databaseBackupApiClient.DeleteBulkTaskAsync(taskBase.CloudId);

                // `true` is reached only after the server delete has returned. An exception from
                // that call propagates, even though both local rows are already saved as deleted.
                return true;
            }
            finally
            {
                // The id is removed on both success and failure, so a failed delete does not leave
                // the task flagged as changing.
                _taskChangeList.Remove(taskBase.Id);
            }
        }
        /// <summary>
        /// When `isDeleted` is false, deleted tasks are filtered out in a scoped repository. When
        /// it is true, every task is returned, including deleted ones, not only the deleted ones.
        /// </summary>
        public async Task<IEnumerable<DatabaseBackupTask>> GetDatabaseBackupTaskListAsync(bool isDeleted = false)
        {
            return !isDeleted
                ? await _databaseBackupTaskRepositoryFactory.ScopeAsync(async (repository) => (await repository.QueryLazyAsync(std => std.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)).ToList())
                : await _databaseBackupTaskRepository.GetAllAsync();
        }
        public async Task<IEnumerable<DatabaseBackupTask>> GetDatabaseBackupTasksAsync(bool isDeleted = false)
        {
            var result = !isDeleted
                ? await _databaseBackupTaskRepositoryFactory.ScopeAsync(async (repository) => (await repository.QueryLazyAsync(std => std.ServerTypeId != Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id && std.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)).ToList())
                : await _databaseBackupTaskRepositoryFactory.ScopeAsync(async (repository) => (await repository.QueryLazyAsync(std => std.ServerTypeId != Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)).ToList());
            // The overlay only changes the returned objects in memory. Nothing is saved, so the
            // stored status is unchanged.
            foreach (var taskBaseId in _taskChangeList)
            {
                // Matching is by `TaskId`, the same key `DeleteTaskAsync` uses to find the row
                // whose base id it lists.
                var databaseBackupTask = result.FirstOrDefault(x => x.TaskId == taskBaseId);
                if (databaseBackupTask != null)
                {
                    databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating;
                    databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating.Id;
                }
            }
            return result;
        }
        public async Task<IEnumerable<DatabaseBackupTask>> GetCurrentRunningDatabaseBackupTasksAsync()
        {
            // Unlike the other lists, this one selects only in-progress tasks and does not apply
            // the changing-task overlay. MsSqlUSN server types are excluded here as well.
            return await _databaseBackupTaskRepositoryFactory.ScopeAsync(async (repository) => (await repository.QueryLazyAsync(dbbt => dbbt.ServerTypeId != Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id && dbbt.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)).ToList());
        }
    }
}
