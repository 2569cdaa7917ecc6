/*
 * Exposes database backup task operations as service calls, running each body inside
 * TryServiceResponse or TryServiceResponseAsync so callers get an IServiceResponse wrapper instead
 * of a raw value. Task reads and writes are delegated to a task manager resolved from the lifetime
 * scope as USNTaskManager. Create and update follow the same path: write the task, look up the
 * backup task by the returned task base id, then reload it through GetUsnDbBackupTaskAsync so the
 * caller gets the mapped task with its enabled database items. The list of databases on the
 * machine comes from the MS SQL manager instead of the task manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Collections.Concurrent;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Autofac.Core;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class UsnDatabaseBackupService : Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service.ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
    {
        /// <summary>
        /// Holds the concrete USNTaskManager resolved in the constructor; every task query and
        /// write in this class goes through it.
        /// </summary>
        private readonly Sytetor.Backup.Desktop.DatabaseBackup.Component.ITaskManager _taskManager;
        private readonly Func<IDataEntityRepository<DbBackupHistory, long>> _dbBackupHistoryRepositoryFactory;
        private IInstallationService _installationService;
        private readonly ITaskSchedulingService _taskSchedulingService;
        private readonly ITaskRunner _taskRunner;
        private readonly IDataEntityRepository<UploadTask, long> _uploadTaskRepository;
        private readonly IUsnFileApiClient _usnFileApiClient;
        private readonly IMsSqlUsnManager _msSqlUsnManager;
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupTaskItemRepository;
        private readonly IDataEntityRepository<RestoreOrder, long> _restoreOrderRepository;
        private readonly IUsnBackupDownloader _usnBackupDownloader;
        private readonly ConcurrentBag<IActivityOutput<DatabaseBackupTask>> _databaseBackupTaskRunBag = new ConcurrentBag<IActivityOutput<DatabaseBackupTask>>();
        private readonly IList<DatabaseBackupDownloadRequestData> _downloadQueue = new List<DatabaseBackupDownloadRequestData>();
        /// <summary>
        /// The task manager is not a constructor parameter; it is resolved from the given lifetime
        /// scope, so whatever is registered as USNTaskManager there is what this service uses.
        /// </summary>
        public UsnDatabaseBackupService(ILifetimeScope lifetimeScope,
            Func<IDataEntityRepository<DbBackupHistory, long>> dbBackupHistoryRepositoryFactory,            
            ITaskSchedulingService taskSchedulingService,
            ITaskRunner taskRunner,
            IDataEntityRepository<UploadTask, long> uploadTaskRepository,
            IUsnFileApiClient usnFileApiClient,
            IMsSqlUsnManager msSqlUsnManager,
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupTaskItemRepository,
            IDataEntityRepository<RestoreOrder, long> restoreOrderRepository,
            IUsnBackupDownloader usnBackupDownloader) : base(lifetimeScope)
        {
            // Resolve throws if USNTaskManager is not registered in the scope, so construction
            // fails in that case.
            this._taskManager = lifetimeScope.Resolve<USNTaskManager>();
            this._dbBackupHistoryRepositoryFactory = dbBackupHistoryRepositoryFactory;
            this._taskSchedulingService = taskSchedulingService;
            this._taskRunner = taskRunner;
            this._uploadTaskRepository = uploadTaskRepository;
            this._usnFileApiClient = usnFileApiClient;
            this._msSqlUsnManager = msSqlUsnManager;
            this._databaseBackupTaskItemRepository = databaseBackupTaskItemRepository;
            this._restoreOrderRepository = restoreOrderRepository;
            this._usnBackupDownloader = usnBackupDownloader;            
        }

        /// <summary>
        /// Returns the full task view rather than the bare created entity, by chaining a create, a
        /// lookup and a reload through GetUsnDbBackupTaskAsync.
        /// </summary>
        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> CreateUsnDbBackupTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Create backup task on db
                var taskBase = await this._taskManager.CreateTaskAsync(request.Data);
                // CreateTaskAsync yields a task base whose Id is not the backup task Id; this
                // lookup maps one to the other so the reload below receives the backup task Id it
                // expects.
                var task = await this._taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBase.Id);

                // Load all database list info detail
                return (await this.GetUsnDbBackupTaskAsync(request.Reuse<long>(task.Id)))?.Data;                
            });
        }

        /// <summary>
        /// Builds the task view by mapping the backup task to DatabaseBackupTaskInfo and then
        /// filling DatabaseList from the task's items.
        /// </summary>
        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> GetUsnDbBackupTaskAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var databaseBackupTask = await this._taskManager.GetDatabaseBackupTaskAsync(request.Data);
                // A missing task is raised as a component exception from the context's message
                // factory rather than returned as null data.
                if(databaseBackupTask == null)
                {
                    throw this.Context.MessageFactory.CreateComponentException(this, $"Database backup task not found!");
                }

                // Only items with IsBackupEnabled set are kept; for example, a task with three
                // items of which one is disabled yields a DatabaseList of two.
                var backupItems = (await this._taskManager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).Where(dbbi => dbbi.IsBackupEnabled);
                var db = this.Context.Mapper.Map<DatabaseBackupTaskInfo>(databaseBackupTask);
                // ToList runs the filtered query once, before mapping, so the mapper receives a
                // materialized list.
                db.DatabaseList = this.Context.Mapper.Map<IEnumerable<DatabaseBackupItemInfo>>(backupItems.ToList());
                return db;
            });
        }

        /// <summary>
        /// The bool result is whatever the task manager's DeleteTaskAsync reports for the given
        /// task id.
        /// </summary>
        public async Task<IServiceResponse<bool>> DeleteUsnDbBackupTaskAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                return await this._taskManager.DeleteTaskAsync(request.Data);
            });
        }

        /// <summary>
        /// Passes the whole id list to the task manager in one call, and the single bool covers the
        /// batch.
        /// </summary>
        public async Task<IServiceResponse<bool>> DeleteUsnDbBackupTasksAsync(IServiceRequest<List<long>> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                return await this._taskManager.DeleteTasksAsync(request.Data);
            });
        }

        /// <summary>
        /// Mirrors the create path: update, map the returned task base id to the backup task, then
        /// reload the enabled-item view.
        /// </summary>
        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> UpdateUsnDbBackupTaskAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Update backup task on DB
                var taskBase = await this._taskManager.UpdateTaskAsync(request.Data);
                var task = await this._taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(taskBase.Id);

                // Load all database list info detail
                return (await this.GetUsnDbBackupTaskAsync(request.Reuse<long>(task.Id)))?.Data;
            });
        }

        /// <summary>
        /// Synchronous, unlike the other operations; each database found by the MS SQL manager
        /// becomes a UsnDatabaseData whose ServerAddress carries the instance name.
        /// </summary>
        public IServiceResponse<IEnumerable<UsnDatabaseData>> GetAllDatabaseListInSystem(IServiceRequest request)
        {
            return TryServiceResponse(() =>
            {
                // GetAllDatabasesInSystem is called here, but Select is deferred, so each
                // UsnDatabaseData is built only when the response data is enumerated.
                return _msSqlUsnManager.GetAllDatabasesInSystem().Select(item => new UsnDatabaseData
                {
                    ServerAddress = item.InstanceName,
                    DatabaseName = item.DatabaseName
                });
            });
        }

        /// <summary>
        /// The bool request data is forwarded unchanged to GetDatabaseBackupTasksAsync; ToList
        /// forces the mapping to run inside the wrapper, and AsEnumerable only changes the static
        /// type to match the signature.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<UsnDbBackupTaskSummary>>> GetUsnDbBackupTaskListAsync(IServiceRequest<bool> request)
        {
            return await TryServiceResponseAsync(async () =>
                (await this._taskManager.GetDatabaseBackupTasksAsync(request.Data))
                    .Select(backupTask => this.Context.Mapper.Map<UsnDbBackupTaskSummary>(backupTask))
                    .ToList()
                    .AsEnumerable());
        }
        /// <summary>
        /// Paging and any filtering are done by the task manager, and its PaginationResponse is
        /// returned as is, without remapping here.
        /// </summary>
        public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemInfo>>> GetUsnDatabaseBackupItemListAsync(IServiceRequest<DatabaseBackupItemRequest> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                return await _taskManager.GetDatabaseBackupItemsAsync(request.Data);
            });
        }
    }
}
