/*
 * Creates or updates a database backup task and then rewrites the stored execution content of the
 * matching task. CreateTaskAsync looks up the scheduled task with the request's Id and builds a
 * DatabaseBackupTaskInfo around it. It updates the task if one already exists and creates it
 * otherwise. Both paths end in GetUSNTaskTaskBaseAsync, which swaps the backup number inside the
 * backup name and saves the content back. CreateUSNDatabaseBackupTaskAsync activates tasks and
 * either reuses the most recently run existing item or creates a new task from the parent task.
 */
using System.Collections.Immutable;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class USNTaskManager : TaskManagerBase
{
    public override async Task<TaskBase> CreateTaskAsync(
        DatabaseBackupTaskCreateRequestData taskData)
    {

        // The result of this existence check alone decides between the update path and the create
        // path.
        var checkResult = await CheckIfDBBackupTaskExistsAsync(taskData);

        if (checkResult)
        {

            var taskQueryResult =
                await QueryScheduleTaskByIdAsync(taskData.Id);

            var databaseBackupTaskInfo = new DatabaseBackupTaskInfo
            {
                BackupType = taskData.BackupType,
                DatabaseBackupProcessing = taskData.DatabaseBackupProcessing,
                DbConnectionInfo = taskData.DbConnectionInfo,
                DbTemplateInfo = taskData.DbTemplateInfo,
                BackupDestInfo = taskData.BackupDestInfo,
                BackupItemList = taskData.BackupItemInfos,
                TaskBase = (TaskBaseInfo)taskQueryResult.Data,
                BackupNo = taskData.BackupNo
            };

            var databaseBackupTaskUpdateResult =
                await UpdateDatabaseBackupTaskAsync(databaseBackupTaskInfo);

            return await GetUSNTaskTaskBaseAsync(
                databaseBackupTaskUpdateResult);
        }

        var newTaskQueryResult =
            await QueryScheduleTaskByIdAsync(taskData.Id);

        var newDatabaseBackupTaskInfo = new DatabaseBackupTaskInfo
        {
            BackupType = taskData.BackupType,
            DatabaseBackupProcessing = taskData.DatabaseBackupProcessing,
            DbConnectionInfo = taskData.DbConnectionInfo,
            DbTemplateInfo = taskData.DbTemplateInfo,
            BackupDestInfo = taskData.BackupDestInfo,
            BackupItemList = taskData.BackupItemInfos,
            TaskBase = (TaskBaseInfo)newTaskQueryResult.Data
        };

        var newDatabaseBackupTaskCreateResult =
            await CreateDatabaseBackupTaskAsync(newDatabaseBackupTaskInfo);

        var resultTaskBase = await GetUSNTaskTaskBaseAsync(
            newDatabaseBackupTaskCreateResult);

        return resultTaskBase;
    }

    private async Task<TaskBase>
        GetUSNTaskTaskBaseAsync(
            DatabaseBackupTask dbTaskCreateResult)
    {

        var taskExecutionQueryResult =
            await USNDatabaseBackupService.QueryTaskExecutionAsync(
                dbTaskCreateResult.TaskBase.Id);

        // The same JSON is read into two objects. This keeps content's original BackupNo and
        // BackupName intact while editContent is changed.
        var content = JsonHelpers.FromJson<TaskExecutionContent>(
            taskExecutionQueryResult.Data.Content);

        var oldTaskParameters = "";

        taskExecutionQueryResult.Data.TaskParameters
            .ToList().ForEach(tp => {
                oldTaskParameters += $"\tName: {tp.Name}, DataType: {tp.DataType}, Value: {tp.Value}\n";
            });

        var editContent = JsonHelpers.FromJson<TaskExecutionContent>(
            taskExecutionQueryResult.Data.Content);
        // For example, with BackupNo 3 stored and 5 on the task, "Main 3 Backup Drop Zone" becomes
        // "Main 5 Backup Drop Zone". If that text does not appear in the name, the name stays
        // unchanged.
        editContent.BackupName =
            content.BackupName.Replace(
                $"{content.BackupNo} Backup Drop Zone",
                $"{dbTaskCreateResult.BackupNo} Backup Drop Zone");

        var taskBaseInfo =
            AutoMapper.Map<TaskBaseInfo>(dbTaskCreateResult.TaskBase);

        // This replaces the mapped parameter list with a single content parameter that holds the
        // edited JSON.
        taskBaseInfo.TaskParameterInfoList = new List<TaskParameterInfo>
        {
            new() {
                Name = Constants.UsnConstants.USN_CONTENT_PARAMETER,
                Value = JsonHelpers.ToJson(editContent)
            }
        };

        // The update is keyed by the execution record's own Id, not by the task base Id used for
        // the query.
        await UpdateTaskExecutionAsync(
            taskExecutionQueryResult.Data.Id,
            taskBaseInfo);

        // The caller gets back the TaskBase of the created or updated task, not the result of the
        // update.
        return dbTaskCreateResult.TaskBase;
    }

    public async Task<CreateTaskResponseData>
        CreateUSNDatabaseBackupTaskAsync(long taskId,
            DatabaseBackupTaskInfo databaseBackupTaskInfo)
    {

        // The repository property is awaited first, then the query. The query returns every item
        // whose DatabaseBackupTask.Id equals taskId.
        var backupItems = (await (await sqldbTaskManager
            .DatabaseBackupTaskRepository)
            .QueryLazyAsync(
                x => x.DatabaseBackupTask.Id == taskId))
            .ToList();

        // Only more than one match takes this branch. Zero or one match goes to the parent-task
        // path.
        if (backupItems.Count() > 1)
        {

            var databaseBackupTaskBaseList = 
                backupItems.Select(x => x.TaskBase).ToImmutableList();

            // This picks the item whose TaskBase.LastRunDate is the latest. Its data is what this
            // branch returns.
            var maxLastRunDateDatabaseBackupTask =
                backupItems.MaxBy(x => x.TaskBase.LastRunDate);

            // Each activation is awaited in turn, so the method goes on only after the
            // activations finish.
            foreach (var t in databaseBackupTaskBaseList)
            {
                    await TaskBaseService.ActivateTaskAsync(t.Id);
            }

            var databaseBackupTaskInfoBackupItemInfos = 
                ToJson(databaseBackupTaskInfo.BackupItemList);
            var databaseBackupTaskBackupItemInfos =
                ToJson(maxLastRunDateDatabaseBackupTask.BackupItems);

            // The two lists are compared as serialized text, so any difference in values or order
            // makes the request's own task active as well.
            if (databaseBackupTaskBackupItemInfos !=
                databaseBackupTaskInfoBackupItemInfos)
            {

                await TaskBaseService.ActivateTaskAsync(
                    databaseBackupTaskInfo.TaskBase.Id);
            }

            CreateTaskResponseData createTaskResponseData;

            // The success response is mapped from the most recently run existing item, not from
            // the request.
            AutoMapper.Map(maxLastRunDateDatabaseBackupTask,
                out TaskBaseInfo taskCreateResult);

            createTaskResponseData =
                CreateTaskResponseData.BuildSuccess(taskCreateResult);

            return createTaskResponseData;
        }
        else
        {

            // The new task is built from the parent of the request's task base, not from the task
            // base itself.
            var parentTaskQueryResult =
                await TaskBaseService.GetParentTaskAsync(
                    (TaskBaseInfo)databaseBackupTaskInfo.TaskBase);

            // Activation happens before the create call, so the task stays activated even when
            // creation fails.
            await TaskBaseService.ActivateTaskAsync(
                databaseBackupTaskInfo.TaskBase.Id);

            AutoMapper.Map(parentTaskQueryResult.Data,
                out TaskBaseInfo taskBase);

            var usnDatabaseBackupTaskResult =
                await USNDatabaseBackupService.CreateTaskAsync(taskBase);

            CreateTaskResponseData taskCreateResult;

            // A null result or one that reports a failure is reported as a failure.
            if (usnDatabaseBackupTaskResult?.IsSuccessful == true)
            {
                taskCreateResult =
                    CreateTaskResponseData.BuildSuccess(
                        usnDatabaseBackupTaskResult.Data);

                return taskCreateResult;
            }

            taskCreateResult = CreateTaskResponseData.BuildFailure();

            return taskCreateResult;
        }
    }
}
