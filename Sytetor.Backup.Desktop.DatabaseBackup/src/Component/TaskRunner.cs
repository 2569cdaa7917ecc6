/*
 * Validates and runs database backups: it checks the backup directory and free disk space, checks
 * whether a backup task and a backup item may run, and creates a backup file through the database
 * connector. Running executions are tracked per id in a concurrent dictionary, which StopAsync
 * walks to cancel each one and wait for its runtime task before replacing the cancellation token
 * source. The validation methods report through an out string and return false at the first failed
 * check, leaving "OK" only when every check passes. Several checks block on repository and manager
 * calls via Result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner, IExceptionProcessor<DatabaseBackupItem>
    {
        private readonly IDataEntityRepository<File, long> _fileRepository;
        private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;
        private readonly Func<IDataEntityRepository<UploadTask, long>> _uploadTaskRepositoryFactory;
        private readonly ITaskManager _taskManager;
        private readonly IDatabaseConnector _databaseConnector;
        private readonly Func<IDataEntityRepository<TaskBase, long>> _taskBaseRepositoryFactory;
        private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
        private readonly IDatabaseBackupFileApiClient _databaseBackupFileApiClient;
        private readonly IUsnFileApiClient _usnFileApiClient;
        private readonly IUsnVersionApiClient _usnVersionApiClient;
        private readonly IVersionManagementService _versionManagementService;
        private readonly IFileUploadService _fileUploadService;
        private readonly IExceptionProcessor<File> _fileExceptionProcessor;
        /// <summary>
        /// Nullable until the first StopAsync that completes its loop, which disposes any existing
        /// source and installs a fresh one.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Maps an id to the execution context of a running backup, holding its DatabaseBackupTask
        /// and RuntimeTask; StopAsync reads it to cancel and await each run.
        /// </summary>
        private readonly ConcurrentDictionary<long, DatabaseBackupTaskExecutionContext> _executionData = new();

        public TaskRunner(ILifetimeScope lifetimeScope,
            IVersionManagementService versionManagementService,
            IFileUploadService fileUploadService,
            IDataEntityRepository<File, long> fileRepository,
            ITaskManager taskManager,
            IDatabaseConnector databaseConnector,
            IDatabaseBackupApiClient databaseBackupApiClient,
            IDatabaseBackupFileApiClient databaseBackupFileApiClient,
            Func<IDataEntityRepository<UploadTask, long>> uploadTaskRepositoryFactory,
            IExceptionProcessor<File> fileExceptionProcessor,
            IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository,
            IUsnFileApiClient usnFileApiClient,
            IUsnVersionApiClient usnVersionApiClient,
            Func<IDataEntityRepository<TaskBase, long>> taskBaseRepositoryFactory)
            : base(lifetimeScope)
        {
            _versionManagementService = versionManagementService;
            _fileRepository = fileRepository;
            _taskManager = taskManager;
            _databaseConnector = databaseConnector;
            _databaseBackupApiClient = databaseBackupApiClient;
            _databaseBackupFileApiClient = databaseBackupFileApiClient;
            _uploadTaskRepositoryFactory = uploadTaskRepositoryFactory;
            _fileExceptionProcessor = fileExceptionProcessor;
            _fileUploadService = fileUploadService;
            _databaseBackupTaskRepository = databaseBackupTaskRepository;
            _usnFileApiClient = usnFileApiClient;
            _usnVersionApiClient = usnVersionApiClient;
            _taskBaseRepositoryFactory = taskBaseRepositoryFactory;
        }

        public async Task StopAsync()
        {
            // ConcurrentDictionary.Keys is a snapshot, so TryGetValue is still needed because an
            // entry may be removed between taking the snapshot and looking it up.
            foreach (long id in _executionData.Keys)
            {
                if (_executionData.TryGetValue(id, out var taskToCancel))
                {
                    await CancelDatabaseBackupTaskAsync(taskToCancel.DatabaseBackupTask);

                    // A run that does not finish raises a component exception here, which ends the
                    // loop, so later runs are not cancelled and the token source is not replaced.
                    if (!taskToCancel.RuntimeTask.WaitForFinish())
                    {
                        throw Context.MessageFactory.CreateComponentException(component: this,
                            $"Unable to cancel database backup task! Task name: {taskToCancel.DatabaseBackupTask.Task.Name}");
                    }
                }
            }

            // The old source is disposed before a new one is created, so a later StopAsync works
            // with a fresh, uncancelled source.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public bool ValidateDatabaseBackupPreconditions(out string validationResult)
        {
            // If ToNullIfEmpty yields null for the configured path, a "Database" folder under the
            // workspace path is used instead.
            string path = Context.Configuration.ClientPolicy.SqlBackupDirectoryPath.ToNullIfEmpty()
                ?? System.IO.Path.Join(IRuntimeInfo.WorkspacePathS, "Database");

            // CreateDirectory also succeeds when the folder already exists; the filter catches
            // only when the directory is still missing afterwards, so an exception thrown while
            // the directory exists propagates to the caller.
            try { System.IO.Directory.CreateDirectory(path); }
            catch (Exception ex) when (!System.IO.Directory.Exists(path))
            {
                validationResult = $"Unable to create sql backup directory: '{ex.Message}'";
                return false;
            }

            // Free space is read from the drive at the root of the backup path, not from the
            // folder itself.
            var availableFreeSpace = new System.IO.DriveInfo(new System.IO.DirectoryInfo(path).Root.FullName).AvailableFreeSpace;
            var minFreeSpace = Context.Configuration.ClientPolicy.MinFreeSpaceForDatabaseBackup;
            // The comparison is strict: with a 10 GB minimum and exactly 10 GB available,
            // validation passes.
            if (availableFreeSpace < minFreeSpace)
            {
                validationResult = $"No enough free space available: Expected: '{minFreeSpace.ToBytesString()}', Available: '{availableFreeSpace.ToBytesString()}'";
                return false;
            }

            validationResult = $"OK";
            return true;
        }

        public bool ValidateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask,
            out string validationResult)
        {
            // The manager resolved for this task serves both the "is changing" check and the
            // "already running" check below.
            var manager = GetManager(databaseBackupTask);
            if (databaseBackupTask is null || databaseBackupTask.Task is null)
            {
                validationResult = $"Task not found! Task Id: {databaseBackupTask?.Task?.Id}, Task Name: {databaseBackupTask?.Task?.Name}";
                return false;
            }
            if (!databaseBackupTask.Task.IsEnabled)
            {
                validationResult =
                    $"Disabled tasks can not be run! Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
                return false;
            }
            // This check uses the underlying Task.Id, while the running check below compares the
            // DatabaseBackupTask's own Id.
            if (manager.IsTaskChanging(databaseBackupTask.Task.Id))
            {
                validationResult =
                    $"Cannot be run while task is changing! Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
                return false;
            }
            // Result blocks until the running-task list is loaded, so the method stays
            // synchronous.
            if (manager.GetCurrentRunningDatabaseBackupTasksAsync().Result.Any(runningTask => runningTask.Id == databaseBackupTask.Id))
            {
                validationResult = $"The task is already running! Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
                return false;
            }
            // Five statuses are accepted, InProgress among them; a task that is actually running
            // has already been rejected by the check above.
            if (databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusCreated.Id &&
                databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusFailed.Id &&
                databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusSuccessful.Id &&
                databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusCancelled.Id &&
                databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                validationResult = $"Not an executable database task! Task Status: {databaseBackupTask.StatusType.Name}, Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
                return false;
            }

            validationResult = "OK";
            return true;
        }

        public bool ValidateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem,
            out string validationResult)
        {
            try
            {
                if (!databaseBackupItem.IsBackupEnabled)
                {
                    validationResult = $"Backup is not allowed for this database!";
                    return false;
                }

                // When only the id is known, the file is loaded; if it no longer exists the id is
                // cleared, so later steps treat the item as having no backup file.
                if (databaseBackupItem.BackupFileId != null && databaseBackupItem.BackupFile is null)
                {
                    var fileAsync = _fileRepository.GetAsync(databaseBackupItem.BackupFileId.Value);
                    var item = fileAsync.Result;
                    if (item is null) databaseBackupItem.BackupFileId = null;
                    else databaseBackupItem.BackupFile = item;
                }

                // The predicate includes BackupFile != null, so an item without a file matches no
                // uploads; Progress < 1 counts unfinished uploads, e.g. one at 0.5 blocks
                // validation while one at 1 does not.
                var activeUploads = _uploadTaskRepositoryFactory
                    .Scope(async repository => (IEnumerable<UploadTask>)(await repository
                            .QueryLazyAsync(uploadTask =>
                                databaseBackupItem.BackupFile != null
                                && uploadTask.FileId == databaseBackupItem.BackupFile.Id
                                && uploadTask.Progress < 1))
                        .ToList());
                // Any unfinished upload of the current backup file stops validation so that file
                // is not replaced while it is being sent.
                if (activeUploads.Any())
                {
                    validationResult = $"An upload task is in progress for database backup file!";
                    return false;
                }

                validationResult = $"OK";
                return true;
            }
            catch (Exception ex)
            {
                validationResult = $"An error occurred while validating the database backup item!";
                Logger.LogError(ex, validationResult);
                return false;
            }
        }

        public async Task<IActivityOutput<File>> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem,
            CancellationToken ct = default)
        {
            // The connector produces the backup and returns it as a File entity, which becomes
            // this method's output.
            File databaseBackupFile = await _databaseConnector.CreateDatabaseBackupAsync(databaseBackupItem, ct);

            // The 100 ms pause uses the same token, so a cancellation at this point throws before
            // the garbage collection and logging run.
            await Task.Delay(TimeSpan.FromMilliseconds(100), ct);
            Context.Runtime.CollectGarbage(true, true);
            // If DatabaseBackupTask is null the comparison is with null, which is not AWSRDS, so
            // the debug message is still written.
            if ((databaseBackupItem.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>()) !=
                DatabaseServerType.AWSRDS)
            {
                Logger.LogDebug("Database backup created: {DbName}", databaseBackupItem.DbName);
            }

            // The created file is wrapped in an activity output attributed to this component.
            return Context.MessageFactory.CreateActivityOutput(component: this, output: databaseBackupFile);
        }
    }
}
