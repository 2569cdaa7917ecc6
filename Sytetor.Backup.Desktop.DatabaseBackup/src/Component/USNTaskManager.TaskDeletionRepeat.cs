/*
 * Soft-deletes a database backup task. It checks that the task exists, is not already deleted and
 * is not running, then deletes its backup items one by one. It then marks both the task and its
 * base record as deleted, removes the scheduled job and deletes the task in the cloud API. While
 * this runs, the base task's id is held in the shared change list.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Domains;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaskBase = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Returns true on success. It returns false for a running task or when any step after the
        /// guards throws; lookup and state guards throw instead.
        /// </summary>
        public async Task<bool> DeleteTaskAsync(long databaseBackupTaskId)
        {
            DatabaseBackupTask? databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == databaseBackupTaskId);
            if (databaseBackupTask == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.");
            }

            TaskBase taskBase = databaseBackupTask.Task;
            if (taskBase == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "TaskBase not found.");
            }

            // Either record carrying the deleted status counts as already deleted.
            if (databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id || taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"Task already deleted! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");
            }

            // Only the base task's status is checked for in-progress, and this case is logged as a
            // warning rather than thrown.
            if (taskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                Logger.LogWarning("Running task cannot be deleted!");
                return false;
            }

            if (_taskChangeList.Find(x => x == databaseBackupTaskId) != 0)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"Cannot delete while changing task! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");
            }

            Logger.LogInformation("Deleting task... Task Id: {Id}, Task Name: {Name}", taskBase.Id, taskBase.Name);
            try
            {
                // Adding the id marks the task as being changed, so other operations that consult
                // this list see it as busy until the finally block removes it.
                _taskChangeList.Add(taskBase.Id);
                // Items are fetched through a repository factory scope; each is deleted before any
                // status is changed.
                var databaseBackupItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(async x => await x.SelectAsync(y => y.TaskId == databaseBackupTaskId));
                foreach (var databaseBackupItem in databaseBackupItems)
                {
                    await DeleteDatabaseBackupItemAsync(databaseBackupItem);
                }

                // Clearing the loaded status object leaves the new StatusTypeId as the only status
                // value set on the entity.
                databaseBackupTask.StatusType = null;
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                taskBase.StatusType = null;
                taskBase.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusDeleted.Id;
                taskBase = await _taskBaseRepo.UpdateAsync(taskBase);

                // Statuses are already saved as deleted here, so a failure from this point on is
                // logged and returns false without restoring them.
                var serviceResponse = await _taskSchedulingService.DeleteScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));
                if (!serviceResponse.IsSuccessful)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not deleted.", serviceResponse.Exception);
                }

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
                // Runs on success, early return and caught failure alike, so the id never stays
                // locked in the change list.
                _taskChangeList.Remove(taskBase.Id);
            }
        }
    }
}
