/*
 * Implements the task side of the database backup service: creating, updating, reading, deleting
 * and starting backup tasks, reading their run history and stored versions, testing a connection,
 * and handling scheduler events. Each public method logs its request and runs its body inside
 * TryServiceResponseAsync, where failures are signalled by throwing. Create and update open a data
 * access and transaction, have _taskManager store the task, turn each requested database name into
 * a task item through SaveTaskItemsAsync, and commit only after every item is saved. The
 * scheduling handler runs tasks through _taskRunner and records each outcome in the shared
 * _databaseBackupTaskRunBag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Validator;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Validator;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Enums;
using Sytetor.Backup.Desktop.DatabaseBackup.Singleton;
using Sytetor.Backup.Desktop.Interoperability.Base.Common.Time;
using Sytetor.Backup.Desktop.Interoperability.Constants;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Constants;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.Information;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Validator.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.USNBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.USNBackup.Map;
using Sytetor.Backup.Desktop.Interoperability.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Data;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Path;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Model;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
    {
        #region Backup Task Create Async
        /// <summary>
        /// Creates the task record first, then its items, then commits; if any step throws, the
        /// commit at the end is never reached.
        /// </summary>
        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> CreateTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                using (IDatabaseBackupDataAccess db = Context.ObjectFactory.CreateDatabaseBackupDataAccess())
                using (IDataAccessTransactionProvider transactionProvider = db.CreateTransactionProvider())
                {
                    // The task manager builds the task from the connection info and
                    // TaskNameFormat; a non-Success response stops creation before any item is
                    // saved.
                    Response<DatabaseBackupTask> databaseTaskCreateResponse = await _taskManager.CreateDatabaseBackupTask(request.Data.DatabaseConnectionInfo, request.OwnerUserId, request.Data.TaskNameFormat);
                    if (databaseTaskCreateResponse.ResponseType != EmResponse.Success)
                        throw new TaskDomainException(TaskDomainFailCode.CreateTaskFailed, $"Cannot create database backup task ({databaseTaskCreateResponse.ResponseType})");

                    // FirstData is taken as the created task; its Id and Task.Path drive the item
                    // lookup and path resolution below.
                    DatabaseBackupTask databaseTask = databaseTaskCreateResponse.FirstData;

                    // Filled through pathPool.TryAdd inside SaveTaskItemsAsync and handed back in
                    // the returned task info.
                    HashSet<string> pathPool = new HashSet<string>();

                    // Preloaded with the items already stored for the new task, so
                    // SaveTaskItemsAsync skips a name whose item already exists for the same owner
                    // instead of saving it twice.
                    List<DatabaseBackupTaskItem> taskItems = new(await _taskManager.GetDatabaseBackupTaskItemsAsync(databaseTask.Id));

                    // The HashSet drops exact repeats of a database name; names differing only in
                    // case, such as "Sales" and "sales", both survive here, and the second is then
                    // skipped by the case-insensitive check in SaveTaskItemsAsync once the first
                    // is in taskItems.
                    RelativePathCollection backupPathCollection = new()
                    {
                        Paths = new HashSet<string>(request.Data.DatabaseConnectionInfo.Databases)
                    };

                    await SaveTaskItemsAsync(request, databaseTask, backupPathCollection, pathPool, taskItems);

                    // The commit comes only after every item is saved; a failed commit throws with
                    // the task name and the provider's message.
                    Response transactionCommitResponse = await transactionProvider.CommitAsync();
                    if (transactionCommitResponse.ResponseType != EmResponse.Success)
                        throw new TaskDomainException(TaskDomainFailCode.CommitTransactionFailed, $"Failed to create database backup task '{databaseTask.Task.Name}'. {transactionCommitResponse.Message}");

                    return new DatabaseBackupTaskInfo(databaseTask, taskItems, pathPool);
                }
            });
        }
        #endregion

        /// <summary>
        /// Saves an item for each path that is a file or folder under the task's path and adds it to
        /// taskItems; other paths are skipped, and so is a path that taskItems holds for the owner.
        /// </summary>
        private async Task SaveTaskItemsAsync(IServiceRequest request, DatabaseBackupTask databaseTask, RelativePathCollection backupPathCollection, HashSet<string> pathPool, List<DatabaseBackupTaskItem> taskItems)
        {
            foreach (var path in backupPathCollection.Paths)
            {
                // TryAdd resolves the relative name against the task's path and the collection's
                // Format, returning the absolute path together with an add result.
                var (absolutePath, resultAdd) = pathPool.TryAdd(databaseTask.Task.Path, path, backupPathCollection.Format);
                // Only a non-null result whose Data is false aborts the loop; a null result lets
                // the path go on to the existence checks.
                if (resultAdd is { Data: false })
                {
                    var error = $"An error occurred while adding task with path '{databaseTask.Task.Path}' and path '{backupPathCollection.Format}'.";
                    throw new Exception($"{error}. {resultAdd.Message}");
                }

                // Starts as the enum default and is set only when the absolute path exists on
                // disk; a name that resolves to neither a file nor a folder gets no item and
                // raises no error.
                TaskBackupPathType pathType = default;

                if(File.Exists(absolutePath))
                {
                    pathType = TaskBackupPathType.File;
                }
                else if (Directory.Exists(absolutePath))
                {
                    pathType = TaskBackupPathType.Directory;
                }
                else
                {
                    continue;
                }

                // The item keeps the relative path, not the absolute one, and takes its owner from
                // the request.
                DatabaseBackupTaskItem databaseBackupTaskItem = new()
                {
                    Task = databaseTask.Task,
                    Path = path,
                    PathType = pathType,
                    OwnerUserId = request.OwnerUserId,
                    TaskElement = databaseTask
                };

                // Paths are compared ignoring case, together with the owner of each item's task:
                // with taskItems holding "Sales" for owner 5, a new "SALES" on a task owned by 5
                // is skipped before any save.
                if (taskItems.Any(t => t.Path.Equals(databaseBackupTaskItem.Path, StringComparison.OrdinalIgnoreCase) &&
                                       t.Task.OwnerUserId.Equals(databaseBackupTaskItem.Task.OwnerUserId)))
                    continue;

                var response = await _taskManager.SaveDatabaseBackupTaskItemAsync(databaseBackupTaskItem);
                if (response.ResponseType != EmResponse.Success)
                    throw new TaskDomainException(TaskDomainFailCode.CreateBackupTaskItemFailed, $"Failed to save database backup task item '{databaseBackupTaskItem.Path}'.");

                // Adding after a successful save lets later names in the same loop be checked
                // against this item.
                taskItems.Add(databaseBackupTaskItem);
            }
        }

        #region Backup Task Update Async
        /// <summary>
        /// Replaces the task's settings and rebuilds its whole item list in one transaction: update
        /// the task, delete every old item, save the requested names anew, then commit.
        /// </summary>
        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> UpdateTaskAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                using (IDatabaseBackupDataAccess db = Context.ObjectFactory.CreateDatabaseBackupDataAccess())
                using (IDataAccessTransactionProvider transactionProvider = db.CreateTransactionProvider())
                {
                    // Resolves the target task for this owner before any change is made.
                    var (databaseBackupTask, databaseBackupTaskItems) = await _taskManager.CheckTargetTaskExistsAsync(request.Data.TargetTaskId, request.OwnerUserId);

                    var databaseBackupTaskUpdated = await _taskManager.UpdateDatabaseBackupTaskAsync(databaseBackupTask.Id, request.Data.DatabaseConnectionInfo, request.OwnerUserId, request.Data.TaskNameFormat);
                    if (databaseBackupTaskUpdated is not { ResponseType: EmResponse.Success })
                        throw new TaskDomainException(TaskDomainFailCode.UpdateDatabaseBackupTaskFailed, databaseBackupTaskUpdated.Message);

                    // The updated task replaces the one read above, so later steps use its TaskId
                    // and name.
                    databaseBackupTask = databaseBackupTaskUpdated.FirstData;

                    // Old items are removed by TaskId before new ones are saved, so a name dropped
                    // from the request loses its item.
                    var deleteResult = await _taskManager.DeleteDatabaseBackupTaskItemsAsync(databaseBackupTask.TaskId);
                    if (deleteResult is not { ResponseType: EmResponse.Success })
                        throw new TaskDomainException(TaskDomainFailCode.DeleteTaskItemsFailed, deleteResult.Message);

                    RelativePathCollection backupPathCollection = new()
                    {
                        Paths = new HashSet<string>(request.Data.DatabaseConnectionInfo.Databases)
                    };

                    HashSet<string> pathPool = new HashSet<string>();
                    // Starts empty because all items were just deleted, so no stored item causes a
                    // name to be skipped.
                    List<DatabaseBackupTaskItem> taskItems = new();

                    await SaveTaskItemsAsync(request, databaseBackupTask, backupPathCollection, pathPool, taskItems);

                    Response transactionCommitResponse = await transactionProvider.CommitAsync();
                    if (transactionCommitResponse.ResponseType != EmResponse.Success)
                        throw new TaskDomainException(TaskDomainFailCode.UpdateDatabaseBackupTaskFailed, $"Failed to update database backup task '{databaseBackupTask.Task.Name}'. {transactionCommitResponse.Message}");

                    // Unlike creation, the returned path set is a copy of the requested names
                    // rather than pathPool.
                    return new DatabaseBackupTaskInfo(databaseBackupTask, taskItems, new HashSet<string>(backupPathCollection.Paths));
                }
            });
        }
        #endregion

        #region Backup Task Get Async
        public async Task<IServiceResponse<DatabaseBackupTaskResponse>> GetTaskAsync(IServiceRequest<long> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                var (databaseTask, taskItems) = await _taskManager.CheckTargetTaskExistsAsync(request.Data, request.OwnerUserId);

                // A missing task is reported as TaskNotFound rather than returned as an empty
                // response.
                if (databaseTask == null)
                    throw new TaskDomainException(TaskDomainFailCode.TaskNotFound);

                DatabaseBackupTaskResponse databaseBackupTaskResponse = new(databaseTask, taskItems);

                return databaseBackupTaskResponse;
            });
        }
        #endregion

        #region Backup Task History Get Async
        public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemStatusInfo>>> GetTaskHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                // History is read only after the target task is confirmed for this owner.
                await _taskValidator.CheckTargetTaskExistsAsync(request.Data.TargetCloudId!.Value, request.OwnerUserId);

                // Requests one page of history sorted by Start descending, newest run first, and
                // maps each row to a DatabaseBackupItemStatusInfo.
                var histories = await base.Context.ObjectFactory.DatabaseBackupHistory
                                          .GetDatabaseBackupHistoryAsync<DatabaseBackupItemStatusInfo>(request.Data.TargetCloudId!.Value,
                                                                                                          request.Data.PageLength,
                                                                                                          request.Data.PageNumber,
                                                                                                          request.OwnerUserId,
                                                                                                          new List<(string, SortDirection)>(new[] { (nameof(DatabaseBackupTaskHistory.Start), SortDirection.Desc) }),
                                                                                                          t => new DatabaseBackupItemStatusInfo(t));

                return histories;
            });
        }
        #endregion

        #region Backup Task Delete Async
        public async Task<IServiceResponse> DeleteTaskAsync(IServiceRequest<long> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                // The task manager deletes by id and owner; its Response is returned as the result
                // when it succeeds.
                Response result = await _taskManager.DeleteDatabaseBackupTaskAsync(request.Data, request.OwnerUserId);
                if (result.ResponseType != EmResponse.Success)
                    throw new TaskDomainException(TaskDomainFailCode.DeleteTaskFailed, result.Message);

                return result;
            });
        }
        #endregion

        #region Start Backup Task Async
        /// <summary>
        /// Creates the task through CreateTaskAsync, which opens and commits its own transaction,
        /// then starts it and commits the transaction opened here.
        /// </summary>
        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> StartTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async () =>
            {

                using (IDatabaseBackupDataAccess db = Context.ObjectFactory.CreateDatabaseBackupDataAccess())
                using (IDataAccessTransactionProvider transactionProvider = db.CreateTransactionProvider())
                {
                    var createTaskResult = await CreateTaskAsync(request);
                    // A non-Success create response is re-thrown as CreateTaskFailed with its
                    // message, so the start is never attempted.
                    if(createTaskResult is not {ResponseType: EmResponse.Success})
                        throw new TaskDomainException(TaskDomainFailCode.CreateTaskFailed, createTaskResult.Message);

                    var databaseBackupTaskInfo = createTaskResult.FirstData;

                    var startTaskResult = await _taskManager.StartDatabaseBackupTaskAsync(databaseBackupTaskInfo.DatabaseBackupTask);
                    if (startTaskResult is not { ResponseType: EmResponse.Success })
                        throw new TaskDomainException(TaskDomainFailCode.StartTaskFailed, startTaskResult.Message);

                    Response transactionCommitResponse = await transactionProvider.CommitAsync();
                    if (transactionCommitResponse.ResponseType != EmResponse.Success)
                        throw new TaskDomainException(TaskDomainFailCode.CommitTransactionFailed, $"Failed to start database backup task '{databaseBackupTaskInfo.DatabaseBackupTask.Task.Name}'. {transactionCommitResponse.Message}");

                    return databaseBackupTaskInfo;
                }

            });
        }
        #endregion

        #region Database Backup Scheduling Event Handler
        /// <summary>
        /// Runs a scheduled database backup when the scheduler requests it: checks the activity
        /// conditions, loads the task for the event's base task, runs it and records the outcome.
        /// </summary>
        private async Task DatabaseBackupSchedulingEventHandler(TaskSchedulingEvent taskSchedulingEvent)
        {
            // A failed check is only logged; no run is attempted and nothing goes into the run
            // bag.
            if (!await CanPerformTaskActivityAsync(out string validationResult, true, true, true))
            {
                Logger.LogWarning("{ValidationResult} Cannot start database backup task. Task Name: {Name} Task Cloud Id: {CloudId}", validationResult, taskSchedulingEvent.TaskBase.Name, taskSchedulingEvent.TaskBase.CloudId);
                return;
            }

            DatabaseBackupTask databaseBackupTask = await _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskSchedulingEvent.TaskBase.Id);
            // A base task with no database task is likewise logged and skipped without an entry in
            // the bag.
            if (databaseBackupTask == null)
            {
                Logger.LogWarning("Database task of base task {Name} (Cloud Id: {CloudId}) is null, start result: false", taskSchedulingEvent.TaskBase.Name, taskSchedulingEvent.TaskBase.CloudId);
                return;
            }

            try
            {
                // The task is read again inside the try; if this read throws, the catch records
                // the exception against the task loaded above.
                databaseBackupTask = await _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskSchedulingEvent.TaskBase.Id);

                bool startResult = await _taskRunner.RunDatabaseBackupTaskAsync(databaseBackupTask);

                // A false start result is recorded with an exception naming the task id and a true
                // one with none, so a run that gets past both checks leaves an entry either way.
                _databaseBackupTaskRunBag.Add(((IActivityMessageFactory)Context.MessageFactory).CreateActivityOutput(_taskRunner, databaseBackupTask, startResult ? null : new Exception($"Database backup task could not be started! Id: {databaseBackupTask.Id}"), null, default(BehavioralCharacteristics)));

                Logger.LogDebug("Database backup task '{Name}' start result: {Result}", databaseBackupTask.Task.Name, startResult);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "DatabaseBackupSchedulingEventHandler Exception");

                // Exceptions are logged and recorded in the bag rather than rethrown, so they do
                // not leave this handler.
                _databaseBackupTaskRunBag.Add(((IActivityMessageFactory)Context.MessageFactory).CreateActivityOutput(_taskRunner, databaseBackupTask, ex, null, default(BehavioralCharacteristics)));
            }
        }
        #endregion

        #region Database Connection Test Async
        /// <summary>
        /// Checks the caller's permission for this connection, then opens a data access for the
        /// connection string and database system and returns what GetSpecificDatabases yields for
        /// the requested names.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<DatabaseBackupItemInfo>>> TestDatabaseConnectionAsync(IServiceRequest<DatabaseConnectionInfo> request)
        {
             LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                await _taskValidator.CheckHasPermissionAsync(request.Data, request.OwnerUserId);

                var dataAccess = base.Context.ObjectFactory.CreateDatabaseDataAccess(request.Data.ConnectionString!,
                                                                   request.Data.DatabaseManageSystem);

                var databases = await dataAccess.GetSpecificDatabases(request.Data.Databases);

                return databases;
            });
        }

        #endregion

        #region Database Version Async
        /// <summary>
        /// Looks up the task item for this owner, then lists stored versions under the task's
        /// TargetStoragePath, not under the item's own path.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<FileVersion>>> GetDatabaseBackupTaskItemVersionsAsync(IServiceRequest<long> request)
        {
            LogServiceInputRequest(request);

            return await TryServiceResponseAsync(async delegate
            {
                var (databaseEntity, databaseBackupTask) = await _taskManager.CheckTargetTaskItemExistsAsync(request.Data, request.OwnerUserId);

                // An OutputLimit of 1000 is passed with the collection to the version listing; the
                // token source is local and nothing here cancels it.
                FileVersionCollection fileVersionCollection = new() { OutputLimit = 1000 };
                CancellationTokenSource cancellationTokenSource = new();

                var versions = await base.Context.ObjectFactory.FileVersion
                                         .GetFileVersionsAsync(databaseBackupTask.ExtendedAttributes!.TargetStoragePath!,
                                                               fileVersionCollection,
                                                               cancellationTokenSource.Token);

                return versions;
            });
        }

        #endregion

    }
}
