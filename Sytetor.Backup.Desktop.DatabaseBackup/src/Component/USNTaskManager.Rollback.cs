/*
 * Removes a backup task's stored data and its scheduled task, and lists the USN SQL Server backup
 * tasks that are not marked deleted. Rollback first loads the task base record, then deletes the
 * task's backup items, then the backup task row, and finally asks the scheduling service to delete
 * the scheduled task for that task base.
 */
using Autofac.Features.OwnedInstances;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        /// <summary>
        /// Undoes the setup of the task with the given id, in the order child items, backup task,
        /// scheduled task.
        /// </summary>
        private async Task RollBackDb(long taskId)
        {
            var taskBase = await _taskBaseRepo.GetAsync(taskId);
            if (taskBase == null)
            {
                // An unknown task id ends the rollback quietly, and nothing is deleted.
                return;
            }
            // Items are read through a scope from the repository factory and turned into a list
            // before the loop, so the query has finished before any row is deleted through the
            // other item repository.
            var databaseBackupItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(async repository => (await repository.QueryLazyAsync(x => x.DatabaseBackupTask.Id == taskId)).ToList());
            foreach (var databaseBackupItem in databaseBackupItems)
            {
                await _databaseBackupItemRepository.DeleteAsync(databaseBackupItem);
            }
            // A missing backup task row is skipped, so the rollback still goes on to the scheduled
            // task.
            var databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == taskId);
            if (databaseBackupTask is not null)
            {
                await _databaseBackupTaskRepository.DeleteAsync(databaseBackupTask);
            }

            // The request is built from the task base loaded above, and the response is read
            // through Result, which waits for the call to finish.
            var deleteScheduledTaskPhysciallyAsyncResponse = this._taskSchedulingService.DeleteScheduledTaskPhysciallyAsync(this._taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));
            if (!deleteScheduledTaskPhysciallyAsyncResponse.Result.IsSuccessful)
            {
                // The rows deleted above are not restored here before this exception is thrown.
                throw this.Context.MessageFactory.CreateComponentException(this, "ScheduledTask not deleted.", deleteScheduledTaskPhysciallyAsyncResponse.Result.Exception);
            }
        }

        /// <summary>
        /// Keeps tasks whose server type is the USN SQL Server lookup and whose status is not the
        /// deleted lookup, and builds the list before returning.
        /// </summary>
        private async Task<IEnumerable<DatabaseBackupTask>> GatherBackupTasksAsync(IRepository<DatabaseBackupTask, long> repository) => (await repository.QueryLazyAsync(std => std.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id && std.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)).ToList();
    }
}
