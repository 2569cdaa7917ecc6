/*
 * Holds the injected collaborators for USNTaskManager, a task manager and component over a
 * database-backup context. The constructor takes every dependency by injection and stores each one
 * in a readonly field, and it also passes the Autofac lifetime scope to TaskManagerBase.
 * Repositories for backup tasks, backup items and backup history arrive in two forms: as ready
 * instances and as factory delegates. Each can be used directly, or a repository can be obtained
 * by calling its delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using System.Threading.Channels;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class USNTaskManager : TaskManagerBase, ITaskManager,IComponent<IDatabaseBackupContext>
    {
        /// <summary>
        /// Factory and instance fields come in pairs for the same entity type. Each pair is set
        /// from separate constructor parameters, so the two need not refer to the same repository
        /// object.
        /// </summary>
        private readonly Func<IDataEntityRepository<DatabaseBackupTask, long>> _databaseBackupTaskRepositoryFactory;
        private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;
        private readonly Func<IDataEntityRepository<DatabaseBackupItem, long>> _databaseBackupItemRepositoryFactory;
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
        private readonly ITaskSchedulingService _taskSchedulingService;
        private readonly ITaskBaseApiClient _taskBaseApiClient;
        /// <summary>
        /// Both TaskBase repository fields have identical types but are filled from separate
        /// parameters, taskBaseRepo and taskBaseRepository. They are distinct fields, so replacing
        /// the argument for one does not affect the other.
        /// </summary>
        private readonly IDataEntityRepository<TaskBase, long> _taskBaseRepo;
        private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
        private readonly IDatabaseConnector _databaseConnector;
        /// <summary>
        /// Created empty with each instance rather than injected. Readonly fixes the list reference
        /// but not its contents, so items can still be added or cleared.
        /// </summary>
        private readonly List<long> _taskChangeList = new();

        private readonly Func<IDataEntityRepository<DbBackupHistory, long>> _dbBackupHistoryRepositoryFactory;
        private readonly IDataEntityRepository<DbBackupHistory, long> _dbBackupHistoryRepository;
        private readonly ILifetimeScope _lifetimeScope;
        private readonly IDataEntityRepository<TaskBase, long> _taskBaseRepository;
        /// <summary>
        /// The File entity is fully qualified because the System.IO using brings in System.IO.File,
        /// which would make the bare name ambiguous.
        /// </summary>
        private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepo;

        /// <summary>
        /// The lifetime scope is handed to TaskManagerBase before this body runs, and the body also
        /// keeps it in _lifetimeScope.
        /// </summary>
        public USNTaskManager(ILifetimeScope lifetimeScope,
            Func<IDataEntityRepository<DatabaseBackupTask, long>> databaseBackupTaskRepositoryFactory,
            IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository,
            Func<IDataEntityRepository<DatabaseBackupItem, long>> databaseBackupItemRepositoryFactory,
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemRepository,
            ITaskSchedulingService taskSchedulingService,
            ITaskBaseApiClient taskBaseApiClient,
            IDataEntityRepository<TaskBase, long> taskBaseRepo,
            IDatabaseBackupApiClient databaseBackupApiClient,
            IDatabaseConnector databaseConnector,
            Func<IDataEntityRepository<DbBackupHistory, long>> dbBackupHistoryRepositoryFactory,
            IDataEntityRepository<DbBackupHistory, long> dbBackupHistoryRepository,
            IDataEntityRepository<TaskBase, long> taskBaseRepository,
            IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepo) : base(lifetimeScope)
        {
            _databaseBackupTaskRepositoryFactory = databaseBackupTaskRepositoryFactory;
            _databaseBackupTaskRepository = databaseBackupTaskRepository;
            _databaseBackupItemRepositoryFactory =
                databaseBackupItemRepositoryFactory;
            _databaseBackupItemRepository = databaseBackupItemRepository;
            _taskSchedulingService = taskSchedulingService;
            _taskBaseApiClient = taskBaseApiClient;
            _taskBaseRepo = taskBaseRepo;
            _databaseBackupApiClient = databaseBackupApiClient;
            _databaseConnector = databaseConnector;
            _dbBackupHistoryRepositoryFactory = dbBackupHistoryRepositoryFactory;
            _dbBackupHistoryRepository = dbBackupHistoryRepository;
            // Stores the same scope already given to the base constructor, so this class holds its
            // own reference to it.
            _lifetimeScope = lifetimeScope;
            this._taskBaseRepository = taskBaseRepository;
            this._fileRepo = fileRepo;
        }
    }
}
