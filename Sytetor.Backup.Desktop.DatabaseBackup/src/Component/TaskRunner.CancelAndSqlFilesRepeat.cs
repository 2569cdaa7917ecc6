/*
 * Cancels a running database backup task and sends SQL file and version calls to one of two API
 * client sets, chosen by the file's versioning type. During cancellation, a task that shows as in
 * progress but has no execution data is marked failed and reported right away. Otherwise the
 * running work is signalled and its execution data removed. The base task is marked cancelled,
 * uploads of the task's backup files are cancelled, and a history entry is written for each
 * unfinished item. Both paths end with one journal commit. Five private helpers branch on
 * FileVersioningType.DatabaseBackup and fall back to the USN clients, and the last helper returns
 * the other items that share a cloud file.
 */
namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    using Interoperability.Base.Encapsulation.Component;
    using Interoperability.Base.ExceptionHandling;
    using Interoperability.Domains.DatabaseBackup.Context;
    using Interoperability.Domains.DatabaseBackup.Models;
    using Interoperability.Domains.DataAccess.Model;
    using Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
    using Interoperability.Domains.Communication.Model.ApiContract.File;
    using Interoperability.Extensions;
    using File = Interoperability.Domains.DataAccess.Model.File;
    using FileInfo = Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
    using FileVersionInfo = Interoperability.Domains.Communication.Model.ApiContract.File.FileVersionInfo;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner, IExceptionProcessor<DatabaseBackupItem>
    {
        public async Task<bool> CancelDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask)
        {
            // The task counts as stuck when it is marked in progress but nothing is registered for
            // it in _executionData. It is set to failed rather than cancelled, saved locally,
            // pushed through the API, and then the journal is committed.
            if (!_executionData.ContainsKey(databaseBackupTask.Id) && databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id)
            {
                Logger.LogDebug("Task is stucked. Status will be failed directly.");

                databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
                databaseBackupTask.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
                await _databaseBackupTaskRepository.UpdateAsync(databaseBackupTask);

                await _databaseBackupApiClient.UpdateDatabaseBackupTaskAsync(databaseBackupTask);

                await _fileRepository.CommitJournalChangesAsync();

                return true;
            }
            else if (!_executionData.ContainsKey(databaseBackupTask.Id))
            {
                // Reached when there is no execution data and the status is not in progress, so
                // the task is treated as not running and nothing is changed before the throw.
                throw Context.MessageFactory.CreateComponentException(this, $"Couldn't cancel database backup task! Task: {databaseBackupTask.Task.Name}, Case: Task is not running");
            }

            // This lookup can still miss if the entry is removed after the earlier ContainsKey
            // checks, in which case the else branch throws.
            if (_executionData.TryGetValue(databaseBackupTask.Id, out var exeData))
            {
                // Cancel is signalled before the entry is removed. If removal fails, the exception
                // leaves the task and item statuses untouched.
                exeData.Cancel();

                if (!_executionData.TryRemove(databaseBackupTask.Id, out var _))
                {
                    throw Context.MessageFactory.CreateComponentException(this, "Unable to remove the execution data for canceled database backup task!");
                }

                // Only MsSqlUSN tasks look up a deferred version task by the backup task id, and a
                // null result is skipped.
                if (databaseBackupTask.ServerTypeId == Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id)
                {
                    var deferredTask = (await _versionManagementService.GetDeferredVersionTaskAsync(Context.MessageFactory.CreateServiceRequest<long>(this, databaseBackupTask.Id)))
                        .Data;
                    deferredTask?.FinishTaskExecution();
                }
            }
            else
            {
                throw Context.MessageFactory.CreateComponentException(this, $"Couldn't cancel database backup task! Task: {databaseBackupTask.Task.Name}, Case: Couldn't get cancellation data");
            }

            // The cancelled status is written to the base task record fetched by TaskId, not to
            // the databaseBackupTask object that was passed in.
            var taskBaseRepository = _taskBaseRepositoryFactory();

            var task = await taskBaseRepository.GetAsync(databaseBackupTask.TaskId);
            task.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusCancelled.Id;
            task.StatusType = Context.Data.Lookup.DatabaseBackupStatusCancelled;
            await taskBaseRepository.UpdateAsync(task);

            var databaseBackupItems = (await _taskManager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).ToList();
            // Unfinished means the status is not one of the finished lookups and is not Disabled,
            // so Disabled items get no history entry.
            var notCompletedDatabaseBackupItems = databaseBackupItems.Where(dbbi =>
                !Context.Data.Lookup.FinishedTaskStatusLookups.Select(lookup => lookup.Id).Contains(dbbi.StatusTypeId)
                && dbbi.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDisabled.Id).ToList();

            var synchronizationListResponse = await _fileUploadService.GetSynchronizationListAsync();
            // Backup files of every item are collected, including finished ones, so any of their
            // pending uploads can be cancelled.
            var databaseBackupFilesOfConcern = databaseBackupItems
                .Where(dbbi => dbbi.BackupFile != null)
                .Select(dbbi => dbbi.BackupFile)
                .ToList();

            // Sync entries match backup files by exact path equality. The filter is lazy and runs
            // inside the foreach.
            var synchronizitonListFiltered = synchronizationListResponse.Data.Where(synchInfo => databaseBackupFilesOfConcern.Any(file => file.Path == synchInfo.Path));

            // One request object is reused, and Reuse supplies each entry's FileId per cancel
            // call.
            var cancelUploadRequest = Context.MessageFactory.CreateServiceRequest<int>(this, 0);
            foreach (var synchInfo in synchronizitonListFiltered)
            {
                await _fileUploadService.CancelUploadAsync(cancelUploadRequest.Reuse(synchInfo.FileId));
            }

            // A single history data object is created with the cancelled status and then mutated
            // for each item before it is sent.
            var databaseBackupHistoryData = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(0, DateTime.Now, 0, 0, 0, Context.Data.Lookup.DatabaseBackupStatusCancelled, "Cancelled by user!");
            foreach (var databaseBackupItem in notCompletedDatabaseBackupItems)
            {
                // An item whose status is a finished lookup keeps that status and gets the message
                // "Detected as <EnumerationKey> in cancellation process." Any other item gets
                // Cancelled with "Cancelled by user!".
                databaseBackupHistoryData.StatusType = Context.Data.Lookup.FinishedTaskStatusLookups.Select(lookup => lookup.Id)
                    .Contains(databaseBackupItem.StatusTypeId) ? databaseBackupItem.StatusType : Context.Data.Lookup.DatabaseBackupStatusCancelled;
                databaseBackupHistoryData.Message = databaseBackupHistoryData.StatusType == Context.Data.Lookup.DatabaseBackupStatusCancelled ?
                    "Cancelled by user!" : $"Detected as {databaseBackupHistoryData.StatusType.EnumerationKey} in cancellation process.";
                databaseBackupHistoryData.DatabaseBackupItemId = databaseBackupItem.Id;
                await _taskManager.CreateDatabaseBackupItemHistoryAsync(databaseBackupHistoryData);
            }

            // One commit covers the history entries and status updates written above.
            await _fileRepository.CommitJournalChangesAsync();

            return true;
        }

        /// <summary>
        /// The file parameter only selects the client, while the payload sent is
        /// databaseBackupItem.BackupFile. DatabaseBackup versioning uses the database backup file
        /// client, and any other value uses the USN client.
        /// </summary>
        private async Task<FileInfo> CreateSqlFileAsync(File file, DatabaseBackupItem databaseBackupItem)
        {
            if (file.FileVersioningType == FileVersioningType.DatabaseBackup)
            {
                return await _databaseBackupFileApiClient.CreateSqlFileAsync(databaseBackupItem.BackupFile, databaseBackupItem);
            }

            return await _usnFileApiClient.CreateAsync(databaseBackupItem.BackupFile, databaseBackupItem);
        }

        /// <summary>
        /// CloudFileId must have a value, because .Value on an empty nullable throws
        /// InvalidOperationException before either client is called.
        /// </summary>
        private async Task<FileInfo> GetSqlFileAsync(File file, DatabaseBackupItemInfo cloudDatabaseBackupItem)
        {
            if (file.FileVersioningType == FileVersioningType.DatabaseBackup)
            {
                return await _databaseBackupFileApiClient.GetSqlFileAsync(cloudDatabaseBackupItem.CloudFileId.Value);
            }

            return await _usnFileApiClient.GetAsync(cloudDatabaseBackupItem.CloudFileId.Value);
        }

        /// <summary>
        /// The same file and request go to whichever client matches the versioning type, and the
        /// created version info is returned.
        /// </summary>
        private async Task<FileVersionInfo> CreateSqlFileVersionAsync(File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
        {
            if (file.FileVersioningType == FileVersioningType.DatabaseBackup)
            {
                return await _databaseBackupApiClient.CreateSqlFileVersionAsync(file, databaseBackupFileVersionCreateRequest);
            }

            return await _usnVersionApiClient.CreateAsync(file, databaseBackupFileVersionCreateRequest);
        }

        /// <summary>
        /// Mirrors the create helper but updates an existing version through the matching client.
        /// </summary>
        private async Task<FileVersionInfo> UpdateSqlFileVersionAsync(File file, DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest)
        {
            if (file.FileVersioningType == FileVersioningType.DatabaseBackup)
            {
                return await _databaseBackupApiClient.UpdateSqlFileVersionAsync(file, databaseBackupFileVersionCreateRequest);
            }

            return await _usnVersionApiClient.UpdateAsync(file, databaseBackupFileVersionCreateRequest);
        }

        /// <summary>
        /// Uploads the file's content through the client chosen by its versioning type and returns
        /// the resulting operation info.
        /// </summary>
        private async Task<FileOperationInfo> UploadFileAsync(File file)
        {
            if (file.FileVersioningType == FileVersioningType.DatabaseBackup)
            {
                return await _databaseBackupFileApiClient.UploadFileAsync(file);
            }

            return await _usnFileApiClient.UploadFileAsync(file);
        }

        /// <summary>
        /// Returns a list with the given item id filtered out. For example, items 5 and 7 on cloud
        /// file 12 with current item 7 give [5], and the list is empty if no other item uses the
        /// file.
        /// </summary>
        private async Task<IList<DatabaseBackupItem>> GetDatabaseBackupItemsOfCloudFileBesidesCurrentOneAsync(long cloudFileId, long databaseBackupItemId)
        {
            var databaseBackupItemsOfCloudFile = await _taskManager.GetDatabaseBackupItemsByCloudFileId(cloudFileId);
            var databaseBackupItemsExceptCurrentOne = databaseBackupItemsOfCloudFile.Where(dbbi => dbbi.Id != databaseBackupItemId).ToList();

            return databaseBackupItemsExceptCurrentOne;
        }
    }
}
