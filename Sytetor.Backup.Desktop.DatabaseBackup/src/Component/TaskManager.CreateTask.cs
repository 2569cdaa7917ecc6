/*
 * Creates a database backup task from schedule data. It first checks the temp directory and the
 * schedule settings, then builds the task, its schedule, its parameters and its backup record in
 * memory. These are saved in a fixed order through the scheduling service, the cloud API client
 * and the local repositories. After each local save a cloud call returns an id, which is written
 * back and saved again. The task's id sits in _taskChangeList while saving runs. Once saving has
 * started, any failure is logged, rolled back by task id when one was assigned, and turned into a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager
{
    /// <summary>
    /// On success this returns the task from the scheduling service; on a failure during saving it
    /// returns null. Exceptions for a monitored temp directory or an unknown server type are raised
    /// before the try block, so they reach the caller.
    /// </summary>
    public async Task<TaskBase> CreateTask(ScheduleData taskData)
    {
        // This check runs before anything is logged or built, so a rejected temp directory leaves
        // nothing stored.
        if (await IsPathMonitoredAsync(path: taskData.BackupTempDirectory))
        {
            throw Context.MessageFactory.CreateComponentException(component: this, message: $"The monitored directory cannot be selected as the temp directory. Path: {taskData.BackupTempDirectory}");
        }
        
        // Every request field is logged except Password, and the database names are joined with
        // commas.
        Logger.LogInformation("Creating task...\n" +
                              "Task Name: {TaskName}\n" +
                              "Task Description: {TaskDescription}\n" +
                              "Task TaskSchedule CronString: {CronString}\n" +
                              "DatabaseBackupTask Username: {UserName}\n" +
                              "DatabaseBackupTask ServerType: {ServerType}\n" +
                              "DatabaseBackupTask ServerAddress: {ServerAddress}\n" +
                              "DatabaseBackupTask DatabaseFilePath: {DatabaseFilePath}\n" +
                              "DatabaseBackupTask BackupNewDbs: {BackupNewDatabases}\n" +
                              "DatabaseBackupTask BackupTempDirectory: {BackupTempDirectory}\n" +
                              "DatabaseBackup List: {DatabaseList}\n" +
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
                              taskData.TaskName, taskData.TaskDescription, taskData.CronString,
                              taskData.UserName, taskData.ServerType, taskData.ServerAddress,
                              taskData.DatabaseFilePath, taskData.BackupNewDatabases,
                              taskData.BackupTempDirectory, string.Join(separator: ",", values: taskData.DatabaseList),
                              taskData.TaskSchedulingEnabled, taskData.ScheduleType, taskData.StartTime, taskData.DailyTimeType,
                              taskData.Days, taskData.Months, taskData.PeriodicTimeType,
                              taskData.Period, taskData.WeeklyTimeType,
                              taskData.WeeklyTimeDay);

        // Cloud and Hybrid schedules need a cron string. If it is null or empty, the method logs
        // the error and returns null instead of throwing.
        if (taskData.ScheduleType == TaskScheduleType.Cloud ||
            taskData.ScheduleType == TaskScheduleType.Hybrid)
        {
            if (string.IsNullOrEmpty(value: taskData.CronString))
            {
                Logger.LogError(message: "Cron string cannot be null!");
                return null;
            }
        }

        // Local schedules need a positive Period, so a Period of 0 or -5 ends here with null.
        if (taskData.ScheduleType == TaskScheduleType.Local &&
            taskData.Period <= 0)
        {
            Logger.LogError(message: $"Period cannot be zero or negative! Period: {taskData.Period}");
            return null;
        }

        // This runs after validation, so the settings of a disabled schedule must still be valid.
        // When scheduling is disabled the type becomes None, and the parameter mapping below sees
        // None.
        taskData.ScheduleType = !taskData.TaskSchedulingEnabled
                                    ? TaskScheduleType.None
                                    : taskData.ScheduleType;

        var taskParameters = new List<TaskParameter>();

        // The parameters come from the mapper's result for taskData, taken after ScheduleType has
        // been adjusted.
        AddTaskParameters(parameters: Context.Mapper.Map<ScheduleData>(source: taskData),
                          taskParameters: taskParameters);

        // The schedule starts with type 0, id 0 and no start or end time. Only the cron string
        // comes from the request.
        var taskSchedule = Context.ObjectFactory.CreateTaskSchedule(taskScheduleType: 0,
                                                                    id: 0,
                                                                    startTime: null,
                                                                    endTime: null,
                                                                    cronExpression: taskData.CronString);
        // The task gets the schedule's Id while it is still 0, together with the schedule object,
        // and starts with the Created backup status.
        TaskBase newTask = Context.ObjectFactory.CreateTask(id: 0,
                                                            taskName: taskData.TaskName,
                                                            taskDescription: taskData.TaskDescription,
                                                            taskTypeId: Context.Data.Lookup.TaskTypeDatabaseBackupTask.Id,
                                                            taskType: Context.Data.Lookup.TaskTypeDatabaseBackupTask,
                                                            taskScheduleId: taskSchedule.Id,
                                                            taskSchedule: taskSchedule,
                                                            taskSchedulingEnabled: true,
                                                            taskParameters: taskParameters,
                                                            statusType: Context.Data.Lookup.DatabaseBackupStatusCreated);

        Lookup serverTypeLookup;

        // Each known server type maps to its lookup. Any other value throws here, outside the try
        // block, while nothing has been stored yet.
        switch (taskData.ServerType)
        {
            case DatabaseServerType.MsSql:
                serverTypeLookup = Context.Data.Lookup.DatabaseServerTypeMsSql;
                break;
            case DatabaseServerType.MySql:
                serverTypeLookup = Context.Data.Lookup.DatabaseServerTypeMySql;
                break;
            case DatabaseServerType.Firebird:
                serverTypeLookup = Context.Data.Lookup.DatabaseServerTypeFirebird;
                break;
            case DatabaseServerType.Oracle:
                serverTypeLookup = Context.Data.Lookup.DatabaseServerTypeOracle;
                break;
            case DatabaseServerType.Postgre:
                serverTypeLookup = Context.Data.Lookup.DatabaseServerTypePostgre;
                break;
            case DatabaseServerType.Mongo:
                serverTypeLookup = Context.Data.Lookup.DatabaseServerTypeMongo;
                break;
            default:
                throw Context.MessageFactory.CreateComponentException(component: this, message: "Unknown database type!");
        }

        Lookup serverType = serverTypeLookup;

        // CompletedAndTotal starts as "0/N", where N is the number of requested databases, so four
        // names give "0/4". The total is recomputed after the items are stored.
        DatabaseBackupTask newDbTask = Context.ObjectFactory.CreateDatabaseBackupTask(id: 0,
                                                                                      task: newTask,
                                                                                      serverTypeId: serverType.Id,
                                                                                      serverType: serverType,
                                                                                      serverAddress: taskData.ServerAddress,
                                                                                      username: taskData.UserName,
                                                                                      password: taskData.Password,
                                                                                      databaseFilePath: taskData.DatabaseFilePath,
                                                                                      backupNewDatabases: taskData.BackupNewDatabases,
                                                                                      tempDirectory: taskData.BackupTempDirectory,
                                                                                      statusTypeId: Context.Data.Lookup.DatabaseBackupStatusCreated.Id,
                                                                                      statusType: Context.Data.Lookup.DatabaseBackupStatusCreated,
                                                                                      completedAndTotal: $"0/{taskData.DatabaseList.Count}");

        try
        {
            Logger.LogDebug(message: "Creating ScheduleTask and TaskBase...");

            // The first save goes through the scheduling service with the in-memory task, before
            // any cloud or repository call.
            IServiceResponse<TaskBase> scheduleTaskResult = await _taskSchedulingService.CreateScheduledTaskAsync(request: _taskSchedulingService.Context.MessageFactory.CreateServiceRequest(owner: this, 
                                                                                                                                                                                          data: newTask));

            // The returned task replaces the local one before the success check; a failed response
            // carries none and the local one, which holds the id of any row saved, is kept, so the
            // catch and finally blocks see the stored id even when creation reports failure.
            newTask = scheduleTaskResult.Data ?? newTask;

            // The id is added before the success check. The finally block removes it on every path
            // out of the try.
            _taskChangeList.Add(item: newTask.Id);

            // On a failed response this can be null. After the backup row is created, Task is set
            // back to the updated local task.
            newDbTask.Task = scheduleTaskResult.Data;

            // This exception is caught below, where it is logged and the task is rolled back if it
            // has an id.
            if (!scheduleTaskResult.IsSuccessful)
            {
                throw Context.MessageFactory.CreateComponentException(component: this, message: "ScheduledTask not created.", ex: scheduleTaskResult.Exception);
            }

            // The cloud ids of the task and its schedule are copied onto the local objects, then
            // saved through the task repository. That saved entity replaces newTask.
            TaskBaseInfo cloudTaskBaseInfo = await _databaseBackupApiClient.CreateTaskBaseAsync(task: newTask);

            newTask.CloudId = cloudTaskBaseInfo.Id;

            newTask.TaskSchedule.CloudId = cloudTaskBaseInfo.TaskSchedule.Id;

            newTask = await _taskBaseRepository.UpdateAsync(entity: newTask);

            Logger.LogDebug(message: "Creating DatabaseBackupTask...");

            // The backup row is created only after the task carries its cloud id. The entity
            // returned by the repository replaces newDbTask, so its Task is reassigned on the next
            // line.
            newDbTask = await _databaseBackupTaskRepository.CreateAsync(entity: newDbTask);

            newDbTask.Task = newTask;

            //Set new cloud id.
            DatabaseBackupTaskInfo cloudTaskInfo = await _databaseBackupApiClient.CreateDatabaseBackupTaskAsync(databaseBackupTask: newDbTask);

            newDbTask.CloudId = cloudTaskInfo.Id;

            newDbTask.Task.StatusType = null;

            // This second save stores the cloud id that the backup task received from the API.
            await _databaseBackupTaskRepository.UpdateAsync(entity: newDbTask);

            Logger.LogDebug(message: "Creating DatabaseBackupItems...");

            // The backup items are created from the requested database names, marked as a create
            // activity. A false result throws into the catch block.
            if (!await UpdateDatabaseBackupItemListAsync(databaseBackupTaskId: newDbTask.Id,
                                                         items: taskData.DatabaseList,
                                                         activityCharacteristics: Interoperability.Base.Audit.ActivityCharacteristics.Create))
            {
                throw Context.MessageFactory.CreateComponentException(component: this, message: "Database backup creation failed!");
            }

            // The total counts only items with IsBackupEnabled, so it can be smaller than the
            // requested list. For example, "0/5" with three enabled items becomes "0/3": the text
            // before '/' is kept and the text after it is replaced.
            var dbbiList =  (await GetDatabaseBackupItemsAsync(databaseBackupTaskId: newDbTask.Id)).Where(predicate: dbbi => dbbi.IsBackupEnabled).ToList();
            newDbTask.CompletedAndTotal = $"{newDbTask.CompletedAndTotal.Substring(startIndex: 0, length: newDbTask.CompletedAndTotal.IndexOf(value: '/'))}/{dbbiList.Count}";

            await _databaseBackupTaskRepository.UpdateAsync(entity: newDbTask);

            if (cloudTaskBaseInfo == null ||
                cloudTaskInfo == null)
            {
                throw Context.MessageFactory.CreateComponentException(component: this, message: "Task create failed!");
            }

            Logger.LogDebug(message: "SQL task creation successful.");

            // This returns the task from the scheduling service, not the newTask that went through
            // the repository update.
            return scheduleTaskResult.Data;
        }
        catch (Exception e)
        {
            // Every exception from the try block stops here. It is logged as a whole and not
            // rethrown, so the caller only sees null.
            Logger.LogError(message: $"An error occurred while creating database task!\nException: {e}");

            // An Id of 0 means the scheduling service never gave the task an id, so there is
            // nothing to pass to RollBackDb.
            if (newTask.Id != 0)
            {
                await RollBackDb(taskId: newTask.Id);
            }
        }
        finally
        {
            // This runs on success, on failure and after a rollback, so the id never stays in the
            // change list.
            _taskChangeList.Remove(item: newTask.Id);
        }

        // This line is reached only after the catch block has handled a failure; success returns
        // inside the try.
        return null;
    }
}
