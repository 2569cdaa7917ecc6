/*
 * Creates a database backup task from a request, saves it locally and in the cloud, and undoes the
 * local save if any step fails. CreateTaskAsync first checks the temp directory, the schedule
 * fields and the server type. It then builds a TaskSchedule, a TaskBase and a DatabaseBackupTask
 * in memory. Saving goes through the scheduling service, the cloud API client, the repositories
 * and UpdateDatabaseBackupItemListAsync, in that order, because each step needs ids from the one
 * before. While it runs, the task id is kept in _taskChangeList.
 */
using Autofac.Features.AttributeFilters;
using AutoMapper;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager : TaskManagerBase, ITaskManager
{
    /// <summary>
    /// Some bad input throws and some returns null. A monitored temp directory or an unknown server
    /// type throws, and both are checked before anything is saved. A missing cron string or a bad
    /// period returns null. Once saving starts, any failure is caught, logged and rolled back, and
    /// the method returns null. On success it returns the TaskBase that the scheduling service
    /// returned.
    /// </summary>
    public async Task<TaskBase> CreateTaskAsync(DatabaseBackupTaskCreateRequestData taskData)
    {
        // The backup temp directory must not be a monitored path, so this check comes before any
        // logging or saving. It throws instead of returning null, so the caller sees it as an
        // exception.
        if (await IsPathMonitoredAsync(taskData.BackupTempDirectory))
        {
            throw Context.MessageFactory.CreateComponentException(this,
                                                                   "The monitored directory cannot be selected as the temp directory. Path: " +
                                                                   taskData.BackupTempDirectory);
        }

        // The log covers every request field except Password. The database list is joined with
        // commas, so three names log as "a,b,c".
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
                               taskData.TaskName,
                               taskData.TaskDescription,
                               taskData.CronString,
                               taskData.UserName,
                               taskData.ServerType,
                               taskData.ServerAddress,
                               taskData.DatabaseFilePath,
                               taskData.BackupNewDatabases,
                               taskData.BackupTempDirectory,
                               String.Join(",", taskData.DatabaseList),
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


        // Both Cron and Calendar schedules are driven by CronString, so either needs a non-empty
        // one. This runs before the TaskSchedulingEnabled override below, so a task with
        // scheduling disabled is still rejected here.
        if ((taskData.ScheduleType == TaskScheduleType.Cron ||
             taskData.ScheduleType == TaskScheduleType.Calendar))
        {
            // An empty string fails here just like null. The method returns null without throwing
            // or saving anything.
            if (String.IsNullOrEmpty(taskData.CronString))
            {
                Logger.LogError("Cron string cannot be null!");

                return null;
            }
        }

        // Periodic schedules need a positive Period. For example, Period 0 or -5 logs an error and
        // returns null before any object is created.
        if (taskData.ScheduleType == TaskScheduleType.Periodic &&
            taskData.Period <= 0)
        {
            Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");

            return null;
        }


        // Setting schedule type NoSchedule if scheduling not active.
        taskData.ScheduleType = !taskData.TaskSchedulingEnabled ? 
            TaskScheduleType.Manual : taskData.ScheduleType;


        // Mapping schedule options to TaskParameter.
        List<TaskParameter> taskParameterList = new List<TaskParameter>();

        // AutoMapper turns the request into ScheduleData, and AddTaskParameters appends the
        // matching TaskParameter entries to the list. That list is then handed to the TaskBase, so
        // it must be filled before CreateTask runs.
        AddTaskParameters(Context.Mapper.Map<ScheduleData>(taskData), taskParameterList);


        // Creating TaskSchedule
        TaskSchedule taskSchedule = Context.ObjectFactory.CreateTaskSchedule(0, 0, null, null, cronString: taskData.CronString);


        // Creating TaskBase
        TaskBase taskBase = Context.ObjectFactory.CreateTask(0, taskName: taskData.TaskName,
                                                             taskDescription: taskData.TaskDescription,
                                                             taskTypeId: Context.Data.Lookup.TaskTypeDatabaseBackupTask.Id, 
                                                             taskType: Context.Data.Lookup.TaskTypeDatabaseBackupTask,
                                                             taskScheduleId: taskSchedule.Id,
                                                             taskSchedule: taskSchedule,
                                                             isEnabled: true,
                                                             taskParameters: taskParameterList,
                                                             taskBaseStatusType: Context.Data.Lookup.DatabaseBackupStatusCreated);


        // This holds the lookup row for the server type. Its Id and the object itself are both
        // stored on the DatabaseBackupTask.
        Lookup databaseServerTypeLookup;

        // Each known DatabaseServerType enum value maps to its own lookup row in
        // Context.Data.Lookup.
        switch (taskData.ServerType)
        {
            case DatabaseServerType.MsSqlServer:
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypeMsSql;
                break;
            case DatabaseServerType.MySqlServer:
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypeMySql;
                break;
            case DatabaseServerType.Firebird:
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypeFirebird;
                break;
            case DatabaseServerType.Oracle:
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypeOracle;
                break;
            case DatabaseServerType.Postgre:
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypePostgre;
                break;
            case DatabaseServerType.Mongo:
                databaseServerTypeLookup = Context.Data.Lookup.DatabaseServerTypeMongo;
                break;
            // Any other enum value throws before the try block. Nothing has been saved at this
            // point, so no rollback is needed.
            default:
                throw Context.MessageFactory.CreateComponentException(this, "Unknown database type!");
        }


        // Creating DatabaseBackupTask
        DatabaseBackupTask databaseBackupTask = Context.ObjectFactory.CreateDatabaseBackupTask(0, task: taskBase,
                                                                                               serverTypeId: databaseServerTypeLookup.Id,
                                                                                               serverType: databaseServerTypeLookup,
                                                                                               serverAddress: taskData.ServerAddress,
                                                                                               userName: taskData.UserName,
                                                                                               password: taskData.Password,
                                                                                               databaseFilePath: taskData.DatabaseFilePath,
                                                                                               backupNewDatabases: taskData.BackupNewDatabases,
                                                                                               backupTempDirectory: taskData.BackupTempDirectory,
                                                                                               databaseBackupStatusTypeId: Context.Data.Lookup.DatabaseBackupStatusCreated.Id,
                                                                                               databaseBackupStatusType: Context.Data.Lookup.DatabaseBackupStatusCreated,
                                                                                               completedAndTotal: $"0/{taskData.DatabaseList.Count}");

        // From here on, every exception ends in the catch below. There the local rows are rolled
        // back if the task got an id, and the method returns null.
        try
        {

            Logger.LogDebug("Creating ScheduleTask and TaskBase...");

            // Saves and schedules the task locally. The returned Data replaces the local instance
            // so that later steps use the stored id; a failed response carries none, and the local
            // instance, which holds the id of any row saved, is kept for the rollback.
            IServiceResponse<TaskBase> taskSchedulingServiceResponse =
                await _taskSchedulingService.CreateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(requester: this,
                                                                                                                                           requestData: taskBase));



            taskBase = taskSchedulingServiceResponse.Data ?? taskBase;

            // The task id is tracked in _taskChangeList while creation runs, and the finally block
            // removes it. If the service failed and gave back no stored instance, this can be the
            // unsaved id.
            _taskChangeList.Add(taskBase.Id);


            databaseBackupTask.Task = taskSchedulingServiceResponse.Data;


            // A failed scheduling response becomes an exception carrying the service's own
            // exception. That sends it to the catch and its rollback.
            if (!taskSchedulingServiceResponse.IsSuccessful)
            {
                throw Context.MessageFactory.CreateComponentException(this,
                                                                       "ScheduledTask not created.",
                                                                       taskSchedulingServiceResponse.Exception);
            }

            // The cloud API creates its own copy of the task. Its id and its schedule's id are
            // copied into CloudId on the local task and schedule.
            TaskBaseInfo createdTaskBase = await _databaseBackupApiClient.CreateTaskBaseAsync(taskBase);

            taskBase.CloudId = createdTaskBase.Id;
            taskBase.TaskSchedule.CloudId = createdTaskBase.TaskSchedule.Id;

            // Saving the cloud ids locally returns a new instance, which replaces taskBase for the
            // rest of the method.
            taskBase = await _taskBaseRepository.UpdateAsync(taskBase);

            Logger.LogDebug("Creating DatabaseBackupTask...");
            // The returned backup task carries its stored Id. The item list and the read-back
            // below are keyed on that Id.
            databaseBackupTask = await _databaseBackupTaskRepository.CreateAsync(databaseBackupTask);
            databaseBackupTask.Task = taskBase;

            // The cloud copy of the backup task is created from the saved local row, which now
            // links to the updated TaskBase.
            Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupTaskInfo createdDatabaseBackupTask = await _databaseBackupApiClient.CreateDatabaseBackupTaskAsync(databaseBackupTask);

            // The cloud id is saved in a second repository update, because it is only known after
            // the local row and the cloud record both exist.
            databaseBackupTask.CloudId = createdDatabaseBackupTask.Id;
            taskBase.StatusType = null;
            await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);


            Logger.LogDebug("Creating DatabaseBackupItems...");

            // Creates the per-database items for the requested list. A false result becomes an
            // exception, so the task is rolled back rather than left without items.
            if (!await UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id, 
                                                         taskData.DatabaseList, 
                                                         ActivityCharacteristics.Create))
            {
                throw Context.MessageFactory.CreateComponentException(this, "Database backup creation failed!");
            }
            
            // The items are read back from storage, and only those with IsBackupEnabled count
            // toward the total shown for the task.
            List<DatabaseBackupItem> databaseBackupItemsEnabled = (await GetDatabaseBackupItemsAsync(databaseBackupTask.Id))
                                                                 .Where(dbbi => dbbi.IsBackupEnabled)
                                                                 .ToList();


            // The completed part before '/' is kept and only the total is replaced. For example,
            // "0/3" with two enabled items becomes "0/2".
            databaseBackupTask.CompletedAndTotal = $"{databaseBackupTask.CompletedAndTotal.Substring(0, databaseBackupTask.CompletedAndTotal.IndexOf('/'))}/{databaseBackupItemsEnabled.Count}";
            await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

            if (createdTaskBase is null || createdDatabaseBackupTask is null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Task create failed!");
            }

            Logger.LogDebug("SQL task creation successful.");

            return taskSchedulingServiceResponse.Data;
        }
        catch (Exception e)
        {
            // The full exception, including its stack trace, goes into the message text. The
            // caller only gets null back.
            Logger.LogError($"An error occurred while creating database task!\nException: {e}");

            // An Id equal to default means no task row got an id, so there is nothing to roll
            // back.
            if (taskBase.Id != default)
            {
                // RollBackDb takes the task id, so it works whichever step failed, whether
                // scheduling, the cloud calls or item creation.
                await RollBackDb(taskBase.Id);
            }

            return null;
        }
        finally
        {
            // Removing taskchange list tracking.
            _taskChangeList.Remove(taskBase.Id);
        }
    }
}
