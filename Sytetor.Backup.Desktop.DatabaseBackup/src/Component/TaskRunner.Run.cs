/*
 * Starts one database backup run per task id. It checks for a still-active run, registers a
 * per-run execution context with its own cancellation, validates the task and the server
 * connection, marks the task in progress, and hands the enabled items to a background task. That
 * task backs up the items one at a time, writes each item's status and a history row, then asks
 * the manager to settle the task's overall status. A continuation finishes the execution when the
 * background work ends without cancellation. _executionData, keyed by task id, is the state shared
 * between runs.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner
{
    /// <summary>
    /// Throws when a run of the task is still active, returns false when the checks before the run
    /// fail, and otherwise starts the backup of each enabled database in the background: dump,
    /// version, upload, history, then the task's overall status.
    /// </summary>
    public async Task<bool> RunDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask)
    {
        var manager = GetManager(databaseBackupTask);

        // A run counts as active while its RuntimeTask status sorts before RanToCompletion, that
        // is, created, waiting or running. A run that completed, was cancelled or faulted can be
        // replaced by a new one.
        if (_executionData.TryGetValue(databaseBackupTask.Id, out var existingTaskExecutionContext)
            && existingTaskExecutionContext.RuntimeTask is { Status: < TaskStatus.RanToCompletion })
        {
            throw Context.MessageFactory.CreateComponentException(this, "Task is already running!");
        }

        // The shared source is created once and kept. Each run links its own source to it, so
        // cancelling the shared token stops every run, while one run's Cancellation can be
        // cancelled alone.
        _cancellationTokenSource ??= new CancellationTokenSource();
        var taskExecutionContext = new DatabaseBackupTaskExecutionContext
        {
            TaskId = databaseBackupTask.Id,
            DatabaseBackupTask = databaseBackupTask,
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token)
        };
        taskExecutionContext.UltimateCancellationToken = taskExecutionContext.Cancellation.Token;
        // The context is stored before the checks. The catch below removes it again, so a start
        // that fails leaves no entry for the task id.
        _executionData[databaseBackupTask.Id] = taskExecutionContext;

        List<DatabaseBackupItem> databasesToBackup;

        try
        {
            // Each failed check throws into the catch below, which turns it into a false return;
            // the first failure wins and the later checks don't run.
            if (!ValidateDatabaseBackupPreconditions(out var preconditionsMessage))
                throw Context.MessageFactory.CreateComponentException(this, preconditionsMessage);

            if (!ValidateDatabaseBackupTaskAsync(databaseBackupTask, out var message))
                throw Context.MessageFactory.CreateComponentException(this, message);

            var testConnection = await _databaseConnector.TestDatabaseConnectionAsync(Context.ObjectFactory.CreateDatabaseConnectionInfo(
                databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>(), databaseBackupTask.ServerAddress,
                databaseBackupTask.UserName, databaseBackupTask.Password, databaseBackupTask.DatabaseFilePath));

            if (!testConnection.Success)
                throw Context.MessageFactory.CreateComponentException(this, $"[{testConnection.ErrorCode}] Cannot connect to database server '{databaseBackupTask.ServerAddress}'. {testConnection.Message}", testConnection.InnerException);

            // Only enabled items are backed up and counted. With three items of which one is
            // disabled, the run covers two and CompletedAndTotal starts at "0/2".
            databasesToBackup = (await manager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).Where(item => item.IsBackupEnabled).ToList();

            if (!databasesToBackup.Any())
                throw Context.MessageFactory.CreateComponentException(this, "No database to backup!");

            if (!await manager.PrepareDatabaseBackupItemsAsync(databasesToBackup))
                throw Context.MessageFactory.CreateComponentException(this, "Preparing database backup items failed!");

            taskExecutionContext.ChangeStatus(ExecutionStatus.InProgress);

            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusInProgress;
            databaseBackupTask.StatusTypeId = databaseBackupTask.StatusType.Id;
            databaseBackupTask.CompletedAndTotal = $"0/{databasesToBackup.Count}";
            // The in-progress status and the 0/n count are saved before any background work.
            // Outdated history is cleared only once every check has passed.
            await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask, false, true);
            await manager.ClearOutdatedHistory();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Database backup task initialization failed. Task: {TaskName}", databaseBackupTask.Task?.Name);
            taskExecutionContext.Exception = ex;
            taskExecutionContext.ChangeStatus(ExecutionStatus.Failed);
            _executionData.TryRemove(databaseBackupTask.Id, out _);
            return false;
        }

        var ct = taskExecutionContext.UltimateCancellationToken;

        // Because ct is passed to Task.Run, a token cancelled before the task starts leaves it
        // Canceled without running the loop.
        taskExecutionContext.RuntimeTask = Task.Run(async Task () =>
        {
            var completed = 0;

            foreach (var databaseBackupItem in databasesToBackup)
            {
                // Cancellation is checked only between items. An item already running stops
                // through the ct passed into its backup, versioning and sync steps.
                if (ct.IsCancellationRequested)
                    break;

                var startTime = DateTime.Now;
                long length = 0;

                try
                {
                    if (!ValidateDatabaseBackupItemAsync(databaseBackupItem, out var itemMessage))
                        throw Context.MessageFactory.CreateComponentException(this, itemMessage);

                    databaseBackupItem.DatabaseBackupTask ??= databaseBackupTask;

                    // ThrowIfFailedOrNull turns a failed or empty result into an exception, so a
                    // failing step ends this item in the catch below while the loop moves on to
                    // the next item.
                    var backupFile = (await CreateDatabaseBackupAsync(databaseBackupItem, ct)).ThrowIfFailedOrNull();
                    databaseBackupItem.BackupFile = backupFile;
                    databaseBackupItem.BackupFileId = backupFile.Id;
                    length = backupFile.Length;

                    var version = (await VersionDatabaseBackupAsync(databaseBackupItem, ct)).ThrowIfFailedOrNull();

                    // The cloud keeps the dump as the item's SQL file with a version per run; the upload goes to that version.
                    if (backupFile.CloudId == null)
                    {
                        // The cloud file id is saved on the local file record, so later runs skip
                        // creation and only add a version.
                        backupFile.CloudId = (await CreateSqlFileAsync(backupFile, databaseBackupItem)).Id;
                        await _fileRepository.UpdateAsync(backupFile);
                    }
                    await CreateSqlFileVersionAsync(backupFile, new DatabaseBackupFileVersionCreateRequest
                    {
                        FileId = backupFile.CloudId, Name = backupFile.Name, Path = backupFile.Path,
                        Length = version.VersionLength, RealLength = version.RealLength, VersionType = version.VersionType.ToString()
                    });

                    (await SynchronizeDatabaseBackupAsync(backupFile, version, ct)).ThrowIfFailedOrNull();

                    databaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusSuccessful;
                    databaseBackupItem.LastErrorMessage = string.Empty;
                    completed++;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Database backup failed. Database: {DbName}", databaseBackupItem.DbName);

                    // An exception thrown while cancellation is requested marks the item Cancelled
                    // rather than Failed.
                    databaseBackupItem.StatusType = ct.IsCancellationRequested
                        ? Context.Data.Lookup.DatabaseBackupStatusCancelled
                        : Context.Data.Lookup.DatabaseBackupStatusFailed;
                    databaseBackupItem.LastErrorMessage = ex.Message;
                }

                // These updates and the history row below run for every item, successful or not,
                // so each attempt leaves one history entry.
                databaseBackupItem.StatusTypeId = databaseBackupItem.StatusType.Id;
                databaseBackupItem.StatusDate = DateTime.Now;
                databaseBackupItem.LastExecutionTime = startTime;
                await manager.UpdateDatabaseBackupItemAsync(databaseBackupItem);

                // DurationInSeconds truncates, so a 2.9-second backup is stored as 2. Length stays
                // 0 when the item failed before a dump file was made.
                await manager.CreateDatabaseBackupItemHistoryAsync(new DatabaseBackupItemHistoryCreateRequestData
                {
                    DatabaseBackupItemId = databaseBackupItem.Id,
                    StartTime = startTime,
                    DurationInSeconds = (long)(DateTime.Now - startTime).TotalSeconds,
                    Length = length,
                    StatusType = databaseBackupItem.StatusType,
                    Progress = 1,
                    Message = databaseBackupItem.LastErrorMessage
                });

                // completed counts only successful items, so with two of three done the task shows
                // "2/3". The value is set on the task object and is not saved by this loop.
                databaseBackupTask.CompletedAndTotal = $"{completed}/{databasesToBackup.Count}";
            }

            await manager.CheckOverallTaskStatusAsync(databaseBackupTask.Id);
        }, ct);

        // The execution is finished once its task has ended (finishing waits for that task); a cancelled one is
        // finished by the cancel.
        _ = taskExecutionContext.RuntimeTask.ContinueWith(async _ =>
        {
            if (!ct.IsCancellationRequested)
                await FinishDatabaseBackupTaskExecutionAsync(await manager.GetDatabaseBackupTaskAsync(databaseBackupTask.Id) ?? databaseBackupTask);
        });

        // true only means the background run was started, not that any database was backed up.
        return true;
    }
}
