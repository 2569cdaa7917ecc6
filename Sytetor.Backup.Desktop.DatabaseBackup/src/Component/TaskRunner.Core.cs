/*
 * Runs database backup tasks, keeping each running execution in a concurrent map keyed by task id
 * so StopAsync can cancel them all and wait for them. Before a run, three validators each return a
 * bool plus a message through an out parameter: the first checks the backup directory and free
 * disk space, the second the task's state, and the third one database item and its backup file.
 * CreateDatabaseBackupAsync has the database connector write the backup file.
 * VersionDatabaseBackupAsync passes that file to the version management service. Some validators
 * block on async repository and manager calls through .Result.
 */
using System.Collections.Concurrent;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskRunner
    : Interoperability.Base.Encapsulation.Component.ComponentBase<IDatabaseBackupContext>, ITaskRunner,
        IExceptionProcessor<DatabaseBackupItem>
{
    private readonly IDatabaseBackupApiClient _databaseBackupApiClient;
    private readonly IDataEntityRepository<DatabaseBackupTask, long> _databaseBackupTaskRepository;
    private readonly IDatabaseConnector _databaseConnector;
    private readonly IDatabaseBackupFileApiClient _databaseBackupFileApiClient;

    private readonly IDataEntityRepository<File, long> _fileRepository;
    private readonly IExceptionProcessor<File> _fileExceptionProcessor;
    private readonly IFileUploadService _fileUploadService;

    /// <summary>
    /// Each entry pairs a running task's DatabaseBackupTask with the runtime task executing it;
    /// StopAsync reads it to cancel and wait.
    /// </summary>
    private readonly ConcurrentDictionary<long, DatabaseBackupTaskExecutionContext> _executionData = new();
    /// <summary>
    /// Repository factories are used through ScopeAsync, not a repository held for the object's
    /// lifetime.
    /// </summary>
    private readonly Func<IDataEntityRepository<TaskBase, long>> _taskBaseRepositoryFactory;
    private readonly IUsnFileApiClient _usnFileApiClient;
    private readonly IUsnVersionApiClient _usnVersionApiClient;
    private readonly Func<IDataEntityRepository<UploadTask, long>> _uploadTaskRepositoryFactory;

    private readonly ITaskManager _taskManager;
    private readonly IVersionManagementService _versionManagementService;

    /// <summary>
    /// Not readonly: StopAsync swaps in a new source, and the null-conditional dispose covers the
    /// case where none exists yet.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    public TaskRunner(ILifetimeScope lifetimeScope, IVersionManagementService versionManagementService,
        IFileUploadService fileUploadService, IDataEntityRepository<File, long> fileRepository, ITaskManager taskManager,
        IDatabaseConnector databaseConnector, IDatabaseBackupApiClient databaseBackupApiClient,
        IDatabaseBackupFileApiClient databaseBackupFileApiClient,
        Func<IDataEntityRepository<UploadTask, long>> uploadTaskRepositoryFactory,
        IExceptionProcessor<File> fileExceptionProcessor, IDataEntityRepository<DatabaseBackupTask, long> databaseBackupTaskRepository,
        IUsnFileApiClient usnFileApiClient, IUsnVersionApiClient usnVersionApiClient, Func<IDataEntityRepository<TaskBase, long>> taskBaseRepositoryFactory)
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
        // Keys is a snapshot, and TryGetValue skips any entry removed by a run that finished after
        // the snapshot was taken.
        foreach (var taskId in _executionData.Keys)
            if (_executionData.TryGetValue(taskId, out var taskToCancel))
            {
                await CancelDatabaseBackupTaskAsync(taskToCancel.DatabaseBackupTask);
                // If a task does not finish, the exception stops the loop, so later tasks are not
                // cancelled and the token source is not replaced.
                if (!taskToCancel.RuntimeTask.WaitForFinish()) throw Context.MessageFactory.CreateComponentException(this, $"Unable to cancel database backup task! Task name: {taskToCancel.DatabaseBackupTask.Task.Name}");
            }

        // Disposing and recreating the source means runs started after a stop get a token that is
        // not already cancelled.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public bool ValidateDatabaseBackupPreconditions(out string validationResult)
    {
        // CreateDirectory does nothing if the directory exists; the catch filter reports a failure
        // only when the directory is still missing afterwards.
        try
        {
            Directory.CreateDirectory(Context.Configuration.ClientPolicy.SqlBackupDirectoryPath);
        }
        catch (Exception ex) when (!Directory.Exists(Context.Configuration.ClientPolicy.SqlBackupDirectoryPath))
        {
            validationResult = $"Unable to create sql backup directory: '{ex.Message}'";
            return false;
        }

        // Free space is read from the drive holding the backup directory and compared in bytes
        // with the policy minimum.
        var freeSpace = new DriveInfo(Context.Configuration.ClientPolicy.SqlBackupDirectoryPath).AvailableFreeSpace;
        var minFreeSpace = Context.Configuration.ClientPolicy.MinFreeSpaceForDatabaseBackup;

        // The test is strict, so equal values pass; e.g. 4,000,000,000 available against a
        // 5,000,000,000 minimum fails with both figures in the message.
        if (freeSpace < minFreeSpace)
        {
            validationResult =
                $"No enough free space available: Expected: '{minFreeSpace:N0} bytes', Available: '{freeSpace:N0} bytes'";
            return false;
        }

        validationResult = "OK";
        return true;
    }

    public bool ValidateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask, out string validationResult)
    {
        var taskManager = GetManager(databaseBackupTask);

        if (databaseBackupTask is null || databaseBackupTask.Task is null)
        {
            validationResult =
                $"Task not found! Task Id: {databaseBackupTask?.Task?.Id}, Task Name: {databaseBackupTask?.Task?.Name}";
            return false;
        }

        if (!databaseBackupTask.Task.IsEnabled)
        {
            validationResult =
                $"Disabled tasks can not be run! Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
            return false;
        }

        // A task whose definition is being changed is refused, so a run never uses a half-updated
        // task.
        if (taskManager.IsTaskChanging(databaseBackupTask.Task.Id))
        {
            validationResult = $"Cannot be run while task is changing! Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
            return false;
        }

        // Blocks on the manager's async list and matches on the DatabaseBackupTask Id, not on
        // Task.Id.
        if (taskManager.GetCurrentRunningDatabaseBackupTasksAsync().Result.Any(runningTask =>
            runningTask.Id == databaseBackupTask.Id))
        {
            validationResult = $"The task is already running! Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
            return false;
        }

        // Only Created, Failed, Successful, Cancelled and InProgress are runnable, so finished or
        // failed tasks can be run again; any other status is refused.
        if (databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusCreated.Id
            && databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusFailed.Id
            && databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusSuccessful.Id
            && databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusCancelled.Id
            && databaseBackupTask.StatusType.Id != Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
        {
            validationResult = $"Not an executable database task! Task Status: {databaseBackupTask.StatusType.Name}, Task Id: {databaseBackupTask.Task.Id}, Task Name: {databaseBackupTask.Task.Name}";
            return false;
        }

        validationResult = "OK";
        return true;
    }

    public bool ValidateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem, out string validationResult)
    {
        try
        {
            if (!databaseBackupItem.IsBackupEnabled)
            {
                validationResult = "Backup is not allowed for this database!";
                return false;
            }

            // Loads the file entity when only its id is set; if no record exists, the dangling id
            // is cleared so later steps treat the item as having no backup file.
            if (databaseBackupItem.BackupFileId != null && databaseBackupItem.BackupFile == null)
            {
                var backupFile = _fileRepository.GetAsync(databaseBackupItem.BackupFileId.Value).Result;

                if (backupFile == null)
                {
                    databaseBackupItem.BackupFileId = null;
                }
                else
                {
                    databaseBackupItem.BackupFile = backupFile;
                }
            }

            // An upload task for this file with Progress below 1 is still running, and a new
            // backup then must not replace that file. With no BackupFile the predicate is false
            // for every row, so nothing blocks.
            if (_uploadTaskRepositoryFactory.ScopeAsync(async repository => (await repository.QueryLazyAsync(uploadTask =>
                    databaseBackupItem.BackupFile != null && uploadTask.FileId == databaseBackupItem.BackupFile.Id &&
                    uploadTask.Progress < 1)).ToList()).Result.Any())
            {
                validationResult = "An upload task is in progress for database backup file!";
                return false;
            }

            validationResult = "OK";
            return true;
        }
        catch (Exception exception)
        {
            // Any exception, including one wrapped by .Result, is logged and turned into a false
            // result instead of being thrown.
            validationResult = "An error occurred while validating the database backup item!";
            Logger.LogError(exception, validationResult);

            return false;
        }
    }

    public async Task<IActivityOutput<File>> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
    {
        // The connector writes the backup and returns the resulting file.
        var databaseBackupFile = await _databaseConnector.CreateDatabaseBackupAsync(databaseBackupItem, ct);

        // The delay observes ct, so a cancellation here throws before garbage collection and
        // logging.
        await Task.Delay(TimeSpan.FromMilliseconds(100), ct);

        Context.Runtime.CollectGarbage(true, true);

        // With no DatabaseBackupTask the left side is null, which is not equal to Unknown, so the
        // message is still logged; only a known Unknown server type skips it.
        if (databaseBackupItem.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>() != DatabaseServerType.Unknown)
        {
            Logger.LogDebug("Database backup created: {DbName}", databaseBackupItem.DbName);
        }

        // The file is wrapped as the activity output, which is the form the version step takes its
        // input in.
        return Context.MessageFactory.CreateActivityOutput(this, databaseBackupFile);
    }

    /// <summary>
    /// The request carries the item's BackupFile, which ValidateDatabaseBackupItemAsync can fill
    /// from BackupFileId.
    /// </summary>
    public async Task<IActivityOutput<VersionInfo>> VersionDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
    {
        // The version of the backup file is made by the version management service; its response
        // is the activity output.
        return await _versionManagementService.CreateVersionAsync(Context.MessageFactory.CreateServiceRequest(this, databaseBackupItem.BackupFile), ct);
    }
}
