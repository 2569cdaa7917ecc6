/*
 * Starts a database backup task after sorting out any earlier execution of the same task id, then
 * runs the backup in the background. An earlier context in _executionData is classified by three
 * flags; clashing cases throw, and the others get a context from the stuck handler. After
 * validation and a connection test, the task and its Task record are saved as in progress. The
 * background run then picks a scenario, dumps the selected databases, versions and may synchronize
 * each dump, and may version the task's extra files as a tree. Catch blocks map cancellation and
 * errors to Terminated or Error statuses.
 */
using System.Collections.Concurrent;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner
{
    /// <summary>
    /// Throws when another execution blocks this one and returns false when a check before the run
    /// fails. Otherwise it returns the test at the end, made just after the background task is
    /// started.
    /// </summary>
    public async Task<bool> RunDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask)
    {
        var manager = GetManager(databaseBackupTask);
        var taskExecutionContext = default(DatabaseBackupTaskExecutionContext);

        // An earlier context for this task id decides below whether the request is refused,
        // treated as stuck, or started fresh.
        if (_executionData.TryGetValue(databaseBackupTask.Id, out var existingTaskExecutionContext))
        {
            // A pending request is refused at once, ahead of the 30-second check and the status
            // reload.
            if (existingTaskExecutionContext.Status == ExecutionStatus.Pending)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"Another execution request is pending for the database backup task: {databaseBackupTask.Task?.Name}");
            }

            // Requests are throttled per task. With StartedAt at 10:00:00, a request at 10:00:20
            // throws and one at 10:00:31 passes on.
            if (existingTaskExecutionContext.StartedAt > DateTime.Now.AddSeconds(-30))
            {
                throw Context.MessageFactory.CreateComponentException(this, $"Another execution was recently requested for the database backup task: {databaseBackupTask.Task?.Name}");
            }

            // The task is reloaded, and both the parameter and the existing context now point at
            // the stored copy, so the flags below read stored statuses.
            databaseBackupTask = await manager.GetDatabaseBackupTaskAsync(databaseBackupTask.Id);
            existingTaskExecutionContext.DatabaseBackupTask = databaseBackupTask;

            // isExecutionRunning is true while the runtime task's status sorts before
            // RanToCompletion, that is, created, waiting or running.
            var isExecutionRunning = existingTaskExecutionContext.RuntimeTask is { Status: < TaskStatus.RanToCompletion };
            var taskInProgress = existingTaskExecutionContext.Status == ExecutionStatus.Inprogress;
            // The AllBackups test sits inside the Any, so with that scenario the flag is true as
            // soon as the lookup list has an entry. An Error status also counts when the earlier
            // execution itself ended in Error.
            var dbVersionsInProgress = Context.Data.Lookup.InProgressTaskStatusLookups.Any(i => 
                    string.Equals(i.Code, databaseBackupTask.StatusTypeCode, StringComparison.OrdinalIgnoreCase) 
                    || (databaseBackupTask.Scenario.AsEnumeration() == BackupTaskScenario.AllBackups))
                || (databaseBackupTask.StatusType.AsEnumeration() == DatabaseBackupStatus.Error && existingTaskExecutionContext.Status == ExecutionStatus.Error);

            // The flags are running, in progress and versions in progress. T,T,T, T,F,T and F,T,T
            // throw, while T,F,F, T,T,F and F,F,T are treated as stuck. F,F,F with an earlier
            // runtime task counts as a finished run. The two combinations left, F,T,F and F,F,F
            // without a runtime task, fall to the final else as a new execution.
            if (isExecutionRunning && taskInProgress && dbVersionsInProgress)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Task is already running!");
            }
            else if (isExecutionRunning && !taskInProgress && !dbVersionsInProgress)
            {
                // Every branch that doesn't throw gets its context from
                // _databaseBackupTaskStuckHandler, passing only a message. The context it returns
                // is the one this run uses from here on.
                taskExecutionContext = await _databaseBackupTaskStuckHandler("Task is stuck! Case: Task execution appears to be in progress, but the database backup task status conflicts with this and there is no ongoing db version uploads");
            }
            else if (isExecutionRunning && taskInProgress && !dbVersionsInProgress)
            {
                taskExecutionContext = await _databaseBackupTaskStuckHandler("Task is stuck! Case: Task execution appears to be in progress, but the database backup task status conflicts with this");
            }
            else if (isExecutionRunning && !taskInProgress && dbVersionsInProgress)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Task is already running! Local versions creation is in progress.");
            }
            else if (!isExecutionRunning && taskInProgress && dbVersionsInProgress)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Task is already running! Waiting for uploads to be finished.");
            }
            else if (!isExecutionRunning && !taskInProgress && dbVersionsInProgress)
            {
                taskExecutionContext = await _databaseBackupTaskStuckHandler("Task is stuck! Case: The database backup task has an inprogress status with no runtime execution nor ongoing uploads");
            }
            else if (existingTaskExecutionContext.RuntimeTask is not null && !isExecutionRunning && !taskInProgress && !dbVersionsInProgress)
            {
                taskExecutionContext = await _databaseBackupTaskStuckHandler("Previous execution was already finished");
            }
            else
            {
                taskExecutionContext = await _databaseBackupTaskStuckHandler("New execution");
            }
        }
        else
        {
            // With no earlier context for this task id, the run starts as a new execution.
            taskExecutionContext = await _databaseBackupTaskStuckHandler("New execution");
        }
        
        Logger.LogDebug("Database backup task validation started. Task: {TaskName}", databaseBackupTask.Task.Name);
        
        try
        {
            // The code is cleared so that only a code set during this attempt, such as the
            // connection error code below, stays on the task.
            databaseBackupTask.StatusTypeCode = null;
    
            if (!ValidateDatabaseBackupPreconditions(out var preconditionsMessage))
            {
                throw Context.MessageFactory.CreateComponentException(this, preconditionsMessage);
            }
        
            if (!ValidateDatabaseBackupTaskAsync(databaseBackupTask, out var message))
            {
                throw Context.MessageFactory.CreateComponentException(this, message);
            }
            
            var testConnection = await _databaseConnector.TestDatabaseConnectionAsync(databaseBackupTask);
    
            if (!testConnection.Success)
            {
                databaseBackupTask.StatusTypeCode = testConnection.ErrorCode;
                
                // The message is appended with a leading space only when it has text. Code "E1",
                // server "srv" and message "timeout" give "[E1] Cannot connect to database server
                // 'srv'. timeout", while a blank message ends at "'srv'.".
                var testConnectionErrorInfo = string.IsNullOrWhiteSpace(testConnection.Message) ? string.Empty : " " + testConnection.Message;
                throw Context.MessageFactory.CreateComponentException(this, $"[{testConnection.ErrorCode}] Cannot connect to database server '{databaseBackupTask.ServerAddress}'.{testConnectionErrorInfo}", testConnection.InnerException);
            }
    
            // The context becomes Running only after every check has passed; a failed check leaves
            // it as the handler returned it.
            taskExecutionContext.ChangeStatus(ExecutionStatus.Running);
    
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusInProgress;
            databaseBackupTask.StatusTypeId = databaseBackupTask.StatusType.Id;
            // The general Task record gets the same in-progress status, and both are saved in one
            // update with includeChildren and includeTask.
            databaseBackupTask.Task.StatusType = databaseBackupTask.StatusType;
            databaseBackupTask.Task.StatusTypeId = databaseBackupTask.Task.StatusType.Id;
            
            await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask, includeChildren: true,
                    includeTask: true);
            // Outdated history is cleared only after the in-progress status is saved; a failure
            // here still counts as a failed start.
            await manager.ClearOutdatedHistory();
        }
        catch (Exception ex)
        {
            // Any failure before the background start ends here with false, and no runtime task is
            // created for this context.
            HandleException(ex, "Database backup task initialization");
            return false;
        }
    
        taskExecutionContext.RuntimeTask = Task.Run(async Task () =>
        {
                try
                {
                    Logger.LogDebug("Database backup operation started for task {TaskName}", databaseBackupTask.Task.Name);
                
                    // The scenario may change below, since Diff can wait and fall back to
                    // FullBackup, so it is kept apart from the task's CurrentScenario.
                    var scenarioTypeToPerform = databaseBackupTask.CurrentScenario;
                    // The list starts with the task's file paths, or its table paths when split
                    // backup is on, and grows by one path per versioned dump. Its count feeds the
                    // progress and the Syncing figure.
                    var versionBaseDatabaseBackupFilePaths = !databaseBackupTask.EnableSplitBackup
                        ? databaseBackupTask.Files.Select(i => i.Path).ToList()
                        : databaseBackupTask.Tables.Select(i => i.Path).ToList();
                
                    // In Diff, a version whose StatusTypeCode is "6" or "8" makes the run wait.
                    // The scenario drops to FullBackup and the task is reloaded every 30 seconds,
                    // up to 360 times (three hours). The first reload that is null, not in Error,
                    // or not coded "8" restores Diff. If every attempt still sees Error with code
                    // "8", the run goes ahead as FullBackup.
                    if (scenarioTypeToPerform.AsEnumeration() == BackupTaskScenario.Diff)
                    {
                        var versionIntegrating = databaseBackupTask.Versions.FirstOrDefault(i => i.StatusTypeCode is "6" or "8");
                        
                        if (versionIntegrating is not null)
                        {
                            Logger.LogDebug("Waiting for current synchronization to be completed before starting the database backup task {TaskName}", databaseBackupTask.Task.Name);
                            scenarioTypeToPerform = BackupTaskScenario.FullBackup;
                            var attemptCount = 0;
    
                            while (attemptCount < 360)
                            {
                                // The delay takes the run's cancellation token, so cancelling
                                // during the wait throws TaskCanceledException into the first
                                // catch below.
                                await Task.Delay(TimeSpan.FromSeconds(30), taskExecutionContext.UltimateCancellationToken);
    
                                var updatedDatabaseBackupTask = await manager.GetDatabaseBackupTaskAsync(databaseBackupTask.Id);
    
                                if (updatedDatabaseBackupTask is null || updatedDatabaseBackupTask.StatusType.AsEnumeration() != DatabaseBackupStatus.Error || updatedDatabaseBackupTask.StatusTypeCode != "8")
                                {
                                    scenarioTypeToPerform = BackupTaskScenario.Diff;
                                    // databaseBackupTask is captured by this lambda, so the fresh
                                    // copy is what the rest of the run, and possibly the method's
                                    // return test, will read.
                                    databaseBackupTask = updatedDatabaseBackupTask ?? databaseBackupTask;
                                    break;
                                }
    
                                attemptCount++;
                            }
                        }
                    }
    
                    // First throws when no compression registration has the task's
                    // CompressionLevelTypeId; that exception ends the run in the general catch
                    // with an Error status.
                    var databaseDatabaseBackupFileCompressor = Context.Configurations.CompressionConfigurationRegistrations.First(i =>  databaseBackupTask.CompressionLevelTypeId == i.CompressionLevelTypeId);
                
                    // Only the listed server types are handled. For any other type the switch does
                    // nothing, so no dump or finish call happens and the run just logs completion.
                    switch (databaseBackupTask.ServerType.AsEnumeration())
                    {
                        case DatabaseServerType.MsSql:
                        case DatabaseServerType.MariaDb:
                        case DatabaseServerType.MySql:
                        case DatabaseServerType.Oracle:
                        case DatabaseServerType.PostgreSql:
                        case DatabaseServerType.Firebird2_5 or DatabaseServerType.Firebird3:
                        {
                            int databaseCount;
                            string[]? selectedDatabaseNames;
                            string[]? selectedIncrementalDatabaseNames;
                            var databaseNames = new List<string>();
                            var sourceDatabaseDatabaseBackupFilePaths = new Dictionary<string, string>();
    
                            // The scenario picks the name lists. Diff dumps the differential names
                            // with no incremental list, and Incremental takes both lists. Split
                            // and full backups take the selected and incremental lists. Only a
                            // non-split full backup sets databaseCount to the number of selected
                            // names.
                            if (scenarioTypeToPerform.AsEnumeration() == BackupTaskScenario.Diff)
                            {
                                databaseCount = 0;
                                selectedDatabaseNames = databaseBackupTask.SelectedDifferentialDatabaseNames;
                                selectedIncrementalDatabaseNames = null;
                            }
                            else if (scenarioTypeToPerform.AsEnumeration() == BackupTaskScenario.Incremental)
                            {
                                databaseCount = 0;
                                selectedDatabaseNames = databaseBackupTask.SelectedDifferentialDatabaseNames;
                                selectedIncrementalDatabaseNames = databaseBackupTask.SelectedIncrementalDatabaseNames;
                            }
                            else if (databaseBackupTask.EnableSplitBackup)
                            {
                                databaseCount = 0;
                                selectedDatabaseNames = databaseBackupTask.SelectedDatabaseNames;
                                selectedIncrementalDatabaseNames = databaseBackupTask.SelectedIncrementalDatabaseNames;
                            }
                            else
                            {
                                databaseCount = databaseBackupTask.SelectedDatabaseNames?.Length ?? 0;
                                selectedDatabaseNames = databaseBackupTask.SelectedDatabaseNames;
                                selectedIncrementalDatabaseNames = databaseBackupTask.SelectedIncrementalDatabaseNames;
                            }
                            
                            // A non-null incremental list takes precedence, so when it is set only
                            // those names are dumped and the selected names are ignored.
                            if (selectedIncrementalDatabaseNames is not null)
                            {
                                foreach (var selectedIncrementalDatabase in selectedIncrementalDatabaseNames)
                                {
                                    databaseNames.Add(selectedIncrementalDatabase);
                                            
                                    // databaseNames gets every name, duplicates included, but each
                                    // name is dumped once: ["a", "a"] gives two names and one
                                    // dump.
                                    if (!sourceDatabaseDatabaseBackupFilePaths.ContainsKey(selectedIncrementalDatabase))
                                    {
                                        // A compressor whose extension is ".none" means a plain
                                        // dump, and any other one dumps and compresses. The type
                                        // passed is the one linked to BackupTask, or TaskRunner
                                        // when none is linked.
                                        sourceDatabaseDatabaseBackupFilePaths[selectedIncrementalDatabase] = databaseDatabaseBackupFileCompressor.DatabaseBackupFileExtension == ".none" 
                                            ? databaseBackupTask.BackupDatabase(selectedIncrementalDatabase, TaskTypeRepository.GetLinkedType(typeof(BackupTask)) ?? typeof(TaskRunner), scenarioTypeToPerform) 
                                            : databaseBackupTask.BackupAndCompressDatabase(selectedIncrementalDatabase, databaseDatabaseBackupFileCompressor, TaskTypeRepository.GetLinkedType(typeof(BackupTask)) ?? typeof(TaskRunner), scenarioTypeToPerform);
                                    }
                                }
                            }
                            else
                            {
                                if (selectedDatabaseNames is null)
                                {
                                    // With no selected names, the whole server is dumped once
                                    // under an empty-string key, and databaseNames stays empty.
                                    sourceDatabaseDatabaseBackupFilePaths.Add(string.Empty, databaseDatabaseBackupFileCompressor.DatabaseBackupFileExtension == ".none" 
                                        ? databaseBackupTask.BackupDatabase(TaskTypeRepository.GetLinkedType(typeof(BackupTask)) ?? typeof(TaskRunner), scenarioTypeToPerform) 
                                        : databaseBackupTask.BackupAndCompressDatabase(databaseDatabaseBackupFileCompressor, TaskTypeRepository.GetLinkedType(typeof(BackupTask)) ?? typeof(TaskRunner), scenarioTypeToPerform));
                                }
                                else
                                {
                                    foreach (var selectedDatabase in selectedDatabaseNames)
                                    {
                                        databaseNames.Add(selectedDatabase);
                                            
                                        if (!sourceDatabaseDatabaseBackupFilePaths.ContainsKey(selectedDatabase))
                                        {
                                            sourceDatabaseDatabaseBackupFilePaths[selectedDatabase] = databaseDatabaseBackupFileCompressor.DatabaseBackupFileExtension == ".none" 
                                                ? databaseBackupTask.BackupDatabase(selectedDatabase, TaskTypeRepository.GetLinkedType(typeof(BackupTask)) ?? typeof(TaskRunner), scenarioTypeToPerform) 
                                                : databaseBackupTask.BackupAndCompressDatabase(selectedDatabase, databaseDatabaseBackupFileCompressor, TaskTypeRepository.GetLinkedType(typeof(BackupTask)) ?? typeof(TaskRunner), scenarioTypeToPerform);
                                        }
                                    }   
                                }
                            }
                            
                            // versioningCount counts dumps whose versioning call succeeded, even
                            // if some of their results failed. failedVersioningCount counts both
                            // partial and whole failures.
                            var versioningCount = 0;
                            var failedVersioningCount = 0;
    
                            foreach (var idbfkvp in sourceDatabaseDatabaseBackupFilePaths)
                            {
                                    var databaseName = idbfkvp.Key;
                                    var sourceDatabaseDatabaseBackupFilePath = idbfkvp.Value;
                                    var versioningInvoked = false;
                                       
                                    // With signatures off, dumps are not versioned and both
                                    // counters stay at 0; only the progress below is updated for
                                    // each dump.
                                    if (Context.Configurations.SignatureConfiguration.EnableSignature) 
                                    {
                                        Logger.LogInformation("Versioning database file is {database}. [Database Count: {databaseCount}]", databaseName, databaseCount + versioningCount + 1);
                                        var result = await _versionManagementService.CreateVersionAsync(sourceDatabaseDatabaseBackupFilePath, databaseBackupTask, taskExecutionContext.BackupSession, scenarioType: scenarioTypeToPerform);
    
                                        versioningInvoked = true;
                                        if (result.IsSuccessful)
                                        {
                                            // The version file path is added as soon as the call
                                            // succeeds, before the individual results are checked.
                                            versionBaseDatabaseBackupFilePaths.Add(result.Data.FilePath);
                                            
                                            if (result.Data.Results.All(i => i.IsSuccessful))
                                            {
                                                Logger.LogInformation("Versioning database file completed. File is {file}. [Database Count: {databaseCount}]", result.Data.FilePath, databaseCount + versioningCount + 1);
                                                // The context's Version is replaced by each fully
                                                // successful dump, so after the loop it holds the
                                                // last one.
                                                taskExecutionContext.Version = Context.ObjectFactory.CreateVersion(result.Data);
    
                                                if (Context.Configurations.SignatureConfiguration.EnableSynchronization)
                                                {
                                                    String logMessage;
                                                    // Only these versioning types are synchronized; for
                                                    // any other type the version is logged as needing no
                                                    // sync.
                                                    if (result.Data.Results.Any(i => i.FileVersioningType.AsEnumeration() is FileVersioningType.SignatureCreated or FileVersioningType.Snapshot
                                                                                          or FileVersioningType.BlockDifference or FileVersioningType.BlockMerge
                                                                                          or FileVersioningType.SignatureMerge or FileVersioningType.MergeSnapshot))
                                                    {
                                                        // The sync record is built from the first result's
                                                        // file, with its signature and snapshot when
                                                        // present; VersionFile is left null.
                                                        var databaseFile = result.Data.Results.First().File;
                                                        var file = new File
                                                        {
                                                            Path = databaseFile.Path,
                                                            Signature = databaseFile.SignatureVersion?.SignatureVersion.Signature,
                                                            VersionSnapshot = databaseFile.SignatureVersion?.Snapshot,
                                                            VersionFile = null
                                                        };
                                                        
                                                        // The with-expression copies the context's version
                                                        // with the version file path, leaving the stored
                                                        // Version unchanged.
                                                        var databaseVersion = taskExecutionContext.Version with { Path = result.Data.FilePath };
                                                        
                                                        logMessage = $"Synchronizing db version.File: {file.Path}";
                                                        Logger.LogInformation("{logMessage}", logMessage);
                                            
                                                        var synchronizationResult = await SynchronizeDatabaseBackupAsync(file, databaseVersion);
                                            
                                                        if (synchronizationResult.IsSuccessful)
                                                        {
                                                            logMessage = $"Synchronizing db version completed. File is {file.Path}.";
                                                            Logger.LogInformation("{logMessage}", logMessage);
                                                        }
                                                        else
                                                        {
                                                            Logger.LogInformation("Synchronizing db version failed. File {file} error is {message}.", file.Path, synchronizationResult.Exception.GetDetailedMessage());
                                                            
                                                            (taskExecutionContext.SynchronizationErrors ??= new List<string>()).Add(file.Path);
    
                                                            // A sync failure records the file path and moves a
                                                            // context already in Error to Finished, and the loop
                                                            // goes on with the next dump.
                                                            if (taskExecutionContext.Status == ExecutionStatus.Error)
                                                            {
                                                                taskExecutionContext.ChangeStatus(ExecutionStatus.Finished);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Logger.LogInformation("No need to synchronize version of file {file}.", result.Data.FilePath);
                                                    }
                                                }
                                                else
                                                {
                                                    Logger.LogInformation("Synchronization is not enabled. Skipping sync of {file}.", result.Data.FilePath);
                                                }
                                            }
                                            else
                                            {
                                                // When some results failed, the version file path is
                                                // recorded as a versioning error and counted as
                                                // failed, yet versioningCount is still incremented
                                                // below.
                                                Logger.LogInformation("Versioning database file failed. File: {file}.", result.Data.FilePath);
                                                
                                                (taskExecutionContext.VersioningErrors ??= new List<string>()).Add(result.Data.FilePath);
                                                failedVersioningCount++;
                                            }
    
                                            versioningCount++;
                                        }
                                        else
                                        {
                                            // When the versioning call itself failed, the source
                                            // dump path is recorded and counted as failed, and
                                            // versioningCount is not incremented.
                                            Logger.LogInformation(result.Exception, "Versioning database file failed. File: {file}.", sourceDatabaseDatabaseBackupFilePath);
                                            (taskExecutionContext.VersioningErrors ??= new List<string>()).Add(sourceDatabaseDatabaseBackupFilePath);
                                            failedVersioningCount++;
                                        }
                                    }
    
                                    // Half of the progress comes from the database names and half
                                    // from the version paths, each scaled by the number of dumps.
                                    // A non-split full backup of ["a", "b"] with no task files
                                    // gives 2*50/2 = 50 plus 1*50/2 = 25. That is 75 after the
                                    // first dump is versioned and 100 after the second. Integer
                                    // division truncates each half.
                                    var databaseCountDatabaseBackupProgressInPercentage = (!databaseBackupTask.EnableSplitBackup ? databaseNames!.Count : databaseCount) * 50 / sourceDatabaseDatabaseBackupFilePaths.Count;
                                    var databaseBackupFilePathsProgressInPercentage = versionBaseDatabaseBackupFilePaths.Count * 50 / sourceDatabaseDatabaseBackupFilePaths.Count;
                                    var progressInPercentage = databaseNames is not null ? (databaseCountDatabaseBackupProgressInPercentage) + databaseBackupFilePathsProgressInPercentage : 0;
                                    // Completed is the number of names dumped minus the selected
                                    // count, which is 0 for a full backup of exactly the selected
                                    // names.
                                    var completedBackupCountDatabaseFileCount = databaseNames!.Count - (databaseBackupTask.SelectedDatabaseNames?.Length ?? 0);
                                    // With every name dumped once, skippedFileInPercentage is 100
                                    // and the versioning figure equals versioningCount; with ["a",
                                    // "a"] and one dump it is 200, doubling that figure.
                                    // Successful subtracts failures, so one partly failed dump
                                    // gives 1 - 1 = 0.
                                    var skippedFileInPercentage = databaseNames.Count * 100 / sourceDatabaseDatabaseBackupFilePaths.Count;
                                    var versioningCountDatabaseFileCountInPercentage = versioningCount * skippedFileInPercentage / 100;
                                    var successfulVersioningCount = versioningCountDatabaseFileCountInPercentage - failedVersioningCount;
    
                                    taskExecutionContext.SetProgress(progressInPercentage);
                                    taskExecutionContext.SetInform(
                                        $"Databases: {databaseCount + versioningCount}, Completed: {completedBackupCountDatabaseFileCount}, Versioning: {versioningCountDatabaseFileCountInPercentage}, Successful: {successfulVersioningCount}, Failed: {failedVersioningCount}, Syncing: {versionBaseDatabaseBackupFilePaths.Count}");
                                }
    
                                // The task's extra files are versioned as one tree after the dumps
                                // are done, and only when EnableTalvoVelup is set and Files is not
                                // null.
                                if (databaseBackupTask.EnableTalvoVelup && databaseBackupTask.Files is not null)
                                {
                                    ISet<string> backupTalvoVelupTaskFileRootFilePathMap;
                                    if (scenarioTypeToPerform.AsEnumeration() == BackupTaskScenario.Incremental)
                                    {
                                        // In Incremental, the set stored for this task id is
                                        // reused. It is extended in place with every directory and
                                        // file under each incremental database's temp directory.
                                        backupTalvoVelupTaskFileRootFilePathMap = Context.Data.Collection.BackupTalvoVelupTaskFileRootFilePathMaps[databaseBackupTask.Id];
                                        
                                        foreach (var selectedDatabase in databaseBackupTask.SelectedIncrementalDatabaseNames ?? ArraySegment<string>.Empty)
                                        {
                                            var directoryPath = GetTempDirectoryPath(Context, selectedDatabase);
                                            
                                            if (System.IO.Directory.Exists(directoryPath))
                                            {
                                                foreach (var directory in System.IO.Directory.EnumerateDirectories(directoryPath, "*", SearchOption.AllDirectories))
                                                {
                                                    backupTalvoVelupTaskFileRootFilePathMap.Add(directory);
                                                }
                            
                                                foreach (var file in System.IO.Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
                                                {
                                                    backupTalvoVelupTaskFileRootFilePathMap.Add(file);
                                                }
                                            }
                                            else
                                            {
                                                // A missing temp directory for one incremental
                                                // database only logs a warning; the other databases
                                                // are still added.
                                                Logger.LogWarning("Temporary directory does not exist: {DirectoryPath}", directoryPath);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise a new set is built from the task's temp
                                        // directory using Context.PathComparer: directory paths
                                        // with "/" appended, then file paths. A missing directory
                                        // gives an empty set and a warning.
                                        var directoryPath = GetTempDirectoryPath(Context);
                                        
                                        if (System.IO.Directory.Exists(directoryPath))
                                        {
                                            backupTalvoVelupTaskFileRootFilePathMap = System.IO.Directory.EnumerateDirectories(directoryPath, "*", SearchOption.AllDirectories).Select(i => i + "/").ToHashSet(Context.PathComparer);
    
                                            foreach (var file in System.IO.Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
                                            {
                                                ((ISet<string>)backupTalvoVelupTaskFileRootFilePathMap).Add(file);
                                            }
                                        }
                                        else
                                        {
                                            backupTalvoVelupTaskFileRootFilePathMap = new HashSet<string>(Context.PathComparer);
                                            Logger.LogWarning("Temporary directory does not exist: {DirectoryPath}", directoryPath);
                                        }
                                    }
    
                                    // The root node carries the path set, and each task file
                                    // becomes a child node keyed by its path. ToDictionary throws
                                    // on two paths that are equal under the comparer, which lands
                                    // in the general catch.
                                    var backupFilesTreeNode = new FileTreeNode { BackupTalvoVelupTaskFileRootFilePathMap = backupTalvoVelupTaskFileRootFilePathMap };
                                    
                                    var backupFileNodeLookup = databaseBackupTask.Files.ToDictionary(i => i.Path, i => backupFilesTreeNode.CreateChild(i.Path, Context.PathComparer), Context.PathComparer);
                                    var bft = await _versionManagementService.CreateVersionAsync(backupFilesTreeNode, databaseBackupTask, taskExecutionContext.BackupSession,
                                        scenarioTemporaryDirectoryCleanupDelayAsync: id =>
                                        {
                                            GetManager(databaseBackupTask).RemoveBackupTalvoVelupTaskFileRootFilePathMapAsync(id, databaseBackupTask.Id);
                                            return Task.CompletedTask;
                                        });
                                    if (bft.IsSuccessful)
                                    {
                                        foreach (var backupFileNodeLookupFile in backupFileNodeLookup)
                                        {
                                            // After a successful call, each node's EntityPath
                                            // joins the list of version paths.
                                            versionBaseDatabaseBackupFilePaths.Add(backupFileNodeLookupFile.Value.EntityPath);
                                        }
    
                                        // If any result succeeded, only the successful ones are
                                        // handled here; if none did, failures are recorded in the
                                        // else below.
                                        if (bft.Data.Results.Any(i => i.IsSuccessful))
                                        {
                                            foreach (var fileVersioningInfo in bft.Data.Results.Where(i => i.IsSuccessful))
                                            {
                                                // A result for the task's own FilePath covers all of
                                                // the task's files. Any other result looks up its
                                                // node by SourceEntityPath, and the dictionary
                                                // indexer throws when the path isn't a key. Results
                                                // with no files are skipped.
                                                var talvoVelupFiles = fileVersioningInfo.SourceEntityPath == databaseBackupTask.FilePath ? databaseBackupTask.Files : backupFileNodeLookup[fileVersioningInfo.SourceEntityPath!].Files.ToList();
                                                if (talvoVelupFiles.Count <= 0)
                                                {
                                                    continue;
                                                }
    
                                                // Version is overwritten for each handled result, so
                                                // it ends as the last one.
                                                taskExecutionContext.Version = Context.ObjectFactory.CreateVersion(fileVersioningInfo);
    
                                                if (Context.Configurations.SignatureConfiguration.EnableSignature)
                                                {
                                                    // The result's version is synchronized once, not once per file of its node.
                                                    foreach (var talvoVelupFile in talvoVelupFiles.Take(1))
                                                    {
                                                        String logMessage;
                                        
                                                        // Sync runs only for one of these versioning types,
                                                        // on a changed file, with synchronization enabled.
                                                        // The is-pattern is tested first, then the two &&
                                                        // conditions after it.
                                                        if (fileVersioningInfo.FileVersioningType.AsEnumeration() is FileVersioningType.SignatureCreated or FileVersioningType.Snapshot
                                                                                                                or FileVersioningType.BlockDifference or FileVersioningType.BlockMerge
                                                                                                                or FileVersioningType.SignatureMerge or FileVersioningType.MergeSnapshot
                                                            && fileVersioningInfo.File.IsChanged && Context.Configurations.SignatureConfiguration.EnableSynchronization)
                                                        {
                                                            var file = new File
                                                            {
                                                                Path = fileVersioningInfo.File.Path,
                                                                Signature = fileVersioningInfo.File.SignatureVersion?.SignatureVersion.Signature,
                                                                VersionSnapshot = fileVersioningInfo.File.SignatureVersion?.Snapshot,
                                                                VersionFile = null
                                                            };
    
                                                            var version = taskExecutionContext.Version with { Path = fileVersioningInfo.FilePath };
                                                            // The count in parentheses is the database name
                                                            // count, or databaseCount when names are null, plus
                                                            // versioningCount from the dump phase.
                                                            logMessage = $"Synchronizing file version. [Total file count: {talvoVelupFiles.Count} ({((databaseNames?.Count ?? databaseCount) + versioningCount)})] File: {file.Path}";
                                                            Logger.LogInformation("{logMessage}", logMessage);
                                            
                                                            var synchronizationResult = await SynchronizeDatabaseBackupAsync(file, version);
                                            
                                                            if (synchronizationResult.IsSuccessful)
                                                            {
                                                                logMessage = $"Synchronizing file version completed. [Total file count: {talvoVelupFiles.Count} ({((databaseNames?.Count ?? databaseCount) + versioningCount)})] File is {fileVersioningInfo.FilePath}.";
                                                                Logger.LogInformation("{logMessage}", logMessage);
                                                            }
                                                            else
                                                            {
                                                                Logger.LogInformation("Synchronizing file version failed. [Total file count: {talvoVelupFilesCount} ({databaseNamesCountOrDatabaseCount})] File: {file} error is {message}.",talvoVelupFiles.Count, (databaseNames?.Count ?? databaseCount) + versioningCount, file.Path, synchronizationResult.Exception.GetDetailedMessage());
    
                                                                // A failed sync marks every file of the node as a
                                                                // sync error, each joined onto the temp directory
                                                                // path, not only the file whose version was synced.
                                                                foreach (var backupTalvoVelupFile in talvoVelupFiles)
                                                                {
                                                                    (taskExecutionContext.SynchronizationErrors ??= new List<string>()).Add(Path.Join(GetTempDirectoryPath(Context), backupTalvoVelupFile.Path));
                                                                }
                                                                
                                                                if (taskExecutionContext.Status == ExecutionStatus.Error)
                                                                {
                                                                    taskExecutionContext.ChangeStatus(ExecutionStatus.Finished);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Logger.LogInformation("No need to synchronization version of file {file}.", fileVersioningInfo.FilePath);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    Logger.LogInformation("Versioning file is not enabled. Skipping file signature of {file}.", fileVersioningInfo.FilePath);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no successful result, each failed result and
                                            // then every node are recorded, so one failed result
                                            // and two nodes add 3 to failedVersioningCount.
                                            foreach (var fileVersioningInfo in bft.Data.Results.Where(i => i.IsFailure))
                                            {
                                                (taskExecutionContext.VersioningErrors ??= new List<string>()).Add(fileVersioningInfo.FilePath);
                                                failedVersioningCount++;
                                            }
    
                                            foreach (var talvoVelupFile in backupFileNodeLookup.Values)
                                            {
                                                (taskExecutionContext.VersioningErrors ??= new List<string>()).Add(talvoVelupFile.EntityPath);
                                                failedVersioningCount++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A failed CreateVersionAsync call records every task file
                                        // path as a versioning error.
                                        foreach (var talvoVelupFile in databaseBackupTask.Files)
                                        {
                                            (taskExecutionContext.VersioningErrors ??= new List<string>()).Add(talvoVelupFile.Path);
                                            failedVersioningCount++;
                                        }
                                    }
                                }
    
                                // Finishing runs here only after the dump and file phases end
                                // normally; the error path calls it from its own catch.
                                await FinishDatabaseBackupTaskExecutionAsync(databaseBackupTask);
                                
                            break;
                        }
                    }
                    
                    Logger.LogDebug("Database backup operation completed for task {TaskName}", databaseBackupTask.Task.Name);
                }
                catch (TaskCanceledException)
                {
                    Logger.LogDebug("Database backup operation canceled for task {TaskName}", databaseBackupTask.Task.Name);
                    if (taskExecutionContext.Status == ExecutionStatus.Running)
                    {
                        taskExecutionContext.ChangeStatus(ExecutionStatus.Terminated);
                    }
    
                    databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusTerminated;
                    databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusTerminated.Id;
                    
                    await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask);
                    
                    throw;
                }
                catch (Exception ex) when (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                {
                    Logger.LogInformation(ex, "Database backup operation canceled with an error for task {TaskName}", databaseBackupTask.Task.Name);
                    if (taskExecutionContext?.Status == ExecutionStatus.Running)
                    {
                        taskExecutionContext?.ChangeStatus(ExecutionStatus.Terminated);
                    }
        
                    databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusTerminated;
                    databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusTerminated.Id;
    
                    await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask);
                }
                catch (Exception ex)
                {
                    Logger.LogInformation(ex, "Database backup operation ended with an error for task {TaskName}", databaseBackupTask.Task.Name);
                    if (taskExecutionContext.Status == ExecutionStatus.Running)
                    {
                        taskExecutionContext.ChangeStatus(ExecutionStatus.Error);
                    }
        
                    databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusError;
                    databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusError.Id;
                    databaseBackupTask.StatusTypeCode = null;
                    
                    await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask);
                    
                    await FinishDatabaseBackupTaskExecutionAsync(databaseBackupTask);
                    
                    throw;
                }
        }, taskExecutionContext.UltimateCancellationToken);
    
        // This is read right after Task.Run, so the background run may not have started yet. The
        // result is true when the task's status is still InProgress and the runtime task is
        // neither Canceled nor Faulted; statuses from Created up to RanToCompletion pass.
        return databaseBackupTask.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id && taskExecutionContext.RuntimeTask.Status is >= TaskStatus.Created and < TaskStatus.Canceled;
    }
}
