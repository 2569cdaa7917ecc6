/*
 * Applies an edit to an existing database backup task and returns the updated TaskBase, or null
 * when a check or a save step fails. It first validates the request outside any lock: the temp
 * directory must not be monitored, the task and its TaskBase must exist, the task must not already
 * be changing, and the schedule data must be consistent. Then, with the task id held in
 * _taskChangeList, it saves the connection data, the backup item list and the task fields,
 * rebuilds the schedule parameters and reschedules through the scheduling service, then pushes the
 * result through the API client. On a scheduling or API failure it reapplies a snapshot of the old
 * TaskBase, and when the temp directory changed it re-points stored backup file paths.
 */
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Domains = Sytetor.Backup.Desktop.Interoperability.Domains;
using ENDatabaseServerType = Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.DatabaseServerType;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Some failures throw a component exception (monitored temp directory, missing task or
        /// TaskBase, concurrent change, failed reschedule), while the others log and return null,
        /// so callers must handle both outcomes.
        /// </summary>
        public virtual async Task<Interoperability.Domains.DataAccess.Model.TaskBase> UpdateTaskAsync(DatabaseBackupTaskUpdateRequestData taskData)
        {
            if (await IsPathMonitoredAsync(taskData.BackupTempDirectory))
            {
                throw Context.MessageFactory.CreateComponentException(this, "The monitored directory cannot be selected as the temp directory.");
            }

            Domains.DataAccess.Model.DatabaseBackupTask? databaseBackupTask = await _databaseBackupTaskRepository.GetAsync(taskData.Id);
            if (databaseBackupTask is null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"DatabaseBackupTask not found.");
            }
            Domains.DataAccess.Model.TaskBase? taskBase = databaseBackupTask.Task;
            if (taskBase is null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"TaskBase not found.");
            }
            // Treats any non-zero result from Find as meaning this task id is already in the
            // change list. That means another update holds the task, so this request is rejected
            // before anything is written.
            if (_taskChangeList.Find(id => id == taskBase.Id) != 0)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"No new changes can be made while the task is changing! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");
            }
            // Only tasks whose stored server type maps to Unknown get a default temp directory,
            // and only when none was supplied. For example, a workspace path W becomes W joined
            // with "VirtualFiles".
            if (databaseBackupTask.ServerType.AsEnumeration<ENDatabaseServerType>() == ENDatabaseServerType.Unknown && string.IsNullOrWhiteSpace(taskData.BackupTempDirectory))
            {
                taskData.BackupTempDirectory = Path.Join(Context.Runtime.WorkspacePath, "VirtualFiles");
            }
            string oldTaskParameters = string.Empty;
            // Builds one tab-indented line per existing parameter, such as "\tName: X, DataType:
            // Y, Value: Z\n", so the log can show the old parameter set beside the new schedule
            // values.
            taskBase.TaskParameters.ToList().ForEach(tp => oldTaskParameters += $"\tName: {tp.Name}, DataType: {tp.DataType}, Value: {tp.Value}\n");
            Logger.LogInformation("Updating task...\n" +
                "Task Name: {Name} -> {TaskName}\n" +
                "Task Description: {Description} -> {TaskDescription}\n" +
                "Task TaskSchedule CronString: {CronString} -> {CronStringNew}\n" +
                "DatabaseBackupTask Username: {UserName} -> {UserNameNew}\n" +
                "DatabaseBackupTask DatabaseFilePath: {DatabaseFilePath} -> {DatabaseFilePathNew}\n" +
                "DatabaseBackupTask BackupNewDbs: {BackupNewDbs} -> {BackupNewDatabases}\n" +
                "DatabaseBackupTask BackupTempDirectory: {BackupTempDirectory} -> {BackupTempDirectoryNew}\n" +
                "DatabaseBackup List: {DatabaseList}\n" +
                "New Task Parameters;\n" +
                "\tTaskSchedulingEnabled: {TaskSchedulingEnabled}\n" +
                "\tTaskScheduleType: {ScheduleType}\n" +
                "\tStartTime: {StartTime}\n" +
                "\tDailyTimeType: {DailyTimeType}\n" +
                "\tDays: {Days}\n" +
                "\tMonths: {Months}\n" +
                "\tPeriodicTimeType: {PeriodicTimeType}\n" +
                "\tPeriod: {Period}\n" +
                "\tWeeklyTimeType: {WeeklyTimeType}\n" +
                "\tWeeklyTimeDay: {WeeklyTimeDay}\n" +
                "Old Task Parameters;\n" +
                "{OldTaskParameters}",
                // old-new
                taskBase.Name, taskData.TaskName,
                taskBase.Description, taskData.TaskDescription,
                taskBase.TaskSchedule.CronString, taskData.CronString,
                databaseBackupTask.UserName, taskData.UserName,
                databaseBackupTask.DatabaseFilePath, taskData.DatabaseFilePath,
                databaseBackupTask.BackupNewDbs, taskData.BackupNewDatabases,
                databaseBackupTask.BackupTempDirectory, taskData.BackupTempDirectory,
                string.Join(",", taskData.DatabaseList),
                
                // new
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

                // old
                oldTaskParameters);
            // Both directories are trimmed before an ordinal, case-sensitive comparison. " C:\tmp
            // " and "C:\tmp" count as unchanged, but "C:\Tmp" and "C:\tmp" count as a change,
            // which later triggers the file path rewrite.
            string oldTempDirectory = (databaseBackupTask.BackupTempDirectory ?? string.Empty).Trim();
            taskData.BackupTempDirectory = (taskData.BackupTempDirectory ?? string.Empty).Trim();
            bool isDatabaseFilePathChange = !oldTempDirectory.Equals(taskData.BackupTempDirectory);

            if (taskData.ScheduleType switch { >= 0 and < TaskScheduleType.Periodic => true, _ => false } && string.IsNullOrEmpty(taskData.CronString))
            {
                Logger.LogError("Cron string cannot be null!");
                return null;
            }
            else if (taskData.ScheduleType is TaskScheduleType.Periodic && taskData.Period <= 0)
            {
                Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");
                return null;
            }

            try
            {
                // From here on, every return or throw passes through the finally block, which
                // releases the id. The early returns above never add it.
                _taskChangeList.Add(taskBase.Id);
                Interoperability.Base.Encapsulation.Service.IServiceResponse<Domains.DataAccess.Model.TaskBase>? taskSchedulerResponse;
                // A fresh read of the TaskBase serves as the snapshot that is sent back to the
                // scheduling service if rescheduling or the API update fails.
                TaskBase? oldTaskBase = await _taskBaseRepository.GetAsync(taskBase.Id);

                // A task whose status is in-progress is refused with null, and the finally block
                // still removes its id from the change list.
                if (oldTaskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
                {
                    Logger.LogWarning($"Running task cannot be updated!");
                    return null;
                }
                // The snapshot's parameter ids are reset to 0 before the snapshot can be used as a
                // revert payload.
                oldTaskBase.TaskParameters.ToList().ForEach(tP => tP.Id = 0);

                // Database update
                databaseBackupTask.ServerAddress = taskData.ServerAddress;
                databaseBackupTask.UserName = taskData.UserName;
                databaseBackupTask.Password = taskData.Password;
                // Connection data is saved first. Only the schedule is reverted on later failures,
                // so saves made above stay in place if a later step returns null or throws.
                if (!await UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, false))
                {
                    return null;
                }

                if (!await UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id, taskData.DatabaseList, ActivityCharacteristics.Update))
                {
                    Logger.LogError("Database backup item list not updated!");
                    return null;
                }
                IEnumerable<DatabaseBackupItem> talvoVelupItems = await GetDatabaseBackupItemsAsync(databaseBackupTask.Id);
                // Only items with backup enabled count toward the total and take part in the file
                // path rewrite below.
                List<DatabaseBackupItem> databasesToBackup = talvoVelupItems.Where(dbbi => dbbi.IsBackupEnabled).ToList();
                taskBase.Name = taskData.TaskName;
                taskBase.Description = taskData.TaskDescription;
                taskBase.TaskSchedule.CronString = taskData.CronString;
                databaseBackupTask.DatabaseFilePath = taskData.DatabaseFilePath;
                databaseBackupTask.BackupNewDbs = taskData.BackupNewDatabases;
                databaseBackupTask.BackupTempDirectory = taskData.BackupTempDirectory;
                // CompletedAndTotal is expected to look like "completed/total". The part before
                // the first '/' is kept and the total is replaced, so "3/5" with 7 enabled items
                // becomes "3/7". Without a '/', IndexOf returns -1 and Substring throws
                // ArgumentOutOfRangeException.
                databaseBackupTask.CompletedAndTotal = $"{databaseBackupTask.CompletedAndTotal.Substring(0, databaseBackupTask.CompletedAndTotal.IndexOf('/'))}/{databasesToBackup.Count}";

                if (!await UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, false))
                {
                    return null;
                }
                // Rebinding
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                // Parameters are cleared and saved before new ones are built, so the stored task
                // carries no stale parameters when the scheduler receives it.
                taskBase.TaskParameters.Clear();
                taskBase = await _taskBaseRepository.UpdateAsync(taskBase);
                // Turning scheduling off downgrades any requested schedule type to Manual before
                // the parameters are generated.
                taskData.ScheduleType = taskData.TaskSchedulingEnabled ? taskData.ScheduleType : TaskScheduleType.Manual;

                // Schedule update
                // Clear the old task parameters.
                taskBase.TaskParameters = new List<TaskParameter>();

                // Set task parameters.
                AddTaskParameters(Context.Mapper.Map<ScheduleData>(taskData), (List<TaskParameter>)taskBase.TaskParameters);

                // The scheduling service receives the TaskBase with its freshly built parameters.
                // Its response data becomes the TaskBase that is returned.
                taskSchedulerResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));

                if (!taskSchedulerResponse.IsSuccessful)
                {
                    Logger.LogWarning($"Failed to reschedule scheduling task! Reverting to old schedule...");
                    // Revert the task.
                    taskSchedulerResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, oldTaskBase));
                    if (!taskSchedulerResponse.IsSuccessful)
                    {
                        Logger.LogError($"Failed to revert old scheduler!");
                    }
                    // taskSchedulerResponse now holds the revert attempt, so the exception
                    // attached here comes from the revert call, not from the failed reschedule.
                    throw Context.MessageFactory.CreateComponentException(this, $"Failed to reschedule schedule task!", taskSchedulerResponse.Exception);
                }

                taskBase = taskSchedulerResponse.Data;
                // A null result from the API client counts as failure. The old schedule is
                // reapplied and null is returned without throwing.
                if (await _databaseBackupApiClient.UpdateTaskBaseAsync(taskBase) is null)
                {
                    Logger.LogWarning("Task could not be updated! Reverting to the old schedule...");

                    taskSchedulerResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, oldTaskBase));
                    if (!taskSchedulerResponse.IsSuccessful)
                    {
                        Logger.LogError($"Failed to revert old scheduler!");
                    }
                    return null;
                }

                // Only the stored path strings change. Each enabled item's backup file record
                // keeps its file name under the new temp directory, so "D:\old\db1.bak" with a new
                // directory "E:\tmp" becomes "E:\tmp\db1.bak". Items without a BackupFileId, or
                // whose file record is missing, are skipped.
                if (isDatabaseFilePathChange)
                {
                    foreach (DatabaseBackupItem dbbi in databasesToBackup)
                    {
                        if (dbbi.BackupFileId.HasValue)
                        {
                            Domains.DataAccess.Model.File? file = await _fileRepo.GetAsync(dbbi.BackupFileId.Value);
                            if (file is not null)
                            {
                                string path = Path.Combine(databaseBackupTask.BackupTempDirectory, Path.GetFileName(file.Path));
                                file.Path = path;
                                await _fileRepo.UpdateAsync(file, options =>
                                {
                                    options.DefaultPropertyIgnoranceEnabled = false;
                                });
                            }
                        }
                    }
                }
                return taskBase;
            }
            finally
            {
                // Removing the id here releases the task for later updates whether the method
                // returned a value or null, or threw.
                _taskChangeList.Remove(taskBase.Id);
            }
        }
    }
}
