/*
 * Creates a USN database backup task by validating the request, building a task with its schedule
 * and backup record, and registering the task with the scheduling service. It then mirrors the
 * task and backup record to the cloud API clients and stores the returned cloud ids locally.
 * Finally it creates the per-database items and corrects the completed/total counter. A failure
 * inside the try block is logged, rolls back the stored task if it already has an id, and returns
 * null; the task id sits in _taskChangeList only while that block runs.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        public async Task<TaskBase> CreateTaskAsync(DatabaseBackupTaskCreateRequestData taskData)
        {
            // This check runs before the temp directory is defaulted, so it tests the path exactly
            // as the caller supplied it.
            if (await IsPathMonitoredAsync(taskData.BackupTempDirectory))
            {
                throw Context.MessageFactory.CreateComponentException(this, $"The monitored directory cannot be selected as the temp directory. Path: {taskData.BackupTempDirectory}");
            }

            if(taskData.ServerType == DatabaseServerType.MsSqlServerUSN && string.IsNullOrWhiteSpace(taskData.BackupTempDirectory)) 
            {
                // An empty or whitespace temp directory for a USN task falls back to a
                // VirtualFiles folder under the runtime workspace.
                taskData.BackupTempDirectory = Path.Join(this.Context.Runtime.WorkspacePath, "VirtualFiles");
            }

            Logger.LogInformation("Creating usn task...\n" +
                "Task Name: {TaskName}\n" +
                "Task Description: {TaskDescription}\n" +
                "Task TaskSchedule CronString: {CronString}\n" +
                "DatabaseBackupTask ServerType: {ServerType}\n" +
                "DatabaseBackupTask BackupTempDirectory: {BackupTempDirectory}\n" +
                "Task Parameters;\n" +
                "\tTaskSchedulingEnabled: {TaskSchedulingEnabled}\n" +
                "\tTaskScheduleType: {ScheduleType}\n" +
                "\tStartTime: {StartTime}\n" +
                "\tDailyTimeType: {DailyTimeType}\n" +
                "\tDays: {Days}\n" +
                "\tMonths: {Months}\n" +
                "\tPeriodicTimeType: {PeriodicTimeType}\n" +
                "\tPeriod: {Period}\n" +
                "\tWeeklyTimeType: {WeeklyTimeType}\n" +
                "\tWeeklyTimeDay: {WeeklyTimeDay}",
                taskData.TaskName,
                taskData.TaskDescription,
                taskData.CronString,
                taskData.ServerType,
                taskData.BackupTempDirectory,
                taskData.TaskSchedulingEnabled,
                taskData.ScheduleType,
                taskData.StartTime,
                taskData.DailyTimeType,
                taskData.Days,
                taskData.Months,
                taskData.PeriodicTimeType,
                taskData.Period,
                taskData.WeeklyTimeType,
                taskData.WeeklyTimeDay);

            // Invalid schedules return null instead of throwing: Cron and Calendar need a
            // non-empty cron string, and Periodic needs a positive period. These checks run before
            // the Manual override, so a request with scheduling disabled is still rejected for a
            // missing cron string.
            if ((taskData.ScheduleType == TaskScheduleType.Cron || taskData.ScheduleType == TaskScheduleType.Calendar) && string.IsNullOrEmpty(taskData.CronString))
            {
                Logger.LogError("Cron string cannot be null!");
                return null;
            }
            else if (taskData.ScheduleType == TaskScheduleType.Periodic && taskData.Period <= 0)
            {
                Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");
                return null;
            }

            // When scheduling is disabled the stored type becomes Manual, whatever type was
            // requested.
            taskData.ScheduleType = taskData.TaskSchedulingEnabled ? taskData.ScheduleType : TaskScheduleType.Manual;

            List<TaskParameter> taskParameters = new();

            // The mapped schedule values are appended to taskParameters, which the task below
            // receives.
            AddTaskParameters(Context.Mapper.Map<ScheduleData>(taskData), taskParameters);

            // The schedule is built only from the cron string; its other arguments are left at
            // their defaults.
            TaskSchedule taskSchedule = Context.ObjectFactory.CreateTaskSchedule(default, default, default, default, taskData.CronString);

            // Id 0 marks the task as not yet stored; it starts with the Created status.
            TaskBase taskBase = Context.ObjectFactory.CreateTask(
                0,
                taskData.TaskName,
                taskData.TaskDescription,
                Context.Data.Lookup.TaskTypeDatabaseBackupTask.Id,
                Context.Data.Lookup.TaskTypeDatabaseBackupTask,
                taskSchedule.Id,
                taskSchedule,
                true,
                taskParameters,
                Context.Data.Lookup.DatabaseBackupStatusCreated);

            Lookup databaseServerType;

            // Only MsSqlServerUSN is accepted. Any other type throws here, outside the try block,
            // so no rollback runs for it.
            if(taskData.ServerType == DatabaseServerType.MsSqlServerUSN)
            {
                databaseServerType = Context.Data.Lookup.DatabaseServerTypeMsSqlUSN;
            }
            else
            {
                throw Context.MessageFactory.CreateComponentException(this, $"Unknown database type!");
            }

            // The progress counter starts as 0 over the number of requested databases, for example
            // "0/5" for five entries in DatabaseList.
            DatabaseBackupTask databaseBackupTask = Context.ObjectFactory.CreateDatabaseBackupTask(
                0,
                taskBase,
                databaseServerType.Id,
                databaseServerType,
                taskData.ServerAddress,
                taskData.UserName,
                taskData.Password,
                taskData.DatabaseFilePath,
                taskData.BackupNewDatabases, 
                taskData.BackupTempDirectory,
                Context.Data.Lookup.DatabaseBackupStatusCreated.Id,
                Context.Data.Lookup.DatabaseBackupStatusCreated,
                $"0/{taskData.DatabaseList.Count}");

            try
            {
                var scheduledTaskResponse = await _taskSchedulingService.CreateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));

                // If the scheduling service returns no data, the locally built task is kept. Its
                // id goes into _taskChangeList for the duration of creation.
                taskBase = scheduledTaskResponse.Data ?? taskBase;
                _taskChangeList.Add(taskBase.Id);

                databaseBackupTask.Task = scheduledTaskResponse.Data;

                // Success is checked only after the id is recorded, so a failed response reaches
                // the catch block, which can roll back a task that already received an id.
                if (scheduledTaskResponse.IsSuccessful != true)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not created.", scheduledTaskResponse.Exception);
                }

                // The cloud ids of the task and its schedule are written back and saved locally
                // before the backup record is created.
                TaskBaseInfo createdTaskBase = await _taskBaseApiClient.CreateTaskBaseAsync(taskBase);

                taskBase.CloudId = createdTaskBase.Id;
                taskBase.TaskSchedule.CloudId = createdTaskBase.TaskSchedule.Id;
                taskBase = await _taskBaseRepo.UpdateAsync(taskBase);
                Logger.LogDebug("Creating DatbaseBackup...");
                databaseBackupTask = await _databaseBackupTaskRepository.CreateAsync(databaseBackupTask);

                Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupTaskInfo createdDatabaesBackupTask = await _databaseBackupApiClient.CreateDatabaseBackupTaskAsync(databaseBackupTask);

                databaseBackupTask.CloudId = createdDatabaesBackupTask.Id;
                taskBase.StatusType = null;
                // The backup record is saved again so that it keeps its cloud id.
                await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                Logger.LogDebug("Creating DatabaseBackupItems...");
                // If the per-database items cannot be created, the whole task is rolled back
                // through the catch block.
                if (!await UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id, taskData.DatabaseList, Interoperability.Base.Audit.ActivityCharacteristics.Create))
                {
                    throw Context.MessageFactory.CreateComponentException(this, "Database backup creation failed!");
                }

                var selectedBackupItems = (await GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).Where(dbbi=>dbbi.IsBackupEnabled).ToList();

                // The completed part before '/' is kept and the total is replaced by the count of
                // enabled items, so "0/5" with three enabled items becomes "0/3".
                databaseBackupTask.CompletedAndTotal = $"{databaseBackupTask.CompletedAndTotal.Substring(0, databaseBackupTask.CompletedAndTotal.IndexOf('/'))}/{selectedBackupItems.Count}";
                await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                // A missing cloud result is treated as a failed creation and triggers the rollback
                // path.
                if (createdTaskBase is null || createdDatabaesBackupTask is null)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "Task create failed!");
                }

                Logger.LogDebug("SQL task creation successful.");

                return taskBase;
            }
            catch (Exception exception)
            {
                Logger.LogError($"An error occurred while creating usn database task!\nException: {exception}");
                // An id of 0 means nothing was stored yet, so there is nothing to roll back.
                if (taskBase.Id != 0)
                {
                    await RollBackDb(taskBase.Id);
                }

                return null;
            }
            finally
            {
                // This runs on success and on failure, so the id never stays in the change list
                // after the method exits the try block.
                _taskChangeList.Remove(taskBase.Id);
            }
        }
    }
}
