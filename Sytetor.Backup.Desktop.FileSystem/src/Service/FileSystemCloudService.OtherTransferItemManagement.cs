/*
 * Manages the in-memory list of file transfer items shared by the partial FileSystemCloudService.
 * It covers querying the list with filters, cancelling pending or per-file transfers, deleting
 * items together with their disk entries and file records, and adding new items. Changes to
 * _fileTransferItems and _cancelRequests happen inside _lock, or Lock in the add path. Waits on
 * _processedFileTransferItems, _processingStatus, _executingSemaphoreCount and _whileAIsEnabled
 * happen outside the lock by polling with Task.Delay. Querying and adding both end in
 * InitializeFileTransferItemsAsync, whose configurator decides whether local instances, cloud
 * instances and cloud versions are loaded.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cloud.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cloud.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.Cloud;
using Sytetor.Backup.Desktop.Interoperability.Domains.OperationData.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.OperationData.Service.Event;
using Sytetor.Backup.Desktop.Interoperability.Events;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Base.Cache;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.LocalMachine.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.System.Models.ProcessManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.System.Models.ProcessManagers;
using Sytetor.Backup.Desktop.Interoperability.Domains.System.Services;
using Sytetor.Backup.Desktop.Interoperability.Machine.Sockets;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
    {
        /// <summary>
        /// Filters the shared list by the query. It then adds a bare item for each requested file
        /// id that had no match, so every requested id yields at least a placeholder whose Location
        /// comes from the file repository, or null if there is no record. Each item is then
        /// expanded through GetExistingFileTransferItems, sorted and initialized.
        /// </summary>
        public async Task<List<FileTransferItem>> GetFileTransferItemsAsync(IServiceRequest<FileTransferQuery> request)
        {
            var query = request.Data;

            // A null TransferType, TransferDomain or TransferSourceId means no filter on that
            // field. For example, a query with only TransferType set keeps every item of that type
            // whatever its domain or source.
            var fileTransferItems = _fileTransferItems.Where(fileTransferItem =>
                {
                    if (query.TransferType is not null && fileTransferItem.TransferType != query.TransferType)
                        return false;

                    if (query.TransferDomain is not null && fileTransferItem.Request.Domain != query.TransferDomain)
                        return false;

                    if (query.TransferSourceId is not null && fileTransferItem.Request.SourceId != query.TransferSourceId)
                        return false;

                    return true;
                })
                .Where(fileTransfer => !query.FileIds.Any() || query.FileIds.Contains(fileTransfer.FileId))
                .ToList();

            // For example, FileIds {5, 9} with only an item for 5 in the filtered list adds one
            // placeholder for 9. A repeated 9 is skipped, because the first placeholder is already
            // in the list.
            foreach (var fileId in query.FileIds)
            {
                if (fileTransferItems.All(fileTransferItem => fileTransferItem.FileId != fileId))
                {
                    fileTransferItems.Add(new FileTransferItem
                    {
                        FileId = fileId,
                        Location = (await _fileRepository.GetAsync(fileId))?.Path
                    });
                }
            }

            // Copies the caller's options into one delegate, so the same settings drive both the
            // per-item lookup and the final initialization.
            Action<FileTransferItemInformationOptions> configurator = options =>
            {
                options.IncludeLocalFileInstance = request.Data.TransferItemInformationOptions.IncludeLocalFileInstance;
                options.IncludeCloudFileInstance = request.Data.TransferItemInformationOptions.IncludeCloudFileInstance;
                options.IncludeCloudFileVersions = request.Data.TransferItemInformationOptions.IncludeCloudFileVersions;
            };

            // Each item, placeholder or real, is replaced by whatever GetExistingFileTransferItems
            // finds for its file id and location. Each lookup is waited on through Result, and
            // nothing runs until ToList below.
            var fileTransferItemSubjects = fileTransferItems.SelectMany(subjectFileTransferItem => GetExistingFileTransferItems(subjectFileTransferItem.FileId, subjectFileTransferItem.Location, null, configurator)
                .Result);

            // Most recently requested first, ordered by Request.LastRequestAt.
            var fileTransferItemsOrdered = fileTransferItemSubjects.OrderByDescending(fileTransfer => fileTransfer.Request.LastRequestAt).ToList();

            await InitializeFileTransferItemsAsync(fileTransferItemsOrdered, configurator);

            return fileTransferItemsOrdered;
        }


        /// <summary>
        /// Both branches call CancelFileTransfer with onlyIfPending set. Only when no cancel
        /// request exists yet for the requested transfer type is that type added to the value the
        /// call returns. Returns true in every case.
        /// </summary>
        public async Task<bool> CancelPendingFileTransferItems(IServiceRequest<CancelPendingFileTransferItemsQuery> request)
        {
            lock (_lock)
            {
                var cancelRequests = _cancelRequests.Where(cancelRequest => cancelRequest.TransferType == request.Data.TransferType);

                if (cancelRequests.Any())
                {
                    CancelFileTransfer(onlyIfPending: true);
                }
                else
                {
                    CancelFileTransfer(onlyIfPending: true)
                        .Add(request.Data.TransferType);
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels this file's items that are neither Canceled nor Done. It then polls every 250
        /// ms, outside the lock, until no processed item carries that file id.
        /// </summary>
        public async Task<bool> CancelFileTransferItemByFileId(IServiceRequest<long> request)
        {
            lock (_lock)
            {
                CancelFileTransfer(transferItem => transferItem.FileId == request.Data && !new[] { FileTransferStatus.Canceled, FileTransferStatus.Done }.Contains(transferItem.Status));
            }

            while (_processedFileTransferItems.Any(transferItem => transferItem.FileId == request.Data))
            {
                await Task.Delay(250);
            }

            return true;
        }

        /// <summary>
        /// Resolves a path to its file record and deletes that file's transfer item with root-only
        /// deletion. Returns true when no record or item matches.
        /// </summary>
        public async Task<bool> DeleteFileTransferItemByFileSystemEntryLocationPath(IServiceRequest<string> request)
        {
            // Paths are compared in normalized form through ToPathString. If no file record
            // matches, file is null and no transfer item is found.
            var file = _fileRepository.All().FirstOrDefault(file => file.Path.ToPathString() == request.Data.ToPathString());

            var transferItem = _fileTransferItems.FirstOrDefault(transferItem => transferItem.FileId == file?.Id);

            if (transferItem is null)
            {
                return true;
            }

            return await DeleteFileTransferItemByFileId(transferItem.FileId, true);
        }

        public async Task<bool> DeleteFileTransferItemByFileId(IServiceRequest<DeleteRequestData<File>> request)
        {
            // A null EntityId becomes 0 through GetValueOrDefault.
            return await DeleteFileTransferItemByFileId(request.Data.EntityId.GetValueOrDefault(), request.Data.DeleteRootOnly);
        }

        /// <summary>
        /// Steps in order: drop any cancel request for the file, wait until no processed item has
        /// its id, cancel the configurator and scan tokens, and wait for the processing status and
        /// executing work to clear. Finally, under the lock, it disposes and removes every item for
        /// the file along with its disk entries, file records and email synchronization results.
        /// </summary>
        private async Task<bool> DeleteFileTransferItemByFileId(long fileId, bool onlyRootDelete = false)
        {
            lock (_lock)
            {
                // Only the first matching cancel request is removed.
                var cancelRequest = _cancelRequests.FirstOrDefault(cancelRequest => cancelRequest.FileId == fileId);

                if (cancelRequest is not null)
                    _cancelRequests.Remove(cancelRequest);
            }

            while (_processedFileTransferItems.Any(transferItem => transferItem.FileId == fileId))
            {
                await Task.Delay(250);
            }

            // Cancels any running configurator and scan operations before the waits below.
            _configuratorCancellationTokenSource?.Cancel();
            _scanOperationCancellationTokenSource?.Cancel();

            // Polls every 250 ms until the status string is no longer "Processing".
            while (_processingStatus == "Processing")
            {
                await Task.Delay(250);
            }

            // Wait until the executing semaphore count drops to zero and _whileAIsEnabled is
            // false, polling every 100 ms, before taking the lock.
            while (_executingSemaphoreCount >= 1 || _whileAIsEnabled)
            {
                await Task.Delay(100);
            }

            lock (_lock)
            {
                // ToList takes a copy, so removing from _fileTransferItems inside the loop does
                // not disturb the enumeration. Ordering by storage path length, longest first,
                // handles deeper paths before shorter ones, so a/b/c.txt comes before a/b.
                foreach (var transferItem in _fileTransferItems.ToList().OrderByDescending(transferItem => transferItem.StoragePath.ToPathString().Length).ToList().Where(transferItem => transferItem.FileId == fileId).ToList())
                {
                    // The returned task is discarded, since await cannot be used inside a lock
                    // body.
                    _ = AddTask(transferItem, "Removing...");

                    transferItem.Dispose();
                    transferItem.Status = FileTransferStatus.Canceled;

                    _configuratorCancellationTokenSource?.Cancel();
                    _scanOperationCancellationTokenSource?.Cancel();

                    // Disposes only the first matching item in each of the asynchronous, processed
                    // and snapshot collections; those items are not removed from the collections
                    // here.
                    _asynchronousFileTransferItems.FirstOrDefault(transferItem => transferItem.FileId == fileId)?.Dispose();
                    _processedFileTransferItems.FirstOrDefault(transferItem => transferItem.FileId == fileId)?.Dispose();
                    _snapshotFileTransferItems.FirstOrDefault(transferItem => transferItem.FileId == fileId)?.Dispose();

                    if (transferItem.StoragePath is not null)
                    {
                        var fileSystemEntryInformation = FileSystemHelper.GetFileSystemEntryInformation(transferItem.StoragePath);

                        try
                        {
                            // With onlyRootDelete, a directory at the storage path stays in place,
                            // while a file is deleted either way. Deletion errors are swallowed,
                            // so record and item cleanup still runs.
                            if (fileSystemEntryInformation.Type == FileSystemEntryType.Directory && !onlyRootDelete) 
                                Directory.Delete(transferItem.StoragePath, true);

                            else if (fileSystemEntryInformation.Type == FileSystemEntryType.File)
                                System.IO.File.Delete(transferItem.StoragePath);
                        }
                        catch
                        {

                        }


                        // The file record matched by normalized path is deleted without awaiting
                        // the result.
                        var file = _fileRepository.All().FirstOrDefault(file => file.Path.ToPathString() == transferItem.StoragePath.ToPathString());

                        if (file is not null)
                        {
                            _ = _fileRepository.DeleteAsync(file.Id.GetValueOrDefault(), true);
                        }
                    }

                    if (transferItem.Location is not null)
                    {
                        var fileSystemEntryInformation = FileSystemHelper.GetFileSystemEntryInformation(transferItem.Location);

                        try
                        {
                            // The source location is deleted whether or not onlyRootDelete is set.
                            if (fileSystemEntryInformation.Type == FileSystemEntryType.Directory)
                                Directory.Delete(transferItem.Location, true);

                            else if (fileSystemEntryInformation.Type == FileSystemEntryType.File)
                                System.IO.File.Delete(transferItem.Location);
                        }
                        catch
                        {

                        }

                        var file = _fileRepository.All().FirstOrDefault(file => file.Path.ToPathString() == transferItem.Location.ToPathString());

                        if (file is not null)
                        {
                            _ = _fileRepository.DeleteAsync(file.Id.GetValueOrDefault(), true);
                        }
                    }


                    if (transferItem.ScanDetail is not null)
                    {
                        // A pending scan detail is marked Done and counted in
                        // _successfulSnapshotFileTransferItemsScanCount. Details in any other
                        // status are left unchanged.
                        if (transferItem.ScanDetail.Status == SnapshotScanDetailStatus.Pending)
                        {
                            transferItem.ScanDetail.Status = SnapshotScanDetailStatus.Done;

                            ++_successfulSnapshotFileTransferItemsScanCount;
                        }
                    }

                    // Synchronization info is matched on normalized path. Two null paths compare
                    // equal, so an item without a StoragePath matches an info without a Path.
                    var synchInfo = _emailBackupSynchronizationInfos.FirstOrDefault(synchInfo => synchInfo.Path?.ToPathString() == transferItem.StoragePath?.ToPathString());

                    if (synchInfo is not null)
                    {
                        // Deletes the matching synchronization result, bypassing the cache,
                        // without awaiting it.
                        _ = _emailBackupSynchronizeService.DeleteResultAsync(new ServiceRequest<long>(synchInfo.Id), CacheOptions.NoCache);
                    }


                    // Removal happens last, after the item's disk entries, records and results
                    // have been handled.
                    _fileTransferItems.Remove(transferItem);
                }
            }


            return true;
        }

        /// <summary>
        /// Adds the item under Lock, then initializes only that item, loading the local file
        /// instance but neither the cloud instance nor cloud versions. Returns true in every case.
        /// </summary>
        public async Task<bool> AddFileTransferItemAsync(IServiceRequest<FileTransferItem> request)
        {
            lock (Lock)
            {
                _fileTransferItems.Add(request.Data);
            }

            await InitializeFileTransferItemsAsync(new List<FileTransferItem> { request.Data }, configurator: options =>
            {
                options.IncludeLocalFileInstance = true;
                options.IncludeCloudFileInstance = false;
                options.IncludeCloudFileVersions = false;
            });

            return true;
        }
    }
}
