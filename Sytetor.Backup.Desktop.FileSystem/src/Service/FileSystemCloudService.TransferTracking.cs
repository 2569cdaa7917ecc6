/*
 * Keeps an in-memory list of file transfer items and answers which transfers concern a given file.
 * GetExistingFileTransferItems merges items from that list with a live download status fetched
 * from the version management service, overwriting the status of alive items, and falls back to a
 * single not-transferring item so callers never get an empty result. Two event consumers, started
 * on demand, close alive items when download or synchronization results arrive, and a purge drops
 * finished items half an hour after they end. Every read and write of the shared list is made
 * under _transferLock. The email backup exception hook skips files that are still syncing and
 * otherwise hands the file to the file exception processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.FileSystem.Service;

public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
{
    /// <summary>
    /// Matches tracked items by file id, source path or destination path, so one file can yield
    /// several items, such as an old finished upload plus a current download. The returned list is
    /// always non-empty.
    /// </summary>
    private async Task<IEnumerable<FileTransferItem>> GetExistingFileTransferItems(long fileId, string sourcePath, string? destinationPath = null,
        Action<FileTransferItemInformationOptions>? configurator = null)
    {
        // Both lookups are awaited before the lock is taken, because C# does not allow await
        // inside a lock block.
        var actualDownloadFileTransferItem = await GetActualDownloadFileTransferItem(fileId, sourcePath);
        // Uploads are tracked by the upload service, not here: nothing is reported for them.
        var actualUploadFileTransferItem = await GetVoidFileTransferItem(fileId, sourcePath);
        List<FileTransferItem> foundFileTransferItems;

        lock (this._transferLock)
        {
            foundFileTransferItems = this._fileTransferItems.Where(transferItem => transferItem.FileId == fileId || transferItem.Location.ToPathString() == sourcePath.ToPathString() ||
                                                                                   transferItem.Location.ToPathString() == destinationPath.ToPathString()).ToList();
        }

        // Alive items are refreshed from the current lookups: downloads take the status reported
        // by version management, and uploads take the upload item's status, which
        // GetVoidFileTransferItem always sets to NotTransferring.
        foreach (var aliveFileTransferItem in foundFileTransferItems.Where(fileTransferItem => _aliveFileTransferStatuses.Contains(fileTransferItem.Status)))
        {
            aliveFileTransferItem.Status = aliveFileTransferItem.TransferType == FileTransferType.Upload
                ? actualUploadFileTransferItem.Status
                : actualDownloadFileTransferItem.Status;
        }

        if (actualUploadFileTransferItem.Status != FileTransferStatus.NotTransferring && !foundFileTransferItems.Contains(actualUploadFileTransferItem))
        {
            if (!_aliveFileTransferStatuses.Contains(actualUploadFileTransferItem.Status))
            {
                actualUploadFileTransferItem.TransferType = FileTransferType.None;
            }

            foundFileTransferItems.Add(actualUploadFileTransferItem);
        }

        // When version management reports a download state other than NotInQueue or an unmapped
        // one, the download item is appended unless the list already holds it; if that status is
        // outside the alive set, its TransferType is cleared to None.
        if (actualDownloadFileTransferItem.Status != FileTransferStatus.NotTransferring && !foundFileTransferItems.Contains(actualDownloadFileTransferItem))
        {
            if (!_aliveFileTransferStatuses.Contains(actualDownloadFileTransferItem.Status))
            {
                actualDownloadFileTransferItem.TransferType = FileTransferType.None;
            }

            foundFileTransferItems.Add(actualDownloadFileTransferItem);
        }

        // With nothing matched, a fresh not-transferring item is built and passed through
        // InitializeFileTransferItemAsync with the caller's configurator, so the result then holds
        // exactly one item.
        if (!foundFileTransferItems.Any())
        {
            var voidFileTransferItem = await GetVoidFileTransferItem(fileId, sourcePath, null);
            await InitializeFileTransferItemAsync(voidFileTransferItem, configurator);
            foundFileTransferItems.Add(voidFileTransferItem);
        }

        return foundFileTransferItems;
    }

    /// <summary>
    /// Returns the item describing the file's current download, taking its status from the version
    /// management progress query. A tracked download item is reused when it is alive or already has
    /// the reported status and matches by id or path; among several, the one with the latest
    /// Request.RequestedAt wins, and items with no request sort last. Otherwise a new item is
    /// built, and it is not added to the tracked list.
    /// </summary>
    private async Task<FileTransferItem> GetActualDownloadFileTransferItem(long fileId, string filePath)
    {
        // The reply's Data carries the download status and completed length, and only those two
        // values are read from it.
        var request = (await _versionManagementService.QueryDownloadProgress(_versionManagementService.Context.MessageFactory.CreateServiceRequest(
            "FileCloudService",
            fileId))).Data;

        // Any unmapped DownloadStatus value is treated like NotInQueue, which leaves the item's
        // stored status and length untouched below.
        FileTransferStatus calculatedDownloadStatus = request.Status switch
        {
            DownloadStatus.Pending => FileTransferStatus.Waiting,
            DownloadStatus.Downloading => FileTransferStatus.InProgress,
            DownloadStatus.Cancelled => FileTransferStatus.Cancelled,
            DownloadStatus.NotInQueue => FileTransferStatus.NotTransferring,
            _ => FileTransferStatus.NotTransferring
        };

        FileTransferItem actualDownloadFileTransferItem;

        lock (_transferLock)
        {
            actualDownloadFileTransferItem = _fileTransferItems.Where(fileTransferItem =>
                    (_aliveFileTransferStatuses.Contains(fileTransferItem.Status) || (fileTransferItem.Status == calculatedDownloadStatus)) &&
                    fileTransferItem.TransferType == FileTransferType.Download &&
                    (fileTransferItem.FileId == fileId || fileTransferItem.Location.ToPathString() == filePath.ToPathString()))
                .OrderByDescending(fileTransferItem => fileTransferItem.Request?.RequestedAt).FirstOrDefault();
        }

        if (actualDownloadFileTransferItem == null)
        {
            actualDownloadFileTransferItem = new FileTransferItem()
            {
                Description = "Actual Download",
                FileId = fileId,
                Location = filePath,
                TransferType = FileTransferType.Download
            };
        }

        // Only a real queue state updates the item; StartedAt is stamped the first time the
        // download is seen in progress and, because of ??=, is kept on later calls.
        if (calculatedDownloadStatus != FileTransferStatus.NotTransferring)
        {
            actualDownloadFileTransferItem.Status = calculatedDownloadStatus;
            actualDownloadFileTransferItem.CompletedLength = request.CompletedLength;
            
            if (calculatedDownloadStatus == FileTransferStatus.InProgress)
            {
                actualDownloadFileTransferItem.StartedAt ??= DateTime.Now;
            }
        }

        return actualDownloadFileTransferItem;
    }

    /// <summary>
    /// Builds a placeholder item whose Status is NotTransferring and whose TransferType stays at
    /// its default; it is returned as a completed task and is not stored in the tracked list.
    /// </summary>
    private Task<FileTransferItem> GetVoidFileTransferItem(long fileId, string filePath, Action<FileTransferItemInformationOptions>? configurator = null)
    {
        var fileTransferItem = new FileTransferItem()
        {
            Description = "None",
            FileId = fileId,
            Location = filePath,
            Status = FileTransferStatus.NotTransferring
        };

        return Task.FromResult(fileTransferItem);
    }

    /// <summary>
    /// Starts each result consumer only while it is not running, so repeated calls leave a running
    /// consumer alone. Each consumer is bound to its topic name and its completion handler.
    /// </summary>
    private async Task EnsureMonitoringStartedAsync()
    {
        if (_downloadEventConsumer.Status != ComponentStatus.Running)
        {
            await _downloadEventConsumer.StartAsync(VersionManagementTopic.DownloadResult.ToString(), 1, OnDownloadCompleted);
        }

        if (_synchronizationEventConsumer.Status != ComponentStatus.Running)
        {
            await _synchronizationEventConsumer.StartAsync(SynchronizationTopic.SynchronizationResult.ToString(), 1, OnSynchronizationCompleted);
        }
    }
    
    /// <summary>
    /// Closes every alive item of the event's file, uploads as well as downloads, since the filter
    /// does not look at TransferType. An event with no File matches nothing, because a null id
    /// never equals a long FileId. On success CompletedLength is set to TotalLength so progress
    /// reads as full; on failure the partial length is kept.
    /// </summary>
    private Task OnDownloadCompleted(DownloadEvent downloadEvent)
    {
        lock (_transferLock)
        {
            foreach (var completedDownloadingTransferItem in _fileTransferItems.Where(item => item.FileId == downloadEvent.File?.Id && _aliveFileTransferStatuses.Contains(item.Status))
                         .ToList())
            {
                completedDownloadingTransferItem.Status = downloadEvent.IsSucceded ? FileTransferStatus.Successful : FileTransferStatus.Failed;
                completedDownloadingTransferItem.FinishedAt = DateTime.Now;

                if (downloadEvent.IsSucceded)
                {
                    completedDownloadingTransferItem.CompletedLength = completedDownloadingTransferItem.TotalLength;
                }
            }
        }

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Applies the same closing rule as OnDownloadCompleted: status becomes Successful or Failed,
    /// FinishedAt is stamped, and a success fills CompletedLength up to TotalLength.
    /// </summary>
    private Task OnSynchronizationCompleted(SynchronizationEvent synchronizationEvent)
    {
        lock (_transferLock)
        {
            // The synchronized file's upload items are closed (its downloads close on their
            // download events).
            foreach (var completedSynchronizingTransferItem in _fileTransferItems.Where(item => item.FileId == synchronizationEvent.File?.Id && item.TransferType == FileTransferType.Upload && _aliveFileTransferStatuses.Contains(item.Status))
                         .ToList())
            {
                completedSynchronizingTransferItem.Status = synchronizationEvent.IsSucceded ? FileTransferStatus.Successful : FileTransferStatus.Failed;
                completedSynchronizingTransferItem.FinishedAt = DateTime.Now;

                if (synchronizationEvent.IsSucceded)
                {
                    completedSynchronizingTransferItem.CompletedLength = completedSynchronizingTransferItem.TotalLength;
                }
            }
        }

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Drops finished items once more than 30 minutes have passed since FinishedAt; an item
    /// finished 31 minutes ago is removed, while one finished exactly 30 minutes ago stays.
    /// Finished items without FinishedAt and all unfinished items are kept.
    /// </summary>
    private void PurgeStaleTransfers()
    {
        lock (_transferLock)
        {
            _fileTransferItems.RemoveAll(item =>
                _finishedFileTransferStatuses.Contains(item.Status)
                    ? item.FinishedAt.HasValue && (DateTime.Now - item.FinishedAt.Value).TotalMinutes > 30
                    : false);
        }
    }

    /// <summary>
    /// Handles an activity failure for an email backup profile by handling its backup file instead.
    /// If the file is reported as syncing, the profile comes back untouched. Otherwise the file is
    /// attached as the exception's subject and passed to the file exception processor, and the file
    /// it returns replaces BackupFile on the same profile instance.
    /// </summary>
    async Task<EmailBackupProfile> IExceptionProcessor<EmailBackupProfile>.ProcessActivityExceptionAsync(ActivityException<EmailBackupProfile> exception)
    {
        var actualProfile = exception.Subject;
        var actualFile = actualProfile.BackupFile;

        if (actualFile.IsSyncing("Skipping reset flow for email backup file with missing cloud-side signature", nameof(IExceptionProcessor<EmailBackupProfile>.ProcessActivityExceptionAsync)))
        {
            return actualProfile;
        }

        actualProfile.BackupFile = await _fileExceptionProcessor.ProcessActivityExceptionAsync(exception.AttachSubject(actualFile));
        
        return actualProfile;
    }
}
