/*
 * Updates a scheduled database backup task from incoming schedule data. It rejects the update if
 * another update of the same task is still running, and blocks it for others while it runs. It
 * then saves the connection details, the database item list and the task fields. It sends the
 * task's rebuilt parameters to the scheduling service and then to the API client, falling back to
 * the old schedule if either fails. Finally it moves stored backup file paths when the temp
 * directory changed. The id added to _taskChangeList is removed in the finally block on every exit
 * path.
 */
using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Repositories;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Helper;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using static Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Messages.TaskManagementMessageCodes;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager : TaskManagerBase, ITaskManager
{
    public async Task<TaskBase> UpdateTaskAsync(ScheduleData taskData)
    {
        if (await IsPathMonitoredAsync(taskData.BackupTempDirectory))
            throw Context.MessageFactory.CreateComponentException(this, "The monitored directory cannot be selected as the temp directory.");

        var databaseBackupTask = await _databaseBackupTaskRepository.GetAsync(taskData.Id);
        if (databaseBackupTask is null) throw Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.");

        var taskBase = databaseBackupTask.Task;
        if (taskBase is null) throw Context.MessageFactory.CreateComponentException(this, "TaskBase not found.");

        // A non-zero result means this task id is already registered by an update still running,
        // so a second update is refused rather than interleaved with it.
        if (_taskChangeList.Find(taskId => taskId == taskBase.Id) != 0)
            throw Context.MessageFactory.CreateComponentException(this, $"No new changes can be made while the task is changing! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");

        // For DBF servers a blank temp directory falls back to the VirtualFiles folder under the
        // runtime workspace, so this task type always has a temp directory.
        if (databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.DBF && string.IsNullOrWhiteSpace(taskData.BackupTempDirectory))
            taskData.BackupTempDirectory = Path.Join(Context.Runtime.WorkspacePath, "VirtualFiles");

        var oldTaskParameters = string.Empty;
        // Each old parameter is serialized as one JSON line, purely so the log below can show the
        // previous schedule next to the new values.
        taskBase.TaskParameters.ToList().ForEach(tp => oldTaskParameters += JsonSerializer.Serialize(tp) + '\n');

        Logger.LogInformation(
@"Updating task...
Task Name: {Name} -> {TaskName}
Task Description: {Description} -> {TaskDescription}
Task TaskSchedule CronString: {CronString} -> {CronStringNew}
DatabaseBackupTask Username: {UserName} -> {UserNameNew}
DatabaseBackupTask DatabaseFilePath: {DatabaseFilePath} -> {DatabaseFilePathNew}
DatabaseBackupTask BackupNewDbs: {BackupNewDbs} -> {BackupNewDatabases}
DatabaseBackupTask BackupTempDirectory: {BackupTempDirectory} -> {BackupTempDirectoryNew}
DatabaseBackup List: {DatabaseList}
New Task Parameters;
	TaskSchedulingEnabled: {TaskSchedulingEnabled}
	TaskScheduleType: {ScheduleType}
	StartTime: {StartTime}
	DailyTimeType: {DailyTimeType}
	Days: {Days}
	Months: {Months}
	PeriodicTimeType: {PeriodicTimeType}
	Period: {Period}
	WeeklyTimeType: {WeeklyTimeType}
	WeeklyTimeDay: {WeeklyTimeDay}
Old Task Parameters;
{OldTaskParameters}",
            taskBase.Name, taskData.TaskName,
            taskBase.Description, taskData.TaskDescription,
            taskBase.TaskSchedule.CronString, taskData.CronString,
            databaseBackupTask.UserName, taskData.UserName,
            databaseBackupTask.DatabaseFilePath, taskData.DatabaseFilePath,
            databaseBackupTask.BackupNewDbs, taskData.BackupNewDatabases,
            databaseBackupTask.BackupTempDirectory, taskData.BackupTempDirectory,
            string.Join(",", taskData.DatabaseList),
            taskData.TaskSchedulingEnabled,
            taskData.ScheduleType,
            taskData.StartTime,
            taskData.DailyTimeType,
            taskData.Days,
            taskData.Months,
            taskData.PeriodicTimeType,
            taskData.Period,
            taskData.WeeklyTimeType,
            taskData.WeeklyTimeDay,
            oldTaskParameters);

        // Both sides are trimmed and null is treated as empty, so " C:\Temp " and "C:\Temp" count
        // as unchanged. The trimmed incoming value is written back to taskData and is what gets
        // saved later.
        var databaseBackupTaskBackupTempDirectory = (databaseBackupTask.BackupTempDirectory ?? string.Empty).Trim();
        taskData.BackupTempDirectory = (taskData.BackupTempDirectory ?? string.Empty).Trim();
        var isBackupTempDirChanged = !databaseBackupTaskBackupTempDirectory.Equals(taskData.BackupTempDirectory);

        // Validation runs before the task id is registered, so these early returns need no
        // cleanup. Daily and Weekly need a cron string, Periodic needs a Period of at least 1, and
        // any other type passes unchecked.
        switch (taskData.ScheduleType)
        {
            case TaskScheduleType.Daily when string.IsNullOrEmpty(taskData.CronString):
            case TaskScheduleType.Weekly when string.IsNullOrEmpty(taskData.CronString):
                Logger.LogError("Cron string cannot be null!");
                return null;

            case TaskScheduleType.Periodic when taskData.Period <= 0:
                Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");
                return null;
        }

        try
        {
            // From here on, the finally block guarantees the id is released on success, early
            // return or exception.
            _taskChangeList.Add(taskBase.Id);

            // The task is reloaded to read its current status and to keep the previous state for
            // reverting the scheduler if a later step fails.
            var oldTaskBase = await _taskBaseRepository.GetAsync(taskBase.Id);
            if (oldTaskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                Logger.LogWarning("Running task cannot be updated!");
                return null;
            }

            // The old parameters' ids are reset to 0 before oldTaskBase may be sent back to the
            // scheduling service during a revert.
            oldTaskBase.TaskParameters.ToList().ForEach(tP => tP.Id = 0);
            databaseBackupTask.ServerAddress = taskData.ServerAddress;
            databaseBackupTask.UserName = taskData.UserName;
            databaseBackupTask.Password = taskData.Password;

            // Connection details are saved first, so the item list update below runs against the
            // new server credentials.
            if (!await UpdateDatabaseBackupTaskAsync(databaseBackupTask))
                return null;

            if (!await UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id, taskData.DatabaseList))
            {
                Logger.LogError("Database backup item list not updated!");
                return null;
            }

            var dbbs = await GetDatabaseBackupItemsAsync(databaseBackupTask.Id);
            // Only items with backup enabled count toward the task's total and have their file
            // paths moved later.
            var dbbsList = dbbs.Where(dbbi => dbbi.IsBackupEnabled).ToList();

            taskBase.Name = taskData.TaskName;
            taskBase.Description = taskData.TaskDescription;
            taskBase.TaskSchedule.CronString = taskData.CronString;

            databaseBackupTask.DatabaseFilePath = taskData.DatabaseFilePath;
            databaseBackupTask.BackupNewDbs = taskData.BackupNewDatabases;
            databaseBackupTask.BackupTempDirectory = taskData.BackupTempDirectory;
            // The part before the first '/' is kept and the total is replaced, e.g. "3/5" with 4
            // enabled items becomes "3/4". The stored value must contain '/', because IndexOf
            // returning -1 makes the range throw.
            databaseBackupTask.CompletedAndTotal = $"{databaseBackupTask.CompletedAndTotal[..databaseBackupTask.CompletedAndTotal.IndexOf('/')]}/{dbbsList.Count}";
            
            if (!await UpdateDatabaseBackupTaskAsync(databaseBackupTask))
                return null;

            // The repository returns the saved entity, which replaces the local copy used for the
            // file path updates below.
            databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

            // Parameters are cleared before saving the task base; the new set is built afterwards
            // only for the scheduling request.
            taskBase.TaskParameters.Clear();
            taskBase = await _taskBaseRepository.UpdateAsync(taskBase);

            // When scheduling is disabled, the type is forced to Scheduling before parameters are
            // generated from taskData.
            taskData.ScheduleType = !taskData.TaskSchedulingEnabled ? TaskScheduleType.Scheduling : taskData.ScheduleType;
            taskBase.TaskParameters = new List<TaskParameter>();
            AddTaskParameters(Context.Mapper.Map<ScheduleData>(taskData), taskBase.TaskParameters as List<TaskParameter>);
            var scheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));
            if (!scheduleResponse.IsSuccessful)
            {
                Logger.LogWarning("Failed to reschedule scheduling task! Reverting to old schedule...");

                // The revert reuses scheduleResponse, so the exception thrown below carries the
                // revert response's exception, not the one from the first attempt.
                scheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, oldTaskBase));
                if (!scheduleResponse.IsSuccessful)
                    Logger.LogError("Failed to revert old scheduler!");

                throw Context.MessageFactory.CreateComponentException(this, "Failed to reschedule schedule task!", scheduleResponse.Exception);
            }

            // From here the task returned by the scheduling service is the one that is sent to the
            // API and returned to the caller.
            taskBase = scheduleResponse.Data;
            var updateResult = await _databaseBackupApiClient.UpdateTaskBaseAsync(taskBase);
            // A null result restores the old schedule and returns null instead of throwing, unlike
            // the scheduling failure above.
            if (updateResult is null)
            {
                Logger.LogWarning("Task could not be updated! Reverting to the old schedule...");

                scheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, oldTaskBase));
                if (!scheduleResponse.IsSuccessful)
                    Logger.LogError("Failed to revert old scheduler!");

                return null;
            }

            // Only files of enabled items that have a BackupFileId are moved. The file name is
            // kept and its folder is switched, e.g. C:\Old\db1.bak becomes D:\New\db1.bak when the
            // new temp directory is D:\New.
            if (isBackupTempDirChanged)
                foreach (var backupItem in dbbsList)
                    if (backupItem.BackupFileId is not null)
                    {
                        var file = await _fileRepo.GetAsync((long)backupItem.BackupFileId);
                        if (file is not null)
                        {
                            file.Path = Path.Combine(databaseBackupTask.BackupTempDirectory, Path.GetFileName(file.Path));
                            await _fileRepo.UpdateAsync(file, options => options.DefaultPropertyIgnoranceEnabled = false);
                        }
                    }
        }
        finally
        {
            _taskChangeList.Remove(taskBase.Id);
        }

        // Reached only when every step succeeded; the other paths return null or throw.
        return taskBase;
    }
}
