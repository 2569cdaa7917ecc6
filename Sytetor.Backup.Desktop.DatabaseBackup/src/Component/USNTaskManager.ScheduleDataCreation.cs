/*
 * Creates a database backup task for the MsSqlUSN server type from schedule data and stores it
 * both locally and through the cloud API clients. Temp directory and server type failures throw to
 * the caller. Cron and period failures are logged and return null. After validation, a task and
 * its schedule are built and registered with the task scheduling service, then the backup task and
 * its item list are persisted and the completed/total counter is corrected. The task id sits in
 * _taskChangeList while this work runs. Any exception from the scheduling call onward is logged,
 * triggers RollBackDb for a nonzero task id, and yields null.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using JetBrains.Annotations;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using IServiceMessage =
    Sytetor.Backup.Desktop.Interoperability.Base.Service.Message.IServiceMessage<Sytetor.Backup.Desktop.Interoperability.
        Domains.TaskScheduling.Contexts.ITaskSchedulingContext>;

#pragma warning disable CS4014

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase
    {
        /// <summary>
        /// Returns the task as updated by the task base repository on success, or null on any
        /// validation or creation failure caught here.
        /// </summary>
        public override async Task<TaskBase?> CreateBackupTaskAsync([NotNull] ScheduleData taskData)
        {
            TaskBase? task = null;

            // The check uses the directory as supplied, before the default below is filled in, so
            // the workspace default path is not passed through this check.
            if (await IsPathMonitoredAsync(taskData.BackupTempDirectory))
            {
                throw Context.MessageFactory.CreateComponentException(this,
                    $"The monitored directory cannot be selected as the temp directory. Path: {taskData.BackupTempDirectory}");
            }

            if (taskData.ServerType == DatabaseServerType.MsSqlUSN &&
                string.IsNullOrWhiteSpace(taskData.BackupTempDirectory))
            {
                // An empty or whitespace temp directory for MsSqlUSN falls back to the virtual
                // files folder under the runtime workspace.
                taskData.BackupTempDirectory =
                    Path.Join(Context.Runtime.WorkspacePath, WorkspacePaths.VIRTUAL_FILES_DIRECTORY_NAME);
            }

            // Each nameof inside tripled braces renders as a named placeholder such as {TaskName},
            // so this is a structured logging template whose arguments bind in the order listed
            // below.
            Logger.LogInformation(
                $"Creating usn task...\n" +
                $"Task Name: {{{nameof(taskData.TaskName)}}}\n" +
                $"Task Description: {{{nameof(taskData.TaskDescription)}}}\n" +
                $"Task TaskSchedule CronString: {{{nameof(taskData.CronString)}}}\n" +
                $"DatabaseBackupTask ServerType: {{{nameof(taskData.ServerType)}}}\n" +
                $"DatabaseBackupTask BackupTempDirectory: {{{nameof(taskData.BackupTempDirectory)}}}\n" +
                $"Task Parameters;\n" +
                $"\tTaskSchedulingEnabled: {{{nameof(taskData.TaskSchedulingEnabled)}}}\n" +
                $"\tTaskScheduleType: {{{nameof(taskData.ScheduleType)}}}\n" +
                $"\tStartTime: {{{nameof(taskData.StartTime)}}}\n" +
                $"\tDailyTimeType: {{{nameof(taskData.DailyTimeType)}}}\n" +
                $"\tDays: {{{nameof(taskData.Days)}}}\n" +
                $"\tMonths: {{{nameof(taskData.Months)}}}\n" +
                $"\tPeriodicTimeType: {{{nameof(taskData.PeriodicTimeType)}}}\n" +
                $"\tPeriod: {{{nameof(taskData.Period)}}}\n" +
                $"\tWeeklyTimeType: {{{nameof(taskData.WeeklyTimeType)}}}\n" +
                $"\tWeeklyTimeDay: {{{nameof(taskData.WeeklyTimeDay)}}}"
                , taskData.TaskName
                , taskData.TaskDescription
                , taskData.CronString
                , taskData.ServerType
                , taskData.BackupTempDirectory
                , taskData.TaskSchedulingEnabled
                , taskData.ScheduleType
                , taskData.StartTime
                , taskData.DailyTimeType
                , taskData.Days
                , taskData.Months
                , taskData.PeriodicTimeType
                , taskData.Period
                , taskData.WeeklyTimeType
                , taskData.WeeklyTimeDay
            );

            // This relies on the enum's ordering: every schedule type ordered at or below Daily
            // needs a cron string.
            if (taskData.ScheduleType <= TaskScheduleType.Daily && string.IsNullOrEmpty(taskData.CronString))
            {
                Logger.LogError("Cron string cannot be null!");
                return null;
            }

            // A periodic schedule with a period of 0 or less is refused, for example Period -5
            // logs and returns null.
            if (taskData.ScheduleType == TaskScheduleType.Periodic && taskData.Period <= 0)
            {
                Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");
                return null;
            }

            // A disabled task is forced to Never only after the checks above, so it must still
            // pass the cron and period validation.
            taskData.ScheduleType =
                !taskData.TaskSchedulingEnabled ? TaskScheduleType.Never : taskData.ScheduleType;

            List<TaskParameter> taskParameters = new();
            // The parameters are built from a mapped copy taken after the Never override, so they
            // record the final schedule type.
            AddTaskParameters(Mapper.Map<ScheduleData>(taskData), taskParameters);
            var taskSchedule = Context.ObjectFactory.CreateTaskSchedule(cronString: taskData.CronString);

            // Scheduling is always passed as enabled here; the disabled state travels through the
            // Never schedule type in the parameters.
            task = Context.ObjectFactory.CreateTask(taskName: taskData.TaskName,
                description: taskData.TaskDescription, taskTypeId: Context.Data.Lookup.TaskTypeDatabaseBackupTask.Id,
                taskTypeType: Context.Data.Lookup.TaskTypeDatabaseBackupTask, taskScheduleId: taskSchedule.Id,
                taskSchedule: taskSchedule, taskSchedulingEnabled: true, taskParameters: taskParameters,
                statusType: Context.Data.Lookup.DatabaseBackupStatusCreated);

            Lookup databaseServerTypeLookup;
            
            // MsSqlUSN is the only accepted server type, and any other throws before the
            // scheduling service is called.
            if (taskData.ServerType == DatabaseServerType.MsSqlUSN)
            {               
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypeMsSqlUSN;
            }
            else
            {
                throw Context.MessageFactory.CreateComponentException(this, "Unknown database type!");
            }

            // The counter starts as completed/total over the requested list, e.g. three databases
            // give "0/3"; the total is corrected later to the enabled items.
            DatabaseBackupTask backupTask = Context.ObjectFactory.CreateDatabaseBackupTask(task: task!,
                databaseServerTypeId: databaseServerTypeLookup.Id, databaseServerTypeType: databaseServerTypeLookup,
                serverAddress: taskData.ServerAddress, userName: taskData.UserName, password: taskData.Password,
                databaseFilePath: taskData.DatabaseFilePath, backupNewDatabases: taskData.BackupNewDatabases,
                backupTempDirectory: taskData.BackupTempDirectory,
                statusTypeId: Context.Data.Lookup.DatabaseBackupStatusCreated.Id,
                statusType: Context.Data.Lookup.DatabaseBackupStatusCreated,
                completedAndTotal: $"0/{taskData.DatabaseList.Count}");

            try
            {
                var createScheduledTaskResponse = await _taskSchedulingService.CreateScheduledTaskAsync(
                    _taskSchedulingService.Context.MessageFactory.CreateServiceRequest<TaskBase>(source: this,
                        data: task!));

                // The task is replaced by the response data before IsSuccessful is checked. The
                // catch and finally blocks then read task.Id, so they use whatever the scheduling
                // service returned, or the original task when it returned no data.
                task = createScheduledTaskResponse.Data ?? task;

                // The id is tracked for the duration of creation and removed again in the finally
                // block on every exit from the try.
                _taskChangeList.Add(task.Id);
                // The backup task is linked to the instance returned by the scheduling service
                // rather than the locally built one.
                backupTask.Task = createScheduledTaskResponse.Data;

                // A failed response throws into the catch below, which rolls back when the task
                // already carries a nonzero id.
                if (!createScheduledTaskResponse.IsSuccessful)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not created.",
                        createScheduledTaskResponse.Exception);
                }

                // The cloud ids for the task and its schedule come from the API response and are
                // saved locally through the repository update.
                TaskBaseInfo taskBaseResponse = await _taskBaseApiClient.CreateTaskBaseAsync(task);
                task.CloudId = taskBaseResponse.Id;
                task.TaskSchedule.CloudId = taskBaseResponse.TaskSchedule.Id;

                task = await _taskBaseRepo.UpdateAsync(task);

                // Create DatabaseBackupTask
                Logger.LogDebug("Creating DatbaseBackup...");
                // The backup task is stored locally first so it has an id before it is sent to the
                // cloud API, whose id is then written back.
                backupTask = await _databaseBackupTaskRepository.CreateAsync(backupTask);
                DatabaseBackupTaskInfo databaseBackupResponse =
                    await _databaseBackupApiClient.CreateDatabaseBackupTaskAsync(backupTask);

                backupTask.CloudId = databaseBackupResponse.Id;

                task.StatusType = null;
                await _databaseBackupTaskRepository.UpdateAsync(backupTask);

                // Create DatabaseBackupItems
                Logger.LogDebug("Creating DatabaseBackupItems...");
                // Creates the backup item rows for each requested database; a false result aborts
                // through the catch and rolls back.
                bool result =
                    await UpdateDatabaseBackupItemListAsync(backupTask.Id, taskData.DatabaseList,
                        ActivityCharacteristics.Create);

                if (!result)
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Database backup creation failed!");
                }

                var databaseBackupItems = await GetDatabaseBackupItemsAsync(backupTask.Id);

                // Only items with backup enabled count toward the total.
                var backupItemCount = databaseBackupItems
                    .Where(dbbi => dbbi.IsBackupEnabled)
                    .ToList()
                    .Count;

                // Keeps the completed part before the slash and swaps in the enabled count, e.g.
                // "0/3" with two enabled items becomes "0/2".
                backupTask.CompletedAndTotal = $"{backupTask.CompletedAndTotal[..backupTask.CompletedAndTotal.IndexOf('/')]}/{backupItemCount}";
                await _databaseBackupTaskRepository.UpdateAsync(backupTask);

                if (taskBaseResponse == null || databaseBackupResponse == null)
                {
                    throw Context.MessageFactory.CreateComponentException(this, "Task create failed!");
                }

                Logger.LogDebug($"SQL task creation successful.");

                return task;
            }
            catch (Exception ex)
            {
                Logger.LogError($"An error occurred while creating usn database task!\nException: {ex}");

                // Rollback runs only for a nonzero id; with id 0 nothing is rolled back and null
                // is still returned.
                if (task.Id != 0)
                {
                    await RollBackDb(task.Id);                            
                }

                return null;
            }
            finally
            {
                // Runs after both the success return and the catch, so the id never stays in the
                // change list once this method exits.
                _taskChangeList.Remove(task.Id);
            }
        }
    }
}
