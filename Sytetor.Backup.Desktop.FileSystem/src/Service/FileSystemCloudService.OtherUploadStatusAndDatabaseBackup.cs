/*
 * Keeps the cloud copy of a database backup in step with a local file, and works out an upload
 * status for a file. CreateLocalDatabaseBackup reuses the remote SQL file when the file has a
 * CloudId and the API returns one. Otherwise it builds the remote file from the matching
 * DatabaseBackupItem. It then either updates the remote last version or creates a new one, and
 * returns both sides. CalculateCloudUploadStatus combines the server's synchronization list with
 * the transfer items shared in _fileTransferItems, which it reads only under _transferLock. It
 * overwrites the item's status fields only when a status could be determined.
 */
using Sytetor.Backup.Desktop.FileSystem.Context;
using Sytetor.Backup.Desktop.FileSystem.Runtime.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Synchronization;
using Sytetor.Backup.Desktop.Interoperability.Chain.FileApiClientChain;
using Sytetor.Backup.Desktop.Interoperability.Domains;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiRequests;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiResponses;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Interaction.Service;
using Sytetor.Backup.Desktop.Interoperability.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Delegation;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations.Events;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiRequests.FileResources;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Agents.Transfer;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Event.Handler;
using Sytetor.Backup.Desktop.Interoperability.Base.Monitoring;
using Sytetor.Backup.Desktop.Interoperability.Base.State;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Analytics;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Utilities;
using Type = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.Type;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Timeline.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Timeline.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TransferCenter.Event;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Scheduler.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.FileSystem.Preview;
using Sytetor.Backup.Desktop.Interoperability.Base.FileSystem.Metadata;
using Sytetor.Backup.Desktop.Interoperability.Services.Asset;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiRequests.EmailBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Email;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Base;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>,
        IFileSystemCloudService,
        IExceptionProcessor<EmailBackupProfile>
    {
        /// <summary>
        /// Returns the remote file record together with a freshly built local version whose
        /// FileCloudId points at that record.
        /// </summary>
        public async Task<(FileInfo remoteFile, FileVersion localFileVersion)> CreateLocalDatabaseBackup(File file)
        {
            // A file without a CloudId skips the remote lookup. A null answer from GetSqlFileAsync
            // also leads to the create path below.
            var remoteDatabaseBackupItem = file.CloudId.HasValue == false
                ? null
                : await _databaseBackupFileApiClient.GetSqlFileAsync(file.CloudId.Value);

            var databaseBackupFile = remoteDatabaseBackupItem;

            if (databaseBackupFile == null)
            {
                // The backup item is found through its BackupFileId. CreateSqlFileAsync needs it
                // to build the remote file.
                var databaseBackupItem = await _databaseBackupItemRepository.FirstOrDefaultAsync(
                      dbbi => dbbi.BackupFileId == file.Id);

                if (databaseBackupItem == null)
                {
                    // Without a linked DatabaseBackupItem no remote file can be made, so the call
                    // stops here before any version is created.
                    throw Context.MessageFactory.CreateComponentException(this, "Unable to create Database Backup file in cloud: No associated DatabaseBackupItem found for the file!");
                }

                databaseBackupFile = await _databaseBackupFileApiClient.CreateSqlFileAsync(file, databaseBackupItem);
            }

            // Chooses between updating and creating a version by whether the last remote version
            // has StatusId 1. A missing LastVersion counts as false.
            var remoteHasLocalFileVersion = databaseBackupFile.LastVersion?.StatusId == 1;

            // The local version is built before either API call, so its Length, RealLength and
            // VersionType can feed the request.
            var localFileVersion = await CreateLocalFileVersion(file);

            localFileVersion.FileCloudId = databaseBackupFile?.Id;

            if (remoteHasLocalFileVersion)
            {
                // Taking over the remote last version's Id makes the returned local version refer
                // to the version that is being updated, not a new one.
                localFileVersion.Id = databaseBackupFile.LastVersion?.Id;

                // Both branches send identical request fields and differ only in the API method.
                // VersionType is sent lowercased with invariant culture.
                await _databaseBackupApiClient.UpdateSqlFileVersionAsync(file, new DatabaseBackupFileVersionCreateRequest
                {
                    FileId = databaseBackupFile.Id,
                    Length = localFileVersion.Length,
                    RealLength = localFileVersion.RealLength,
                    Name = file.Name,
                    VersionType = localFileVersion.VersionType.ToLowerInvariant()
                });
            }
            else
            {
                await _databaseBackupApiClient.CreateSqlFileVersionAsync(file, new DatabaseBackupFileVersionCreateRequest
                {
                    FileId = databaseBackupFile.Id,
                    Length = localFileVersion.Length,
                    RealLength = localFileVersion.RealLength,
                    Name = file.Name,
                    VersionType = localFileVersion.VersionType.ToLowerInvariant()
                });
            }

            return (databaseBackupFile, localFileVersion);
        }

        /// <summary>
        /// Finds the status from the synchronization list first. It then picks the newest matching
        /// transfer item, or a new one, and writes that status onto it.
        /// </summary>
        public async Task<FileTransferItem> CalculateCloudUploadStatus(string filePath, long fileId)
        {
            var response =
                await _fileUploadService.GetSynchronizationListAsync();
            // Only entries with LogsToUpload of at least 1 count. A null LogsToUpload fails the
            // pattern and is dropped.
            var synchronizationList = response.Data
                .ToList()
                .Where(sync => sync.LogsToUpload is >= 1)
                .ToList();

            // The newest entry still in progress, with Progress strictly between 0 and 1.
            var pendingFirst = synchronizationList
                .OrderByDescending(upload => upload.SyncTime)
                .FirstOrDefault(upload => upload.Progress is > 0 and < 1);
            // The newest entry that has reached Progress 1 or more.
            var completedUpload = synchronizationList
                .OrderByDescending(upload => upload.SyncTime)
                .FirstOrDefault(upload => upload.Progress >= 1);

            // Checks run in order: any entry in progress gives Processing, an empty list gives
            // Undefined, and all entries at 0 give Preparing. Otherwise the newest completed
            // entry's IsSuccessful decides between Completed and Failed. A null completedUpload or
            // IsSuccessful falls to Completed. For example, progresses 0 and 0.4 give Processing,
            // and a single entry at 1 with IsSuccessful false gives Failed.
            var calculatedUploadStatus = pendingFirst is not null
                ? FileTransferStatus.Processing
                : !synchronizationList.Any()
                    ? FileTransferStatus.Undefined
                    : synchronizationList.All(upload => upload.Progress == 0)
                        ? FileTransferStatus.Preparing
                        : completedUpload?.IsSuccessful ?? true
                            ? FileTransferStatus.Completed
                            : FileTransferStatus.Failed;

            FileTransferItem fileTransferItem;

            // _fileTransferItems is shared state, so it is only read while holding _transferLock.
            lock (_transferLock)
            {
                // Both FileId and Location must match. When several match, the one with the latest
                // ScheduledAt wins.
                fileTransferItem = _fileTransferItems
                    .Where(transfer => transfer.FileId == fileId && transfer.Location == filePath)
                    .OrderByDescending(transfer => transfer.ScheduledAt)
                    .FirstOrDefault();
            }

            if (fileTransferItem == null)
            {
                // The fallback item is only returned and is not added to _fileTransferItems.
                fileTransferItem = new FileTransferItem
                {
                    Description = "Actual Upload",
                    FileId = fileId,
                    Location = filePath,
                    TransferType = FileTransferType.Upload
                };
            }

            // Undefined leaves any existing item's fields as they were.
            if (calculatedUploadStatus != FileTransferStatus.Undefined)
            {
                fileTransferItem.Status = calculatedUploadStatus;
                // The in-progress entry's Length is preferred over the completed one's. If neither
                // exists, the value is 0.
                fileTransferItem.TotalLength = pendingFirst?.Length ?? completedUpload?.Length ?? 0L;
                // Example: Progress 0.4 and Length 1000 give 400. If either side is null, the
                // product is null and 0 is used.
                fileTransferItem.CompletedLength =
                    (long?)((pendingFirst?.Progress ?? completedUpload?.Progress) * (pendingFirst?.Length ?? completedUpload?.Length)) ?? 0L;
                // StartedAt is cleared. FinishedAt becomes the completed entry's SyncTime, or null
                // when no entry reached 1.
                fileTransferItem.StartedAt = null;
                fileTransferItem.FinishedAt = completedUpload?.SyncTime;
            }

            // When a tracked item matched, this is that same instance, so the changes above also
            // show in _fileTransferItems.
            return fileTransferItem;
        }
    }
}
