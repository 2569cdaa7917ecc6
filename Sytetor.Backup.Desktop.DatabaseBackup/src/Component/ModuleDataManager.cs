/*
 * Repairs database backup data left inconsistent by an interrupted run, then moves overdue
 * schedules forward. CleanUpCorruptDataAsync runs the steps in order: it marks stranded
 * in-progress backup items as failed with a history entry, rechecks the overall status of every
 * task not marked deleted, and clears cloud ids shared by several backup files through
 * FixFilesWithDuplicateCloudIdAsync. It then calls FixSchedulesAsync, which reschedules overdue
 * tasks locally and in the cloud. Static flags shared by every instance in the process make a
 * repeated call return at once while a run is active.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Most queries take a repository from a factory inside a ScopeAsync scope and copy the results
    /// into a list. Updates go through the task manager, the scheduling service, the API client or
    /// a separately created file repository.
    /// </summary>
    public class ModuleDataManager : ComponentBase<IDatabaseBackupContext>, IDatabaseModuleDataManager
    {

        /// <summary>
        /// Each factory field yields a fresh repository for one query or update.
        /// </summary>
        private readonly Func<IDataEntityRepository<TaskBase, long>> _taskBaseRepositoryFactory;
        private readonly Func<IDataEntityRepository<DatabaseBackupTask, long>> _databaseBackupTaskRepositoryFactory;
        private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;
        private readonly Func<IDataEntityRepository<DatabaseBackupItem, long>> _databaseBackupItemRepositoryFactory;
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
        private readonly Func<IDataEntityRepository<DbBackupHistory, long>> _dbBackupHistoryRepositoryFactory;
        private readonly IDataEntityRepository<DbBackupHistory, long> _dbBackupHistoryRepository;
        private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
        private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
        private readonly ITaskManager _taskManager;
        private readonly IDatabaseBackupService _databaseBackupService;
        private readonly ITaskSchedulingService _taskSchedulingService;

        /// <summary>
        /// These flags are static, so they block re-entry across all instances, not just this one.
        /// The main flag is cleared on each return path of CleanUpCorruptDataAsync. The schedule
        /// flag is cleared in a finally block.
        /// </summary>
        private static bool _mainFixInProgress;
        private static bool _scheduleFixInProgress;

        public ModuleDataManager(
            ILifetimeScope lifetimeScope,
            Func<IDataEntityRepository<TaskBase, long>> taskBaseRepositoryFactory,
            Func<IDataEntityRepository<DatabaseBackupTask, long>> databaseBackupTaskRepositoryFactory,
            IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository,
            Func<IDataEntityRepository<DatabaseBackupItem, long>> databaseBackupItemRepositoryFactory,
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemRepository,
            Func<IDataEntityRepository<DbBackupHistory, long>> dbBackupHistoryRepositoryFactory,
            IDataEntityRepository<DbBackupHistory, long> dbBackupHistoryRepository,
            Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
            IDatabaseBackupApiClient databaseBackupApiClient,
            ITaskManager taskManager,
            IDatabaseBackupService databaseBackupService,
            ITaskSchedulingService taskSchedulingService)
            : base(lifetimeScope)
        {
            _taskBaseRepositoryFactory = taskBaseRepositoryFactory;
            _databaseBackupTaskRepositoryFactory = databaseBackupTaskRepositoryFactory;
            _databaseBackupTaskRepository = databaseBackupTaskRepository;
            _databaseBackupItemRepositoryFactory = databaseBackupItemRepositoryFactory;
            _databaseBackupItemRepository = databaseBackupItemRepository;
            _dbBackupHistoryRepositoryFactory = dbBackupHistoryRepositoryFactory;
            _dbBackupHistoryRepository = dbBackupHistoryRepository;
            _fileRepositoryFactory = fileRepositoryFactory;
            _databaseBackupApiClient = databaseBackupApiClient;
            _taskManager = taskManager;
            _databaseBackupService = databaseBackupService;
            _taskSchedulingService = taskSchedulingService;
        }

        /// <summary>
        /// Becomes true only after the duplicate cloud id step completes. If an earlier step
        /// throws, the exception is caught and logged, and the previous value stays.
        /// </summary>
        public bool IsCorruptDataProcessed { get; private set; }

        /// <summary>
        /// Returns false only when authentication, the active installation or the encryption key is
        /// missing. It returns true when another run is already active and also after errors, which
        /// are logged rather than rethrown.
        /// </summary>
        public async Task<bool> CleanUpCorruptDataAsync()
        {
            // A concurrent or nested call returns true without doing any work.
            if (_mainFixInProgress)
            {
                return true;
            }

            _mainFixInProgress = true;

            try
            {
                // Find all database backup tasks marked as in-progress
                var runningTaskResponse = await _databaseBackupService
                    .GetRunningDatabaseBackupTasksAsync(Context.MessageFactory.CreateServiceRequest(this, CancellationToken.None));

                // A failed response throws here. The outer catch logs it, and the schedule fix
                // still runs afterwards.
                runningTaskResponse.ThrowIfFailed("Unable to check for database backup tasks with wrong status! Failed to get the list of running database backup tasks!");

                // These are the status ids that count as in progress. Items holding any of them
                // are candidates for repair.
                var inProgressTaskStatusLookupIds = Context.Data.Lookup.InProgressTaskStatusLookups.Select(lookup => lookup.Id).ToList();
                // Holds the tasks the service reports as actually running. Their items must not be
                // touched.
                var runningDatabaseBackupTaskIds = runningTaskResponse.Data.Select(dbbt => dbbt.Id);

                // The items are copied into a list, so the same objects can be edited below and
                // then passed to UpdateDatabaseBackupItemsAsync in one call.
                var inProgressDatabaseBackupItems = (await _databaseBackupItemRepositoryFactory
                        .ScopeAsync(async repository => (await repository
                                .QueryLazyAsync(x =>
                                    inProgressTaskStatusLookupIds.Contains(x.StatusTypeId))).ToList()
                            )
                    )
                    .ToList();

                // The early return here sits inside the try, so it skips the reset at the end of
                // the method. That is why the flag is cleared by hand. This return also skips
                // FixSchedulesAsync.
                if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated
                    || Context.Runtime.ActiveInstallation is null)
                {
                    Logger.LogDebug("Skipping database backup task check and fix routine. Not authenticated!");
                    _mainFixInProgress = false;
                    return false;
                }

                // Same early exit as above, but for a missing encryption key. The flag is again
                // cleared by hand.
                if (!Context.Runtime.HasEncryptionKey
                    || Context.Runtime.ActiveInstallation is null)
                {
                    Logger.LogDebug("Skipping database backup task check and fix routine. Encryption key is not present!");
                    _mainFixInProgress = false;
                    return false;
                }

                // For example, suppose in-progress items belong to tasks 5 and 8, and the service
                // reports task 8 as running. Only the item of task 5 is treated as interrupted and
                // repaired.
                var processableDatabaseBackupItems =
                    inProgressDatabaseBackupItems.Where(dbbi => !runningDatabaseBackupTaskIds.Contains(dbbi.DatabaseBackupTaskId)).ToList();

                var unprocessableDatabaseBackupItems =
                    inProgressDatabaseBackupItems.Where(dbbi => runningDatabaseBackupTaskIds.Contains(dbbi.DatabaseBackupTaskId)).ToList();

                // Items of running tasks are only logged by task name. The null-conditional access
                // keeps a missing task or task base from throwing inside the log call.
                if (unprocessableDatabaseBackupItems.Any())
                {
                    Logger.LogDebug("Skipping processing of database backup tasks having the status of InProgress:" +
                                    "\n\t {UnprocessableDatabaseBackupItems}",
                        string.Join("\n\t", unprocessableDatabaseBackupItems.Select(uddbi => uddbi.DatabaseBackupTask?.Task?.Name)));
                }

                if (processableDatabaseBackupItems.Any())
                {
                    Logger.LogDebug("Adding DatabaseBackupHistory status info... Number of items: {Count}", processableDatabaseBackupItems.Count);
                    foreach (var corruptDatabaseBackupItem in processableDatabaseBackupItems)
                    {
                        // Fetches the item's history and keeps the entry with the highest Id, or
                        // null when there is none. For example, with history ids 4, 7 and 9, entry
                        // 9 is used.
                        var repositoryResponse = await _dbBackupHistoryRepositoryFactory
                            .ScopeAsync(async (repository) =>
                            {
                                var db = await repository.QueryLazyAsync(x => x.DatabaseBackupItemId == corruptDatabaseBackupItem.Id);
                                return new[] { db.OrderBy(x => x.Id).LastOrDefault() };
                            });

                        var lastRecordedValue = repositoryResponse.FirstOrDefault();

                        // The new failed history entry copies Length and Progress from the latest
                        // entry. Each falls back to 0 when no history exists.
                        var newDatabaseBackupItemHistory = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(
                            corruptDatabaseBackupItem.Id,
                            DateTime.Now,
                            0,
                            lastRecordedValue?.Length ?? 0,
                            lastRecordedValue?.Progress ?? 0,
                            Context.Data.Lookup.DatabaseBackupStatusFailed,
                            "Auto data correction for interrupted backup tasks!"
                        );

                        // The history entry is stored before the item itself is changed. So an
                        // item gets its failure record even if the batch update below fails.
                        await _taskManager.CreateDatabaseBackupHistoryFromLocallyAsync(newDatabaseBackupItemHistory);

                        // These edits stay in memory until UpdateDatabaseBackupItemsAsync saves
                        // all processed items together.
                        corruptDatabaseBackupItem.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
                        corruptDatabaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
                        corruptDatabaseBackupItem.StatusDate = DateTime.Now;
                        corruptDatabaseBackupItem.LastErrorMessage = "Service closed while task is running!";
                    }

                    Logger.LogDebug(
                        "Fixing DatabaseBackupItems status info... Number of items: {Count}",
                        processableDatabaseBackupItems.Count);

                    var isSuccessful = await _taskManager.UpdateDatabaseBackupItemsAsync(processableDatabaseBackupItems);

                    // A failed batch update throws to the outer catch. The task status check and
                    // the duplicate cloud id step are then skipped for this run.
                    if (!isSuccessful)
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "The corrupted databaseBackupItems could not be updated.!", null);
                    }
                }

                // Find all database backup tasks that are not marked as deleted
                var tasks = (await _databaseBackupTaskRepositoryFactory
                        .ScopeAsync(async repository => (await repository
                                .QueryLazyAsync(task => task.StatusType != Context.Data.Lookup.DatabaseBackupStatusDeleted)).ToList()
                            )
                    )
                    .ToList();

                // Each task not marked deleted has its overall status verified. The loop runs even
                // when no items were repaired above.
                if (tasks.Any())
                {
                    Logger.LogDebug("Checking DatabaseBackupTask status info... Number of tasks: {Count}", tasks.Count);
                    // Counts only tasks whose check returned true, which are the ones logged as
                    // fixed.
                    var counter = 0;
                    foreach (var databaseBackupTask in tasks)
                    {
                        // Each task is checked inside its own try. A failing check is logged, and
                        // the remaining tasks are still processed.
                        try
                        {
                            if (await _taskManager.CheckOverallTaskStatusAsync(databaseBackupTask.Id))
                            {
                                Logger.LogDebug(
                                    "DatabaseBackupTask status fixed... Number of fixed tasks: {Counter}, DatabaseBackupTask Cloud Id: {CloudId}, Task Name: {Name}",
                                    ++counter,
                                    databaseBackupTask.CloudId,
                                    databaseBackupTask.Task.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(
                                ex,
                                "Overall task status verification failed for task: {TaskBaseName}!",
                                databaseBackupTask?.Task?.Name);
                        }
                    }

                    if (counter == 0)
                    {
                        Logger.LogDebug("No DatabaseBackupTask status fix needed..");
                    }
                }

                // FixFilesWithDuplicateCloudIdAsync either returns true or throws. So the property
                // is set to true here unless an exception reaches the catch below.
                var isCorrupDataProcessed = await FixFilesWithDuplicateCloudIdAsync();

                IsCorruptDataProcessed = isCorrupDataProcessed;
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    exception,
                    "Database backup module data fix failed!");
            }

            try
            {
                // Kept in a separate try, so the schedule fix runs even when the data fix above
                // failed.
                await FixSchedulesAsync();
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    exception,
                    "Schedule fix failed!");
            }

            _mainFixInProgress = false;

            return true;
        }

        /// <summary>
        /// Clears the cloud id and sync time of every database backup file whose cloud id is shared
        /// with another such file. It then queries again to confirm no duplicates remain. It
        /// returns true on success and throws an activity exception otherwise.
        /// </summary>
        public async Task<bool> FixFilesWithDuplicateCloudIdAsync()
        {
            Logger.LogDebug("Checking for database files with duplicate cloud ids..");

            // This repository instance is used only for the update below. The finally block
            // disposes it even when the method throws.
            var fileRepository = _fileRepositoryFactory.Invoke();

            try
            {
                // Group files by CloudId and filter groups with more than one file
                List<IGrouping<long?, File>> duplicateCloudIdGroups =
                    (await _fileRepositoryFactory
                        .ScopeAsync(async (repository) => (await repository
                                .QueryLazyAsync(file => file.ManagedType == ManagedFileSystemEntryType.DatabaseBackup &&
                                                        file.CloudId != null)).ToList()
                        ))
                    .GroupBy(file => file.CloudId)
                    .Where(fileGroup => fileGroup.Count() > 1)
                    .ToList();

                // With no duplicates, nothing is updated and the method reports success.
                if (!duplicateCloudIdGroups.Any())
                {
                    Logger.LogDebug("No database files with duplicate cloud id found.");
                    return true;
                }

                // Log the grouped CloudId values and file paths
                Logger.LogDebug(
                    "Total number of database files with duplicate cloud ids: {DuplicateCloudIdGroups}",
                    duplicateCloudIdGroups.Sum(group => group.Count()));

                foreach (var duplicateCloudIdGroup in duplicateCloudIdGroups)
                {
                    Logger.LogDebug(
                        "Resetting database files with duplicate CloudId of: '{Key}\n\t{DuplicateCloudIdGroup}'",
                        duplicateCloudIdGroup.Key,
                        string.Join("\n\t", duplicateCloudIdGroup.Select(file => file.Path)));

                    // Every file in a group is reset, including the first one, so none of them
                    // keeps the shared cloud id.
                    foreach (var @file in duplicateCloudIdGroup)
                    {
                        // Reset duplicate file sync info
                        file.CloudId = null;
                        file.SynchedAt = null;
                    }
                }

                // Saves all reset files of all groups in one call, using the repository created at
                // the top.
                await fileRepository.UpdateRangeAsync(duplicateCloudIdGroups.SelectMany(fileGroup => fileGroup));

                // Make sure all duplicate entries were fixed
                var fixedCloudIds = await _fileRepositoryFactory
                    .ScopeAsync(async (repository) => (await repository
                            .QueryLazyAsync(file => file.ManagedType == ManagedFileSystemEntryType.DatabaseBackup &&
                                                    file.CloudId != null)).ToList()
                    );

                var duplicateRecords = fixedCloudIds.GroupBy(file => file.CloudId)
                    .Where(fileGroup => fileGroup.Count() > 1).ToList();

                // Any group that still has more than one file means the reset did not take effect.
                // That case is reported as an error.
                if (duplicateRecords.Any())
                {
                    throw Context.MessageFactory.CreateActivityException(
                        this,
                        ActivityOrigin.LocalService,
                        ActivityDomain.DatabaseBackup,
                        ActivityCharacteristics.Update,
                        ActivityExceptionType.Error,
                        0L,
                        nameof(FixFilesWithDuplicateCloudIdAsync),
                        "Failed to reset some or all database files with duplicate cloud ids!",
                        null);
                }

                return true;
            }
            finally
            {
                if (fileRepository is not null)
                {
                    await fileRepository.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Returns true when every overdue task was rescheduled both locally and in the cloud, or
        /// when no task was overdue, since All over an empty set is true. It returns false if any
        /// single task failed.
        /// </summary>
        public async Task<bool> FixSchedulesAsync()
        {
            // A nested or concurrent call returns true without checking anything.
            if (_scheduleFixInProgress)
            {
                return true;
            }

            _scheduleFixInProgress = true;

            try
            {
                // Find all database backup tasks marked as in-progress
                var runningTaskResponse = await _databaseBackupService
                    .GetRunningDatabaseBackupTasksAsync(Context.MessageFactory.CreateServiceRequest(this, CancellationToken.None));

                // A failed response throws out of this method. The finally block still clears the
                // flag.
                runningTaskResponse.ThrowIfFailed("Unable to check for database backup tasks with backdated NextExecutionTime! Failed to get the list of running database backup tasks!");

                var inProgressTaskStatusLookupIds = Context.Data.Lookup.InProgressTaskStatusLookups.Select(lookup => lookup.Id).ToList();
                var runningDatabaseBackupTaskIds = runningTaskResponse.Data.Select(dbbt => dbbt.Id);

                // Find all enabled, non-manual scheduled tasks that are not in progress and have a backdated execution time
                var backdatedScheduledTasksDictionary = (await _taskBaseRepositoryFactory()
                    .GetAllAsync())
                    .Where(taskBase =>
                        (taskBase.IsEnabled && taskBase.StatusType != Context.Data.Lookup.DatabaseBackupStatusInProgress) &&
                        ((taskBase.TaskParameters.FirstOrDefault(parameter => parameter.Name == "TaskScheduleType"))
                            ?.Value.ToEnumeration<Interoperability.Domains.TaskScheduling.Models.TaskScheduleType>() !=
                            Interoperability.Domains.TaskScheduling.Models.TaskScheduleType.Manual && taskBase.TaskSchedule?.NextExecutionTime < DateTime.Now))
                    .ToDictionary(taskBase => taskBase, taskBase => new bool?());

                Logger.LogInformation(backdatedScheduledTasksDictionary.Any()
                    ? $"Initiating fix for tasks with backdated NextExecutionTime. Number of tasks to be processed: {backdatedScheduledTasksDictionary.Count}"
                    : "No tasks with backdated NextExecutionTime found.");

                // Reschedule tasks with backdated execution time
                foreach (var keyValuePair in backdatedScheduledTasksDictionary)
                {
                    var backdatedScheduledTask = keyValuePair.Key;

                    // Only tasks with a schedule are rescheduled. A task skipped here keeps its
                    // null result.
                    if (backdatedScheduledTask.TaskSchedule is not null)
                    {
                        // The old time is kept so the schedule can be restored if the cloud update
                        // fails.
                        var existingNextExecutionTime = backdatedScheduledTask.TaskSchedule.NextExecutionTime;

                        var taskInfo = $"{backdatedScheduledTask.Id}-{backdatedScheduledTask.Name}|CloudId:{backdatedScheduledTask.CloudId}|NextExecutionTime:{backdatedScheduledTask.TaskSchedule?.NextExecutionTime}";

                        Logger.LogInformation("Rescheduling the task with backdated NextExecutionTime. Task: {TaskInfo}", taskInfo);

                        var updateScheduledTaskRequest = Context.MessageFactory.CreateServiceRequest(
                            this,
                            backdatedScheduledTask,
                            CancellationToken.None);

                        // The scheduling service receives the task itself wrapped in a service
                        // request.
                        var taskBaseUpdateResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(updateScheduledTaskRequest);
                        if (taskBaseUpdateResponse.IsSuccessful)
                        {
                            // A null result from the API client is treated as a failed cloud
                            // update.
                            var taskBaseInfo = await _databaseBackupApiClient.UpdateTaskBaseAsync(backdatedScheduledTask);

                            var cloudUpdateSucceeded = taskBaseInfo is not null;

                            if (cloudUpdateSucceeded)
                            {
                                // The description is rebuilt so the log shows the task's
                                // NextExecutionTime as it stands after the update.
                                taskInfo = $"{backdatedScheduledTask.Id}-{backdatedScheduledTask.Name}|CloudId:{backdatedScheduledTask.CloudId}|NextExecutionTime:{backdatedScheduledTask.TaskSchedule?.NextExecutionTime}";
                                Logger.LogInformation("Rescheduled the task with backdated NextExecutionTime. Task: {TaskInfo}", taskInfo);
                            }
                            else
                            {
                                Logger.LogWarning("Cloud-side task could not be updated! Reverting to the previous schedule. Task: {TaskInfo}", taskInfo);
                                
                                // If cloud update fails, revert to the previous schedule
                                backdatedScheduledTask.TaskSchedule.NextExecutionTime = existingNextExecutionTime;

                                var revertToPreviousScheduleResponse = await _taskSchedulingService.UpdateScheduledTaskAsync(updateScheduledTaskRequest);
                                if (!revertToPreviousScheduleResponse.IsSuccessful)
                                {
                                    // A failed revert is only logged. The task's result is still
                                    // false, taken from the failed cloud update.
                                    Logger.LogError("Failed to revert to previous scheduler! Task: " + taskInfo);
                                }
                            }

                            // The stored result reflects the cloud update only. A successful
                            // revert still counts as a failed reschedule.
                            backdatedScheduledTasksDictionary[backdatedScheduledTask] = cloudUpdateSucceeded;
                        }
                        else
                        {
                            // A failed local update is recorded as false, and no cloud call is
                            // made for this task.
                            backdatedScheduledTasksDictionary[backdatedScheduledTask] = false;

                            Logger.LogError("Failed to reschedule the task with backdated NextExecutionTime! Task: " + taskInfo);
                        }
                    }
                }

                // Uses "is true", so both false and null results make the whole method return
                // false.
                return backdatedScheduledTasksDictionary.Values.All(rescheduleResult => rescheduleResult is true);
            }
            finally
            {
                _scheduleFixInProgress = false;
            }
        }
    }
}
