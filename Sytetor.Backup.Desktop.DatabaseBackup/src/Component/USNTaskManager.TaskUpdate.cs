/*
 * Implements the update of an existing database backup task: it validates the request, saves the
 * changed credentials, database item list and task fields, rebuilds the schedule parameters,
 * reschedules the task and then pushes it to the remote store. The task id sits in the shared
 * _taskChangeList while an update runs, which IsTaskChanging reads and which makes concurrent
 * updates to the same task fail. Validation failures before that point throw or return null
 * without touching the list. Once inside the try block, a failed step returns null or throws, and
 * scheduler failures try to restore the schedule held in the previously loaded task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Manages Updates
    /// </summary>
    public partial class USNTaskManager : TaskManagerBase {

        /// <summary>
        /// Checks whether the task is currently being changed.
        /// </summary>
        /// <param name="taskBaseId">Id number of the task to be monitored</param>
        /// <returns>Return bool. True if there's task change for id, False if not</returns>
        public bool IsTaskChanging(long taskBaseId) {
            // Find returns the matching id, or zero when no element matches, so a nonzero result
            // means the id is currently in the change list.
            return _taskChangeList.Find((id) => id == taskBaseId) != 0;
        }

        /// <summary>
        /// Updates the task.
        /// </summary>
        /// <param name="taskData">The task data received from client</param>
        /// <returns>Returns the updated TaskBase if successfully updated, null if not.</returns>
        public virtual async Task<TaskBase> UpdateTaskAsync(DatabaseBackupTaskUpdateRequestData taskData) {
            // The temp directory may not be a path that is already monitored; this check runs
            // before the task is even loaded.
            if (await IsPathMonitoredAsync(taskData.BackupTempDirectory)) {
                throw Context.MessageFactory.CreateComponentException(this, $"The monitored directory cannot be selected as the temp directory.");
            }
            DatabaseBackupTask databaseBackupTask = await _databaseBackupTaskRepository.GetAsync(taskData.Id);
            if (databaseBackupTask == null) {
                throw Context.MessageFactory.CreateComponentException(this, $"DatabaseBackupTask not found.");
            }

            TaskBase taskBase = databaseBackupTask.Task;
            if (taskBase == null) {
                throw Context.MessageFactory.CreateComponentException(this, $"TaskBase not found.");
            }
            // Same test as IsTaskChanging: a second update of a task whose id is still in the
            // change list is rejected instead of queued.
            if (_taskChangeList.Find((id) => id == taskBase.Id) != 0) {
                throw Context.MessageFactory.CreateComponentException(this, $"No new changes can be made while the task is changing! Task Id: {taskBase.Id}, Task Name: {taskBase.Name}");
            }
            // For an Unknown server type with a blank temp directory, a VirtualFiles folder under
            // the runtime workspace becomes the default before any comparison below.
            if (databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.Unknown && string.IsNullOrWhiteSpace(taskData.BackupTempDirectory)) {
                taskData.BackupTempDirectory = System.IO.Path.Join(Context.Runtime.WorkspacePath, "VirtualFiles");
            }

            string oldTaskParameters = string.Empty;
            // The current parameters are rendered to text now, because the task's parameter list
            // is cleared and rebuilt further down.
            taskBase.TaskParameters.ToList().ForEach(tp => oldTaskParameters += $"\tName: {tp.Name}, DataType: {tp.DataType}, Value: {tp.Value}\n");
            Logger.LogInformation("Updating task...\n" +
                "Task Name: {Name} -> {TaskName}\n" +
                "Task Description: {Description} -> {TaskDescription}\n" +
                "Task TaskSchedule CronString: {CronStringOld} -> {CronString}\n" +
                "DatabaseBackupTask Username: {UserNameOld} -> {UserName}\n" +
                "DatabaseBackupTask DatabaseFilePath: {DatabaseFilePathOld} -> {DatabaseFilePath}\n" +
                "DatabaseBackupTask BackupNewDbs: {BackupNewDbsOld} -> {BackupNewDatabases}\n" +
                "DatabaseBackupTask BackupTempDirectory: {BackupTempDirectoryOld} -> {BackupTempDirectory}\n" +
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
                "{OldTaskParameters}", taskBase.Name, taskData.TaskName, taskBase.Description, taskData.TaskDescription, taskBase.TaskSchedule.CronString, taskData.CronString, databaseBackupTask.UserName, taskData.UserName, databaseBackupTask.DatabaseFilePath, taskData.DatabaseFilePath, databaseBackupTask.BackupNewDbs, taskData.BackupNewDatabases, databaseBackupTask.BackupTempDirectory, taskData.BackupTempDirectory, string.Join(",", taskData.DatabaseList), taskData.TaskSchedulingEnabled, taskData.ScheduleType, taskData.StartTime, taskData.DailyTimeType, taskData.Days, taskData.Months, taskData.PeriodicTimeType, taskData.Period, taskData.WeeklyTimeType, taskData.WeeklyTimeDay, oldTaskParameters);
            // A null stored directory becomes an empty string and both sides are trimmed, so "
            // C:\tmp " and "C:\tmp" count as unchanged.
            string oldTempDirectory = (databaseBackupTask.BackupTempDirectory ?? string.Empty).Trim();

            taskData.BackupTempDirectory = (taskData.BackupTempDirectory ?? string.Empty).Trim();

            // Despite its name, this flag records whether the backup temp directory changed; it
            // decides the file path rewrite near the end.
            bool isDatabaseFilePathChange = !oldTempDirectory.Equals(taskData.BackupTempDirectory);
            // These checks return null before the id is added to the change list, so nothing needs
            // cleaning up here.
            if ((taskData.ScheduleType == Interoperability.Domains.TaskScheduling.Models.TaskScheduleType.Cron || taskData.ScheduleType == Interoperability.Domains.TaskScheduling.Models.TaskScheduleType.Calendar) && string.IsNullOrEmpty(taskData.CronString)) {
                Logger.LogError($"Cron string cannot be null!");
                return null;
            }
            if (taskData.ScheduleType == Interoperability.Domains.TaskScheduling.Models.TaskScheduleType.Periodic) {
                if (taskData.Period <= 0) {
                    Logger.LogError($"Period cannot be zero or negative! Period: {taskData.Period}");
                    return null;
                }
            }
            try {
                // Added inside the try so the finally block removes the id on every exit,
                // including the early returns and thrown exceptions below.
                _taskChangeList.Add(taskBase.Id);
                #region Get Old Task
                // The task is read again from the repository and kept as the schedule to fall back
                // on if rescheduling or remote synchronization fails.
                TaskBase oldTaskBase = await _taskBaseRepository.GetAsync(taskBase.Id);
                // A task whose status is the in-progress backup status is left untouched; the
                // finally block still releases its id.
                if (oldTaskBase.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id) {
                    Logger.LogWarning($"Running task cannot be updated!");
                    return null;
                }
                // The old parameters' Ids are reset to zero before this task may be handed back to
                // the scheduling service during a revert.
                oldTaskBase.TaskParameters.ToList().ForEach((tP) => tP.Id = 0);
                #endregion

                #region Update database credentials

                // Credentials are applied and saved first; a false result from the save aborts the
                // update with null.
                databaseBackupTask.ServerAddress = taskData.ServerAddress;
                databaseBackupTask.UserName = taskData.UserName;
                databaseBackupTask.Password = taskData.Password;
                Task<bool> updateDatabaseBackupTaskStep = UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, false);
                if (!await updateDatabaseBackupTaskStep) {
                    return null;
                }

                #endregion

                #region Update Database File List

                // The requested database list is applied with the Update characteristic; failure
                // is logged and returns null.
                Task<bool> updateDatabaseBackupItemListStep = UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id, taskData.DatabaseList, ActivityCharacteristics.Update);
                if (!await updateDatabaseBackupItemListStep) {
                    Logger.LogError($"Database backup item list not updated!");
                    return null;
                }

                #endregion

                #region Update Database File List - Save Changes

                Task<IEnumerable<DatabaseBackupItem>> getDatabasesToBackupStep = GetDatabaseBackupItemsAsync(databaseBackupTask.Id);
                // Only items with backup enabled are kept; their count sets the total in
                // CompletedAndTotal and they are the items whose file records may be repointed.
                var databasesToBackup = (await getDatabasesToBackupStep).Where(dbbi => dbbi.IsBackupEnabled).ToList();

                #endregion

                #region Task Update

                taskBase.Name = taskData.TaskName;
                taskBase.Description = taskData.TaskDescription;
                taskBase.TaskSchedule.CronString = taskData.CronString;

                databaseBackupTask.DatabaseFilePath = taskData.DatabaseFilePath;
                databaseBackupTask.BackupNewDbs = taskData.BackupNewDatabases;
                databaseBackupTask.BackupTempDirectory = taskData.BackupTempDirectory;
                // Keeps the completed part before '/' and replaces the total, e.g. "3/10" with 7
                // enabled items becomes "3/7". The value must contain '/', otherwise IndexOf
                // returns -1 and Substring throws.
                databaseBackupTask.CompletedAndTotal = $"{databaseBackupTask.CompletedAndTotal.Substring(0, databaseBackupTask.CompletedAndTotal.IndexOf('/'))}/{databasesToBackup.Count}";
                // The save is started here and awaited below; its result must be true before the
                // repository update runs.
                updateDatabaseBackupTaskStep = UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, false);

                #endregion

                #region Update Task - Save Changes

                if (! await updateDatabaseBackupTaskStep) {
                    return null;
                }
                // The repository's returned entity replaces the local reference, and its
                // BackupTempDirectory is used later for the new file paths.
                databaseBackupTask = await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                #endregion

                #region Update Task Parameter + Reschedule Timer

                // The task is saved with an empty parameter list, then a fresh list is built from
                // the request.
                taskBase.TaskParameters.Clear();
                taskBase = await _taskBaseRepository.UpdateAsync(taskBase);

                // When scheduling is disabled, the type is forced to Manual before the request is
                // mapped to ScheduleData.
                taskData.ScheduleType = taskData.TaskSchedulingEnabled ? taskData.ScheduleType : Interoperability.Domains.TaskScheduling.Models.TaskScheduleType.Manual;

                taskBase.TaskParameters = new List<TaskParameter>();
                // The cast succeeds because the list was created as a List<TaskParameter> on the
                // line above; AddTaskParameters fills it.
                AddTaskParameters(Context.Mapper.Map<ScheduleData>(taskData), taskBase.TaskParameters as List<TaskParameter>);

                // If rescheduling fails, the old task is resubmitted. Because the variable is
                // reassigned, the exception attached to the thrown error comes from that revert
                // attempt.
                var rescheduleScheduledTaskStep = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase));
                if (!rescheduleScheduledTaskStep.IsSuccessful) {
                    Logger.LogWarning("Failed to reschedule scheduling task! Reverting to old schedule...");
                    rescheduleScheduledTaskStep = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, oldTaskBase));
                    if (!rescheduleScheduledTaskStep.IsSuccessful) {
                        Logger.LogError($"Failed to revert old scheduler!");
                    }
                    throw Context.MessageFactory.CreateComponentException(this, "Failed to reschedule schedule task!", rescheduleScheduledTaskStep.Exception);
                }
                // The scheduler's returned task becomes the result that is synchronized and
                // returned.
                taskBase = rescheduleScheduledTaskStep.Data;
                #endregion

                #region Synchronize Task Base in Remote Data Store - Save Changes
                // A null reply from the API client counts as failure. Only the scheduler is
                // reverted; the repository changes saved above stay as they are.
                if (await _databaseBackupApiClient.UpdateTaskBaseAsync(taskBase) == null) {
                    Logger.LogWarning($"Task could not be updated! Reverting to the old schedule...");
                    rescheduleScheduledTaskStep = await _taskSchedulingService.UpdateScheduledTaskAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, oldTaskBase));
                    if (!rescheduleScheduledTaskStep.IsSuccessful) {
                        Logger.LogError($"Failed to revert old scheduler!");
                    }
                    return null;
                }
                #endregion

                // When the temp directory changed, each enabled item's backup file record keeps
                // its file name but moves to the new directory, e.g. "D:\old\db1.bak" with temp
                // "E:\tmp" becomes "E:\tmp\db1.bak". Only the stored path is updated here.
                if (isDatabaseFilePathChange) {
                    foreach (DatabaseBackupItem dbbi in databasesToBackup) {
                        // Items without a backup file, and file ids the repository cannot find,
                        // are skipped.
                        if (dbbi.BackupFileId != null) {
                            Interoperability.Domains.DataAccess.Model.File file = await _fileRepo.GetAsync((long)dbbi.BackupFileId);
                            if (file != null) {
                                string newFilePath = System.IO.Path.Combine(databaseBackupTask.BackupTempDirectory, System.IO.Path.GetFileName(file.Path));
                                file.Path = newFilePath;

                                await _fileRepo.UpdateAsync(file, options => options.DefaultPropertyIgnoranceEnabled = false);
                            }
                        }
                    }
                }

                return taskBase;
            } finally {
                // Releases the task so IsTaskChanging reports false and later updates are
                // accepted.
                _taskChangeList.Remove(taskBase.Id);
            }
        }


    }
}
