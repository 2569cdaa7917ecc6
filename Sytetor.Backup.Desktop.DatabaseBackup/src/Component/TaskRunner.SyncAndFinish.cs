/*
 * Uploads a database backup file and announces the new version, lists the backup tasks that are
 * running, and ends a task's execution. Running tasks are tracked in _executionData by task id;
 * finishing a task reloads it, sets the final execution status, removes and disposes its runtime
 * data, and for MsSqlUSN server tasks also ends the deferred version task. Task loading goes
 * through a manager chosen by server type. File journal changes are committed at the end of every
 * finish call.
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
    public async Task<IActivityOutput<bool>> SynchronizeDatabaseBackupAsync(File databaseBackupFile,
        VersionInfo version, CancellationToken ct = default)
    {
        // The upload's operation id ties the version-ready event to this upload.
        var operationInfoResult = await UploadFileAsync(databaseBackupFile);

        // The event factory is reached by casting the version management service to IComponent and
        // using its context.
        var versionEventFactory = ((IComponent<IVersionManagementContext>)_versionManagementService).Context.EventFactory;
        // File content versions pass their path, hash, lengths and signature path one by one,
        // while other content types pass the whole version object.
        var versionReadyEvent = version.ContentType == VersionContentType.File
            ? versionEventFactory.CreateVersionReadyEvent(operationInfoResult.OperationId,
                databaseBackupFile, version.VersionType,
                version.VersionPath, version.VersionHash, version.VersionLength, version.RealLength,
                version.SignaturePath, ct: ct)
            : versionEventFactory.CreateVersionReadyEvent(operationInfoResult.OperationId, version,
                databaseBackupFile, ct: ct);

        Exception? publishException = null;
        // Publish failures arrive through the callback, so the exception is kept in a local for
        // the retry loop to check.
        await Context.Publisher.PublishAsync(versionReadyEvent, versionReadyEvent.Topic, exception =>
        {
            publishException = exception;
        });
        var retryNumber = 0;
        
        // There is one first attempt and at most four retries, so five attempts in all. For
        // example, after the fourth retry retryNumber becomes 5 and the loop stops.
        while (publishException is not null && ++retryNumber < 5)
        {
            Logger.LogDebug("Retrying failed publication of version ready event in 3 seconds.. {RetryNumber}/5 File data: {File}", retryNumber, versionReadyEvent.File.ToString());
            // This is cleared before each retry so that only the latest attempt's failure is kept.
            publishException = null;
            
            await Task.Delay(TimeSpan.FromSeconds(3));
            await Context.Publisher.PublishAsync(versionReadyEvent, versionReadyEvent.Topic, exception =>
            {
                publishException = exception;
            });
        }
        
        // If the last attempt still failed, its exception goes to ThrowIfNotNull with the file in
        // the message.
        publishException.ThrowIfNotNull($"Database version created couldn't sent for synchronization! File: {versionReadyEvent.File}");

        return Context.MessageFactory.CreateActivityOutput(this, true);
    }

    /// <summary>
    /// This is a lazy iterator, so it yields the tasks of the execution contexts present at the
    /// time it is enumerated.
    /// </summary>
    public IEnumerable<DatabaseBackupTask> GetRunningDatabaseBackupTasks()
    {
        foreach (var executionContext in _executionData.Values)
        {
            yield return executionContext.DatabaseBackupTask;
        }
    }

    /// <summary>
    /// MsSqlUSN server tasks resolve a USNTaskManager from the service scope on each call, and all
    /// other tasks share _taskManager.
    /// </summary>
    private ITaskManager GetManager(DatabaseBackupTask databaseBackupTask)
    {
        if (databaseBackupTask.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)
        {
            return Context.Services.ServiceScope.Resolve<USNTaskManager>();
        }
        
        return _taskManager;
    }

    
    public async Task FinishDatabaseBackupTaskExecutionAsync(DatabaseBackupTask databaseBackupTask)
    {
        var manager = GetManager(databaseBackupTask);

        // If the entry is gone between ContainsKey and TryGetValue, the status update is skipped,
        // but removal is still tried.
        if (_executionData.ContainsKey(databaseBackupTask.Id))
        {            
            if (_executionData.TryGetValue(databaseBackupTask.Id, out var existingExecutionContext))
            {                
                var taskExecutionContext = existingExecutionContext;
                // The task is reloaded so the context holds its current stored state, while the
                // status below still uses the instance passed in.
                var updatedDatabaseBackupTask = await manager.GetDatabaseBackupTaskAsync(databaseBackupTask.Id);
                taskExecutionContext.DatabaseBackupTask = updatedDatabaseBackupTask;
                Logger.LogDebug("Finishing database task execution: {existingExecutionContext}", existingExecutionContext.ToString());
                // The execution status comes from the status of the instance passed in, not the
                // one just reloaded. Successful and Cancelled keep their names, and anything
                // else is Failed.
                existingExecutionContext.ChangeStatus(databaseBackupTask.StatusType.AsEnumeration<DatabaseBackupStatus>() switch
                {
                    DatabaseBackupStatus.Successful => ExecutionStatus.Successful,
                    DatabaseBackupStatus.Cancelled => ExecutionStatus.Cancelled,
                    _ => ExecutionStatus.Failed,
                });
            }
            
            // Removal disposes the runtime task only for the caller that actually took the entry
            // out.
            if (_executionData.TryRemove(databaseBackupTask.Id, out var endedExecutionContext))
            {
                Logger.LogDebug("Removing database task execution runtime data: {EndedExecutionContext}", endedExecutionContext.ToString());
                endedExecutionContext.DisposeRuntimeTask();
                
                // For USN tasks, the deferred version task is finished only if the service returns
                // one, because a null Data is skipped.
                if (databaseBackupTask.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)
                {
                    (await _versionManagementService.GetDeferredVersionTaskAsync(Context.MessageFactory.CreateServiceRequest(this, databaseBackupTask.Id)))
                        .Data?.FinishTaskExecution();
                }
            }
            else
            {
                Logger.LogWarning("Unable to remove database task execution runtime data: {EndedExecutionContext}", endedExecutionContext?.ToString());
            }
        }
        else
        {
            Logger.LogDebug("No task execution data exists, no finish action needed for the database backup task: {TaskName}", databaseBackupTask.Task.Name);
        }

        // This runs on every path, including when no execution data existed.
        await _fileRepository.CommitJournalChangesAsync();
    }
}
