#pragma warning disable CS8604, CS8602
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        /// <summary>
        /// Throws when the temp directory is monitored, a record is missing, the task is already
        /// being changed, or rescheduling fails. It returns null for a bad cron string or period, a
        /// task that is in progress, a failed save step, or a failed API update.
        /// </summary>
        public async override Task<TaskBase?> UpdateTaskAsync(ScheduleData taskData)
        {
            if (await IsPathMonitoredAsync(taskData.BackupTempDirectory))
            {
                throw Context.MessageFactory.CreateComponentException(this, "The monitored directory cannot be selected as the temp directory.", null);
            }
            DatabaseBackupTask databaseBackupTask = await _databaseBackupTaskRepository.GetAsync(taskData.Id, Array.Empty<string>());
            if (databaseBackupTask == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "DatabaseBackupTask not found.", null);
            }
            TaskBase task = databaseBackupTask.Task;
            if (task == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "TaskBase not found.", null);
            }
            // Find returns the matching id, or 0 when no element matches, so a non-zero result
            // means another update still holds this task id.
            if (_taskChangeList.Find((long t) => t == task.Id) != 0L)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"No new changes can be made while the task is changing! Task Id: {task.Id}, Task Name: {task.Name}", null);
            }
            // AppFile tasks with a blank temp directory get a default under the workspace. For
            // example, workspace W becomes W/VirtualFiles through Path.Join. This default is
            // applied after the monitored-directory check, so that check never sees it.
            if (databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.AppFile && string.IsNullOrWhiteSpace(taskData.BackupTempDirectory))
            {
                taskData.BackupTempDirectory = Path.Join(Context.Runtime.WorkspacePath, "VirtualFiles");
            }
            // This text is built only for the log line below, one parameter per line.
            string oldTaskParameters = string.Empty;
            task.TaskParameters.ToList().ForEach(delegate(TaskParameter tP)
            {
                oldTaskParameters += tP.ToString() + "\n";
            });
            Logger.LogInformation("Updating task...\nTask Name: {Name} -> {TaskName}\nTask Description: {Description} -> {TaskDescription}\nTask TaskSchedule CronString: {CronStringOld} -> {CronString}\nDatabaseBackupTask Username: {UserNameOld} -> {UserName}\nDatabaseBackupTask DatabaseFilePath: {DatabaseFilePathOld} -> {DatabaseFilePath}\nDatabaseBackupTask BackupNewDbs: {BackupNewDbsOld} -> {BackupNewDatabases}\nDatabaseBackupTask BackupTempDirectory: {BackupTempDirectoryOld} -> {BackupTempDirectory}\nDatabaseBackup List: {DatabaseList}\nNew Task Parameters;\n\tTaskSchedulingEnabled: {TaskSchedulingEnabled}\n\tTaskScheduleType: {ScheduleType}\n\tStartTime: {StartTime}\n\tDailyTimeType: {DailyTimeType}\n\tDays: {Days}\n\tMonths: {Months}\n\tPeriodicTimeType: {PeriodicTimeType}\n\tPeriod: {Period}\n\tWeeklyTimeType: {WeeklyTimeType}\n\tWeeklyTimeDay: {WeeklyTimeDay}\nOld Task Parameters;\n{OldTaskParameters}", new object[]
            {
                task.Name, taskData.TaskName, task.Description, taskData.TaskDescription, task.TaskSchedule.CronString, taskData.CronString, databaseBackupTask.UserName, taskData.UserName, databaseBackupTask.DatabaseFilePath, taskData.DatabaseFilePath,
                databaseBackupTask.BackupNewDbs, taskData.BackupNewDatabases, databaseBackupTask.BackupTempDirectory, taskData.BackupTempDirectory, string.Join(",", taskData.DatabaseList), taskData.TaskSchedulingEnabled, taskData.ScheduleType, taskData.StartTime, taskData.DailyTimeType, taskData.Days,
                taskData.Months, taskData.PeriodicTimeType, taskData.Period, taskData.WeeklyTimeType, taskData.WeeklyTimeDay, oldTaskParameters
            });
            // Both values are trimmed and null counts as empty, so " C:\tmp " and "C:\tmp" match.
            // The comparison is ordinal, so "C:\Tmp" and "C:\tmp" count as a change and set the
            // flag.
            string oldTempDirectory = (databaseBackupTask.BackupTempDirectory ?? string.Empty).Trim();
            taskData.BackupTempDirectory = (taskData.BackupTempDirectory ?? string.Empty).Trim();
            bool isDatabaseFilePathChange = !oldTempDirectory.Equals(taskData.BackupTempDirectory);
            // OneTimeRun and DailyRun need a cron string, and PeriodicRun needs a positive Period.
            // These checks return before the lock is taken, so the finally block is not involved.
            if (taskData.ScheduleType == TaskScheduleType.OneTimeRun || taskData.ScheduleType == TaskScheduleType.DailyRun)
            {
                if (string.IsNullOrEmpty(taskData.CronString))
                {
                    Logger.LogError("Cron string cannot be null!");
                    return null;
                }
            }
            else if (taskData.ScheduleType == TaskScheduleType.PeriodicRun && taskData.Period <= 0)
            {
                Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");
                return null;
            }
            try
            {
                // The id is added inside the try, so the finally block removes it on every return
                // and every exception below.
                _taskChangeList.Add(task.Id);
                // oldTask is the snapshot that is sent back to the scheduler when rescheduling or
                // the API update fails.
                TaskBase oldTask = await _taskBaseRepository.GetAsync(task.Id, Array.Empty<string>());
                if (oldTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
                {
                    Logger.LogWarning("Running task cannot be updated!");
                    return null;
                }
                // Each parameter id on the snapshot is reset to 0 before the snapshot can be
                // resent for a revert.
                oldTask.TaskParameters.ToList().ForEach(delegate(TaskParameter tP)
                {
                    tP.Id = default(long);
                });
                databaseBackupTask.ServerAddress = taskData.ServerAddress;
                databaseBackupTask.UserName = taskData.UserName;
                databaseBackupTask.Password = taskData.Password;
                // The connection fields are saved first. If this save fails the method stops
                // before the item list or the schedule is touched.
                if (!(await UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, false)))
                {
                    return null;
                }
                // Replaces the task's item list with taskData.DatabaseList, and the change is
                // recorded as Updated.
                if (!(await UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id, taskData.DatabaseList, ActivityCharacteristics.Updated)))
                {
                    Logger.LogError("Database backup item list not updated!");
                    return null;
                }
                IEnumerable<DatabaseBackupItem> databaseBackupItems = await GetDatabaseBackupItemsAsync(databaseBackupTask.Id);
                // Only items with backup enabled count toward the total and take part in any later
                // file move.
                List<DatabaseBackupItem> backupEnabledBackupItems = databaseBackupItems.Where((DatabaseBackupItem dbbi) => dbbi.IsBackupEnabled).ToList();
                task.Name = taskData.TaskName;
                task.Description = taskData.TaskDescription;
                task.TaskSchedule.CronString = taskData.CronString;
                databaseBackupTask.DatabaseFilePath = taskData.DatabaseFilePath;
                databaseBackupTask.BackupNewDbs = taskData.BackupNewDatabases;
                databaseBackupTask.BackupTempDirectory = taskData.BackupTempDirectory;
                // Keeps the completed part before the first '/' and replaces the total. For
                // example, "3/5" with 7 enabled items becomes "3/7". The stored value must contain
                // a '/'.
                databaseBackupTask.CompletedAndTotal = databaseBackupTask.CompletedAndTotal.Substring(0, databaseBackupTask.CompletedAndTotal.IndexOf('/')) + "/" + backupEnabledBackupItems.Count;
                if (!(await UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, false)))
                {
                    return null;
                }
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);
                // The saved parameters are cleared before the task is persisted and are rebuilt
                // from taskData afterwards.
                task.TaskParameters.Clear();
                task = await _taskBaseRepository.UpdateAsync(task);
                // When scheduling is disabled, the type becomes Never so the parameters built
                // below describe no schedule.
                if (!taskData.TaskSchedulingEnabled)
                {
                    taskData.ScheduleType = TaskScheduleType.Never;
                }
                task.TaskParameters = new List<TaskParameter>();
                // The mapper passes a ScheduleData mapped from taskData into the fresh list. The
                // cast succeeds because that list was assigned on the line before.
                AddTaskParameters(Context.Mapper.Map<ScheduleData>((object)taskData), task.TaskParameters as List<TaskParameter>);
                IServiceResponse<TaskBase> scheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(((IComponent<ITaskSchedulingContext>)_taskSchedulingService).Context.MessageFactory.CreateServiceRequest<TaskBase>(this, task, default(CancellationToken)));
                // On failure the old snapshot is rescheduled and the method throws. The exception
                // it carries comes from the revert response, not from the first failure.
                if (!scheduleResponse.IsSuccessful)
                {
                    Logger.LogWarning("Failed to reschedule scheduling task! Reverting to old schedule...");
                    scheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(((IComponent<ITaskSchedulingContext>)_taskSchedulingService).Context.MessageFactory.CreateServiceRequest<TaskBase>(this, oldTask, default(CancellationToken)));
                    if (!scheduleResponse.IsSuccessful)
                    {
                        Logger.LogError("Failed to revert old scheduler!");
                    }
                    throw Context.MessageFactory.CreateComponentException(this, "Failed to reschedule schedule task!", scheduleResponse.Exception);
                }
                // From here on the task returned by the scheduler is used, not the one that was
                // sent.
                task = scheduleResponse.Data;
                TaskBaseInfo? updatedTaskBaseInfo = await _databaseBackupApiClient.UpdateTaskBaseAsync(task);
                // Only the scheduler is reverted here. The repository updates made above stay
                // saved and null is returned.
                if (updatedTaskBaseInfo == null)
                {
                    Logger.LogWarning("Task could not be updated! Reverting to the old schedule...");
                    scheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(((IComponent<ITaskSchedulingContext>)_taskSchedulingService).Context.MessageFactory.CreateServiceRequest<TaskBase>(this, oldTask, default(CancellationToken)));
                    if (!scheduleResponse.IsSuccessful)
                    {
                        Logger.LogError("Failed to revert old scheduler!");
                    }
                    return null;
                }
                // The flag is true when the trimmed temp directory changed. The move runs only
                // after scheduling and the API update succeed.
                if (isDatabaseFilePathChange)
                {
                    foreach (DatabaseBackupItem item in backupEnabledBackupItems)
                    {
                        // Items with no backup file record are skipped.
                        if (!item.BackupFileId.HasValue)
                        {
                            continue;
                        }
                        Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File file = await _fileRepo.GetAsync(item.BackupFileId.Value, Array.Empty<string>());
                        if (file != null)
                        {
                            // Keeps the file name and swaps the folder. For example,
                            // D:\old\db1.bak with temp directory E:\tmp becomes E:\tmp\db1.bak.
                            string newFilePath = Path.Combine(databaseBackupTask.BackupTempDirectory, Path.GetFileName(file.Path));
                            file.Path = newFilePath;
                            await _fileRepo.UpdateAsync(file, delegate(DataManipulationOptions options)
                            {
                                options.DefaultPropertyIgnoranceEnabled = false;
                            });
                        }
                    }
                }
                return task;
            }
            finally
            {
                // Releases the task id so later updates of this task are accepted again.
                _taskChangeList.Remove(task.Id);
            }
        }
    }
}
