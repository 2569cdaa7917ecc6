/*
 * Holds the dependencies of a task manager for database backup tasks and wires them up through its
 * constructor. Autofac supplies the lifetime scope, which goes to TaskManagerBase, and the
 * scheduling service, the API client, the database connector, the file service and the
 * repositories. The task, item and history repositories arrive twice: once as a ready instance and
 * once as a Func factory that gives a repository each time it is called. The constructor only
 * stores these references, so there is no required call order beyond construction.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Starts as an empty list of long values rather than null. It is the only field not marked
        /// readonly, so it can be reassigned after construction.
        /// </summary>
        private List<long> _taskChangeList = new List<long>();
        private readonly IDataEntityRepository<TaskBase, long> _taskBaseRepository;
        /// <summary>
        /// The factory and the instance on the next line are separate injections, so code can use
        /// the shared instance or call the factory to get a repository of its own.
        /// </summary>
        private readonly Func<IDataEntityRepository<DatabaseBackupTask, long>> _databaseBackupTaskRepositoryFactory;
        private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;
        private readonly Func<IDataEntityRepository<DatabaseBackupItem, long>> _databaseBackupItemRepositoryFactory;
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
        private readonly Func<IDataEntityRepository<DbBackupHistory, long>> _dbBackupHistoryRepositoryFactory;
        private readonly IDataEntityRepository<DbBackupHistory, long> _dbBackupHistoryRepository;
        private readonly ITaskSchedulingService _taskSchedulingService;
        private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
        private readonly IDatabaseConnector _databaseConnector;
        private readonly IFileService _fileService;
        private readonly IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepo;
        /// <summary>
        /// Arguments are stored without null checks, so a null dependency is kept as is and only
        /// fails when a member first uses it.
        /// </summary>
        public TaskManager(ILifetimeScope lifetimeScope,
            ITaskSchedulingService taskSchedulingService,
            IDataEntityRepository<TaskBase, long> taskBaseRepository,
            Func<IDataEntityRepository<DatabaseBackupTask, long>> databaseBackupTaskRepositoryFactory,
            IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository,
            Func<IDataEntityRepository<DatabaseBackupItem, long>> databaseBackupItemRepositoryFactory,
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemRepository,
            Func<IDataEntityRepository<DbBackupHistory, long>> dbBackupHistoryRepositoryFactory,
            IDataEntityRepository<DbBackupHistory, long> dbBackupHistoryRepository,
            IDatabaseBackupApiClient databaseBackupApiClient,
            IDatabaseConnector databaseConnector,
            IFileService fileService,
            IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepo) : base(lifetimeScope)
        {
            _taskSchedulingService = taskSchedulingService;

            _taskBaseRepository = taskBaseRepository;
            _databaseBackupTaskRepositoryFactory = databaseBackupTaskRepositoryFactory;
            _databaseBackupTaskRepository = databaseBackupTaskRepository;
            _databaseBackupItemRepositoryFactory = databaseBackupItemRepositoryFactory;
            _databaseBackupItemRepository = databaseBackupItemRepository;
            _dbBackupHistoryRepositoryFactory = dbBackupHistoryRepositoryFactory;
            _dbBackupHistoryRepository = dbBackupHistoryRepository;
            _databaseBackupApiClient = databaseBackupApiClient;
            _databaseConnector = databaseConnector;
            _fileService = fileService;
            _fileRepo = fileRepo;
        }
    }
}
