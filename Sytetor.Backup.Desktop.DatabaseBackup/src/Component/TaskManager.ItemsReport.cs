/*
 * Keeps database backup items in step between local storage and a remote API. SendItemsReportAsync
 * pushes the items to the API, then saves them locally, and reports whether the API returned any
 * items. UpdateItemsByTaskAsync runs pre-launch checks, loads the task, and can make a shadow copy
 * first. It then refreshes and stores the task's items. Unless the stored task has already ended,
 * it sends the conclusion to the remote side and marks the local task as ended.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Exception;
using Sytetor.Backup.Desktop.Interoperability.Base.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service.WebApi.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Tools;
using Sytetor.Backup.Desktop.Interoperability.Tools.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        public async Task<bool> SendItemsReportAsync(IEnumerable<DatabaseBackupItem>? databaseBackupItems)
        {
            // The input is read into an array once, so the API call, the loop and the local update
            // all see the same items. A null input becomes an empty array.
            databaseBackupItems = databaseBackupItems?.ToArray() ?? Array.Empty<DatabaseBackupItem>();

            IEnumerable<DatabaseBackupItemInfo>? responseDatabaseBackupItems = null;

            // An API failure is logged and not rethrown, so the local update still runs and the
            // method returns false.
            try
            {
                responseDatabaseBackupItems = await _databaseBackupApiClient.UpdateDatabaseBackupItemsAsync(databaseBackupItems);
            }
            catch (System.Exception ex)
            {
                Logger.LogError(ex, "Database backup items update failed!");
            }


            foreach (var item in databaseBackupItems)
            {
                // Related task, file and status references are cleared on each item before the
                // range is saved.
                item.DatabaseBackupTask = null!;
                item.BackupFile = null!;
                item.StatusType = null!;
            }

            await _databaseBackupItemRepository.UpdateRangeAsync(databaseBackupItems);

            // Returns false both when the call failed and when it returned an empty list.
            return responseDatabaseBackupItems?.Any() ?? false;
        }

        public async Task<TaskBase> UpdateItemsByTaskAsync(DatabaseBackupTaskUpdateRequestData taskData)
        {
            DatabaseBackupTask? task = null;

            // If the checks fail, task stays null and items stay empty. An empty range is still
            // added, and the null task is still passed to UpdateDatabaseBackupTaskAsync.
            var performCheck = await PerformPreLaunchChecksAsync();

            if (performCheck)
            {
                task = await _databaseBackupTaskService.GetAsync(taskData.TaskId);
            }

            IEnumerable<DatabaseBackupItem> items = new List<DatabaseBackupItem>();

            if (task is not null)
            {
                // Vss entegration if required
                if (task.RequestShadowCopy)
                {
                    // The copy result is stored as the task's Error and saved at once.
                    task.Error = new VssCopyService(task).Copy();
                    _databaseBackupTaskService.Update(task);
                }

                items = await _service.UpdateAllDatabaseBackupItemsAsync(task, Logger);

                ((List<DatabaseBackupItem>)items).ForEach(item => item.Key = 0);
            }

            await _databaseBackupItemRepository.AddRangeAsync(items);

            var taskResponse = await _service.UpdateDatabaseBackupTaskAsync(task, items);

            var responseTaskResult = await _taskBaseRepository.GetAsync(taskData.TaskId);

            // A task that is already ended is returned as it is, with no remote conclusion and no
            // change to its description.
            if (responseTaskResult.Data is not null && responseTaskResult.Data.State == (int)TaskState.Ended)
            {
                return responseTaskResult.Data;
            }

            var taskBase = (await _taskBaseRepository.GetAsync(taskData.TaskId)).Data;

            var mapper = new Mapper(TaskMapping.BackupTaskMapping);
            var dbBackupTaskRequestData = mapper.Map<DatabaseBackupTaskRequestData>(taskData);

            var remoteTask = default(TaskBaseInfo?);

            // The conclusion is sent only when there are items. Otherwise remoteTask stays null
            // and no RelationCode is copied.
            if (items.Any())
            {
                foreach (var item in items.ToList())
                {
                    item.DatabaseBackupTask = null!;
                    item.BackupFile = null!;
                    item.StatusType = null!;
                }

                remoteTask = await _taskService.UpdateTaskConclusion(dbBackupTaskRequestData, items);
            }

            if (taskBase is not null)
            {
                if (task is not null)
                {
                    // For example, database "Sales" with description "Nightly" gives "Sales |
                    // Nightly".
                    taskBase.Description = $"{task.DatabaseBackupTaskDetail.AccessData.Database} | {task.Description}";
                }

                taskBase.State = (int)TaskState.Ended;

                taskBase = (await _taskBaseRepository.UpdateAsync(taskBase)).Data;
            }

            if (remoteTask?.RelationCode is not null)
            {
                taskBase!.RelationCode = remoteTask.RelationCode;
            }

            return taskBase!;
        }
    }
}
