/*
 * Runs the database backup side of the desktop service: starting it subscribes to task-execution
 * requests and download results (only when the account policy allows database backup) and to
 * application status changes. Download results update the status of matching items in an in-memory
 * download queue, which is emptied on stop. Contract methods test a connection, list databases,
 * and create or update backup tasks after a validation check, then re-read the stored task so
 * callers get its full info.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using ServiceBase = Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.ServiceBase<Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context.IDatabaseBackupContext>;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService : ServiceBase, IDatabaseBackupService
    {
        private readonly IDatabaseConnector _databaseConnector;
        private readonly ITaskManager _taskManager;
        private readonly ITaskRunner _taskRunner;

        private readonly ITaskSchedulingService _taskSchedulingService;
        private readonly IVersionManagementService _versionManagementService;
        private IInstallationService _installationService;

        private readonly IConsumer<TaskSchedulingEvent> _taskSchedulingConsumer;
        private readonly IConsumer<SynchronizationEvent> _synchronizationEventConsumer;
        private readonly IConsumer<DownloadEvent> _downloadEventConsumer;

        private readonly IDataEntityRepository<UploadTask, long> _uploadTaskRepository;
        /// <summary>
        /// Held as a factory delegate, so a history repository is obtained by invoking it rather
        /// than being injected as one instance.
        /// </summary>
        private readonly Func<IDataEntityRepository<DbBackupHistory, long>> _dbBackupHistoryRepositoryFactory;
        private readonly IDatabaseBackupFileApiClient _databaseBackupFileApiClient;

        private readonly IConsumer<ApplicationStatusChangedEvent> _applicationStatusChangeConsumer;

        /// <summary>
        /// Thread-safe bag of task run outputs, created empty in the constructor.
        /// </summary>
        private readonly ConcurrentBag<IActivityOutput<DatabaseBackupTask>> _databaseBackupTaskRunBag;

        /// <summary>
        /// Transfer statuses counted as finished; Waiting and InProgress are the in-flight states
        /// the download-result handler looks for.
        /// </summary>
        private readonly FileTransferStatus[] _finishedDownloadStatuses = new FileTransferStatus[]
        {
            FileTransferStatus.Cancelled,
            FileTransferStatus.Successful,
            FileTransferStatus.Failed
        };

        /// <summary>
        /// Download request groups, each with a DownloadFolder and a list of Databases; the
        /// download-result handler updates item statuses here and StopInternalAsync clears it.
        /// </summary>
        private readonly IList<DatabaseBackupDownloadRequestData> _downloadQueue;

        public DatabaseBackupService(Autofac.ILifetimeScope lifetimeScope,
            IDatabaseConnector databaseConnector,
            ITaskManager taskManager,
            ITaskRunner taskRunner,
            ITaskSchedulingService taskSchedulingService,
            IVersionManagementService versionManagementService,
            IConsumer<TaskSchedulingEvent> taskSchedulingConsumer,
            IConsumer<SynchronizationEvent> synchronizationEventConsumer,
            IConsumer<DownloadEvent> downloadEventConsumer,
            IDataEntityRepository<UploadTask, long> uploadTaskRepository,
            Func<IDataEntityRepository<DbBackupHistory, long>> dbBackupHistoryRepositoryFactory,
            IDatabaseBackupFileApiClient databaseBackupFileApiClient,
            IConsumer<ApplicationStatusChangedEvent> applicationStatusChangeConsumer) : base(lifetimeScope)
        {
            _databaseConnector = databaseConnector;
            _taskManager = taskManager;
            _taskRunner = taskRunner;
            _taskSchedulingService = taskSchedulingService;
            _versionManagementService = versionManagementService;
            _taskSchedulingConsumer = taskSchedulingConsumer;
            _synchronizationEventConsumer = synchronizationEventConsumer;
            _downloadEventConsumer = downloadEventConsumer;
            _uploadTaskRepository = uploadTaskRepository;
            _dbBackupHistoryRepositoryFactory = dbBackupHistoryRepositoryFactory;
            _databaseBackupFileApiClient = databaseBackupFileApiClient;
            _applicationStatusChangeConsumer = applicationStatusChangeConsumer;
            _databaseBackupTaskRunBag = new ConcurrentBag<IActivityOutput<DatabaseBackupTask>>();
            _downloadQueue = new List<DatabaseBackupDownloadRequestData>();
        }

        #region Service Implementation

        /// <summary>
        /// The scheduling and download consumers are started first through StartEventAsync; this
        /// method returns true whatever that call reports.
        /// </summary>
        protected override async Task<bool> StartInternalAsync(IServiceRequest request)
        {
            await StartEventAsync(request);

            // Subscribes only when the consumer is not already running, so a restart does not
            // attach a second handler; StopInternalAsync never stops this consumer, so it stays
            // subscribed across stop and start.
            if (_applicationStatusChangeConsumer.Status != Interoperability.Base.Encapsulation.Component.ComponentStatus.Running)
            {
                await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(), numOfParallel: 1, operation: async (@event) =>
                {
                    // The task runner is stopped only while the application's status action is Run
                    // or Stop; for example, a Run action with a new status other than
                    // StoppedDueUserRequest stops the runner, while StoppedDueUserRequest leaves
                    // it alone.
                    if (Context.Runtime.Application.StatusAction is ApplicationAction.Run or ApplicationAction.Stop)
                    {
                        if (@event.NewValue != ApplicationStatus.StoppedDueUserRequest)
                        {
                            await _taskRunner.StopAsync();
                        }
                    }
                });
            }
            return true;
        }

        public async Task<IServiceResponse<bool>> StartEventAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // When the policy disallows database backup, no consumers are started and the
                // response is still true.
                if (Context.Configuration.AccountPolicy.AllowDatabaseBackup)
                {
                    // One execution request is handled at a time, by
                    // DatabaseBackupSchedulingEventHandler.
                    await _taskSchedulingConsumer.StartAsync(TaskSchedulingTopic.TaskExecutionRequested.ToString(), numOfParallel: 1, DatabaseBackupSchedulingEventHandler);
                    await _downloadEventConsumer.StartAsync(VersionManagementTopic.DownloadResult.ToString(), numOfParallel: 1,
                        (downloadEvent) =>
                        {
                            // Flattens every group into folder and item pairs, orders them newest
                            // request date first, and takes the first item whose FileId matches
                            // the event's file and which is still Waiting or InProgress. If a file
                            // was requested twice and the earlier item is already Successful while
                            // the later one is Waiting, the later one is chosen; the folder is
                            // projected but only the item is used.
                            var downloadItem = _downloadQueue
                            .SelectMany(downloadGroup => downloadGroup.Databases.Select(downloadItem => new { DownloadFolder = downloadGroup.DownloadFolder, DownloadItem = downloadItem }))
                            .OrderByDescending(downloadInfo => downloadInfo.DownloadItem.DownloadRequestDate)
                            .FirstOrDefault(downloadInfo => downloadInfo.DownloadItem.FileId == downloadEvent.File.Id && (downloadInfo.DownloadItem.Status == FileTransferStatus.InProgress || downloadInfo.DownloadItem.Status == FileTransferStatus.Waiting))?.DownloadItem;

                            // A result for a file with no pending queue item is ignored.
                            if (downloadItem != null)
                            {
                                // The item's status moves from in-flight to Successful or Failed
                                // according to the event's success flag.
                                downloadItem.Status = downloadEvent.IsSucceded ? FileTransferStatus.Successful : FileTransferStatus.Failed;
                            }
                            // The handler does no asynchronous work, so it returns an already
                            // completed task.
                            return Task.CompletedTask;
                        });

                }

                return true;
            });
        }

        protected override async Task<bool> StopInternalAsync(IServiceRequest request)
        {
            await _taskSchedulingConsumer.StopAsync();
            await _downloadEventConsumer.StopAsync();

            // Pending download requests are discarded once both consumers have been stopped.
            _downloadQueue.Clear();

            Logger.LogDebug($"Database backup service is stopped..");

            // The base class's stop logic runs last, after this service's consumers and queue are
            // cleaned up.
            return await base.StopInternalAsync(request);
        }

        #endregion

        #region Service Contract Implementation

        public async Task<IServiceResponse<bool>> TestDatabaseConnectionAsync(IServiceRequest<DatabaseConnectionInfo> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Only the Success flag of the connector's result is returned; an exception thrown
                // inside is handled by TryServiceResponseAsync.
                return (await _databaseConnector.TestDatabaseConnectionAsync(request.Data)).Success;
            });
        }

        public async Task<IServiceResponse<IEnumerable<DatabaseBackupItemInfo>>> ReadDatabaseListAsync(IServiceRequest<DatabaseConnectionInfo> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                Logger.LogDebug($"Creating database list. Server Address: {{ServerAddress}}, Username: {{UserName}}", request.Data.ServerAddress, request.Data.UserName);

                // Each database name becomes an item info with just DatabaseName set; on error the
                // response carries null instead of a list.
                return (await _databaseConnector.GetDatabaseListAsync(request.Data)).Select((dbName) => new DatabaseBackupItemInfo() { DatabaseName = dbName });

            }, onErrorResult: null);
        }

        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> CreateDatabaseBackupTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // The validation text from the out parameter is put in front of the action in the
                // exception message, so the caller sees why creation was refused.
                if (await CanPerformTaskActivityAsync(out string validationResult, checkCloudServiceAccessibility: true) == false)
                {
                    throw Context.MessageFactory.CreateComponentException(this, $"{validationResult} Cannot create database backup task.", innerException: null);
                }

                // The task manager returns the base task; its id is then used to look up the
                // matching database backup task.
                var taskBase = await _taskManager.CreateTaskAsync(request.Data);
                var task = await _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBase.Id);

                // The request is reused with the backup task id so the result comes from the same
                // read path as GetDatabaseBackupTaskAsync; a null response yields null rather than
                // an exception.
                return (await GetDatabaseBackupTaskAsync(request.Reuse(task.Id)))?.Data;
            }, onErrorResult: null);
        }

        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> UpdateDatabaseBackupTaskAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Same validation as creation, including the cloud service accessibility check,
                // applied before any update is written.
                if (await CanPerformTaskActivityAsync(out string validationResult, checkCloudServiceAccessibility: true) == false)
                {
                    throw Context.MessageFactory.CreateComponentException(this, $"{validationResult} Cannot update database backup task.", innerException: null);
                }

                // Updating returns the base task, and the backup task is found again by its id, as
                // in creation.
                var taskBase = await _taskManager.UpdateTaskAsync(request.Data);
                var task = await _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBase.Id);

                // The updated task is returned through the same read path, so create and update
                // give the same shape of result.
                return (await GetDatabaseBackupTaskAsync(request.Reuse(task.Id)))?.Data;
            }, onErrorResult: null);
        }

        #endregion
    }
}
