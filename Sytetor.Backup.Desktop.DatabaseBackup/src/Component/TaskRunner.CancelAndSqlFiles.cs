/*
 * Cancels a database backup task and sends SQL file, version and upload calls to one of two API
 * clients. Cancellation starts from the shared `_executionData` map, which is keyed by task id. A
 * task with no entry there but still marked in progress is set to failed at once. A task with an
 * entry has its execution context cancelled and removed. Its base task record is then set to
 * cancelled, pending uploads of its backup files are cancelled, and a cancelled history entry is
 * written for each unfinished item. Both successful paths end by committing the file repository's
 * journal changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using DatabaseBackupItemInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupItemInfo;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

/// <summary>
/// The task runner manages the execution of all available tasks.
/// It manages <see cref="DatabaseBackupTask"/>s.
/// These tasks include the start and the configuration of the execution,
/// as well as the granular execution of its items.
/// </summary>
public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner
{
    #region Methods

    /// <summary>
    /// Returns true on both successful paths and never returns false. It throws a component
    /// exception when the task has no execution entry and is not in progress, or when its entry
    /// can't be read or removed.
    /// </summary>
    public async Task<bool> CancelDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask)
    {
        // This stuck case must be handled first, because the check just below would otherwise
        // throw for a task with no execution entry.
        if (!_executionData.ContainsKey(databaseBackupTask.Id)
            && databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
        {
            // Task is stucked because of an unexpected case. Cancel directly.
            Logger.LogDebug("Task is stucked. Status will be failed directly.");
            
            // The status object and its id are both set, so the entity stays consistent for the
            // repository update and the API call.
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
            databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
            await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

            // The local repository is updated before the API call, and the journal is committed
            // only after both succeed.
            await _databaseBackupApiClient.UpdateDatabaseBackupTaskAsync(databaseBackupTask);

            await _fileRepository.CommitJournalChangesAsync();

            return true;
        }
        
        if (!_executionData.ContainsKey(databaseBackupTask.Id))
        {
            throw Context.MessageFactory.CreateComponentException(this, "Couldn't cancel database backup task! Task: " + databaseBackupTask.Task.Name + ", Case: Task is not running");
        }

        // If the entry is gone by this point despite the earlier check, the else branch throws
        // instead of continuing.
        if (_executionData.TryGetValue(databaseBackupTask.Id, out var dbtExecCtx))
        {
            // Cancellation is signalled before the entry is removed. If the removal then fails,
            // the exception leaves the task record and items untouched, even though the execution
            // was already told to stop.
            dbtExecCtx.Cancel();

            if (!_executionData.TryRemove(databaseBackupTask.Id, out _))
            {
                throw Context.MessageFactory.CreateComponentException(this, "Unable to remove the execution data for canceled database backup task!");
            }

            // Only MsSqlUSN tasks look up a deferred version task. When the service returns no
            // data, the null-conditional call does nothing.
            if (databaseBackupTask.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)
            {
                // Release the deferred version task if its resources not released when the execution is cancelled
                (await _versionManagementService.GetDeferredVersionTaskAsync(Context.MessageFactory.CreateServiceRequest(this, databaseBackupTask.Id))).Data?.FinishTaskExecution();
            }
        }
        else
        {
            throw Context.MessageFactory.CreateComponentException(this, "Couldn't cancel database backup task! Task: " + databaseBackupTask.Task.Name + ", Case: Couldn't get cancellation data");
        }

        var taskBaseRepository = _taskBaseRepositoryFactory.Invoke();

        // The cancelled status goes on the base task record loaded by TaskId, not on the
        // databaseBackupTask object passed in.
        var task = await taskBaseRepository.GetAsync(databaseBackupTask.TaskId);

        task.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusCancelled.Id;
        task.StatusType = Context.Data.Lookup.DatabaseBackupStatusCancelled;

        await taskBaseRepository.UpdateAsync(task);

        // The list is materialized because it is read twice: for the unfinished-item filter and
        // for collecting backup files.
        var databaseBackupItems = (await _taskManager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).ToList();

        // An item counts as unfinished when its status is neither a finished lookup nor Disabled.
        // For example, an in-progress item is kept, while a completed or disabled item is skipped
        // and gets no history entry.
        var notCompletedDatabaseBackupItems = databaseBackupItems.Where(dbbi => !Context.Data.Lookup.FinishedTaskStatusLookups
                                                                                    .Select(lookup => lookup.Id).Contains(dbbi.StatusTypeId) &&
                                                                                dbbi.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDisabled.Id)
                                                         .ToList();
        

        var dbe = await _fileUploadService.GetSynchronizationListAsync();

        // Backup files are collected from every item, finished ones included, so uploads for any
        // of this task's files are cancelled.
        var databaseBackupFilesOfConcern = databaseBackupItems.Where(dbbi => dbbi.BackupFile != null).Select(dbbi => dbbi.BackupFile).ToList();

        // Synchronization entries are matched to backup files by path. The Where is evaluated
        // lazily during the foreach and scans all collected files for each entry.
        var synchInfosOfConcern = dbe.Data.Where(synchInfo =>
                                                 {
                                                     return databaseBackupFilesOfConcern.Any(file => file.Path == synchInfo.Path);
                                                 });

        // One request object is created, and Reuse sets the file id for each cancelled upload
        // instead of building a new request per file.
        var cancelUploadRequest = Context.MessageFactory.CreateServiceRequest<int>(this, 0, default);

        foreach (var synchInfo in synchInfosOfConcern)
        {
            await _fileUploadService.CancelUploadAsync(cancelUploadRequest.Reuse(synchInfo.FileId));
        }

        // A single history data object is created once and then changed for each item before it is
        // passed on.
        var databaseBackupHistoryData = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(0, DateTime.Now, 0, 0, 0, Context.Data.Lookup.DatabaseBackupStatusCancelled, "Cancelled by user!");

        foreach (var databaseBackupItem in notCompletedDatabaseBackupItems)
        {
            // If an item's status has become a finished lookup, that status is recorded; otherwise
            // the item is recorded as cancelled.
            databaseBackupHistoryData.StatusType = Context.Data.Lookup.FinishedTaskStatusLookups.Select(lookup => lookup.Id).Contains(databaseBackupItem.StatusTypeId)
                                                       ? databaseBackupItem.StatusType
                                                       : Context.Data.Lookup.DatabaseBackupStatusCancelled;

            // For example, an item detected as finished gets the message "Detected as " followed
            // by its status's EnumerationKey. A cancelled item gets "Cancelled by user!".
            databaseBackupHistoryData.Message = databaseBackupHistoryData.StatusType == Context.Data.Lookup.DatabaseBackupStatusCancelled
                                                    ? "Cancelled by user!"
                                                    : "Detected as " + databaseBackupHistoryData.StatusType.EnumerationKey + " in cancellation process.";
            
            // Only the item id, status and message change between iterations; the other fields
            // keep the values set at creation.
            databaseBackupHistoryData.DatabaseBackupItemId = databaseBackupItem.Id;

            await _taskManager.CreateDatabaseBackupItemHistoryAsync(databaseBackupHistoryData);
        }

        // All history entries and the task status update are committed together in this single
        // journal commit.
        await _fileRepository.CommitJournalChangesAsync();

        return true;
    }

    private async Task<FileInfo> CreateSqlFileAsync(File file, DatabaseBackupItem databaseBackupItem)
    {
        // Normal versioning goes to the database backup file client, and any other versioning type
        // goes to the USN file client.
        return file.FileVersioningType == FileVersioningType.Normal
                    ? await _databaseBackupFileApiClient.CreateSqlFileAsync(databaseBackupItem.BackupFile, databaseBackupItem)
                    : await _usnFileApiClient.CreateAsync(databaseBackupItem.BackupFile, databaseBackupItem);
    }

    private async Task<FileInfo> GetSqlFileAsync(File file, DatabaseBackupItemInfo cloudDatabaseBackupItem)
    {
        // CloudFileId must have a value; if it is null, `.Value` throws InvalidOperationException
        // before any client is called.
        return file.FileVersioningType == FileVersioningType.Normal
                   ? await _databaseBackupFileApiClient.GetSqlFileAsync(cloudDatabaseBackupItem.CloudFileId!.Value)
                   : await _usnFileApiClient.GetAsync(cloudDatabaseBackupItem.CloudFileId!.Value);
    }

    private async Task<FileVersionInfo> CreateSqlFileVersionAsync(File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
    {
        // Version creation uses the same routing, with the database backup client for Normal files
        // and the USN version client otherwise.
        return file.FileVersioningType == FileVersioningType.Normal
                   ? await _databaseBackupApiClient.CreateSqlFileVersionAsync(file, databaseBackupFileVersionCreateRequest)
                   : await _usnVersionApiClient.CreateAsync(file, databaseBackupFileVersionCreateRequest);
    }

    private async Task<FileVersionInfo> UpdateSqlFileVersionAsync(File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
    {
        return file.FileVersioningType == FileVersioningType.Normal
                   ? await _databaseBackupApiClient.UpdateSqlFileVersionAsync(file, databaseBackupFileVersionCreateRequest)
                   : await _usnVersionApiClient.UpdateAsync(file, databaseBackupFileVersionCreateRequest);
    }

    private async Task<FileOperationInfo> UploadFileAsync(File file)
    {
        // The upload follows the same rule, so a file's versioning type decides which client
        // handles every call made for it.
        return file.FileVersioningType == FileVersioningType.Normal
                   ? await _databaseBackupFileApiClient.UploadFileAsync(file)
                   : await _usnFileApiClient.UploadFileAsync(file);
    }
    
    private async Task<IList<DatabaseBackupItem>> GetAnotherDatabaseBackupItemsByCloudFileIdAsync(long cloudFileId, long databaseBackupItemId)
    {
        // The result excludes the item with the given id, so it is empty when only that item
        // refers to the cloud file.
        var databaseBackupItemsByCloudFileId = (await _taskManager.GetDatabaseBackupItemsByCloudFileId(cloudFileId)).ToList();

        return databaseBackupItemsByCloudFileId.Where(dbbi => dbbi.Id != databaseBackupItemId).ToList();
    }

    #endregion
}
