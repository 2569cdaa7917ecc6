/*
 * Works out which file transfer items describe one file by combining the shared
 * `_fileTransferItems` collection with download and upload states queried from version management,
 * and handles activity exceptions for email backup profiles. `GetExistingFileTransferItems` calls
 * the download and upload lookups first, then filters the shared collection and overwrites the
 * status of alive items from those lookups. It appends a lookup item when that item carries a
 * status and is not already listed, and falls back to an initialized void item when nothing is
 * found. The exception handler returns the profile unchanged while its backup file is syncing;
 * otherwise it hands the file to the file exception processor and stores the result back on the
 * profile.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Event;
using Sytetor.Backup.Desktop.Extensions;
using Sytetor.Backup.Desktop.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Behavioral.Specification.Speciation.Specifications;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Index;
using Sytetor.Backup.Desktop.Interoperability.Base.Index.Keys;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Message.Dispatcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Client;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.CloudSideFileTransfer;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.LocalSideFileTransfer;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Model.Settings;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService
        : ServiceBase<IFileSystemContext>, IFileSystemCloudService, IExceptionProcessor<EmailBackupProfile>
    {

        #region Methods

        /// <summary>
        /// Gathers every known transfer item for a file, matching by file id, source path or
        /// destination path, and never returns an empty sequence because a void item is added when
        /// nothing matches.
        /// </summary>
        private async Task<IEnumerable<FileTransferItem>> GetExistingFileTransferItems(long fileId, string sourcePath, string destinationPath = null, Action<FileTransferItemInformationOptions> configurator = null)
        {
            // Both lookups run before filtering because their statuses are used below to overwrite
            // the matched items and may themselves be appended.
            var localActualFileTransferItem = await GetActualDownloadFileTransferItem(fileId, sourcePath);
            var cloudActualFileTransferItem = await GetActualUploadFileTransferItem(fileId, sourcePath);

            // An item matches when any one of the three tests holds, and both sides of each path
            // test go through `ToPathString` before comparing.
            var foundFileTransferItems = _fileTransferItems.Where(
                    transferItem => transferItem.FileId == fileId
                        || transferItem.Location.ToPathString() == sourcePath.ToPathString()
                        || transferItem.Location.ToPathString() == destinationPath.ToPathString()
                ).ToList();

            // Only items whose status is alive are refreshed. Upload items take the cloud status
            // and every other transfer type takes the local one; for example, an alive Download
            // item becomes Downloaded when the download lookup reports Downloaded.
            foreach (var fileTransferItem in foundFileTransferItems.Where( fileTransferItem => _aliveFileTransferStatuses.Contains(fileTransferItem.Status) ))
            {
                fileTransferItem.Status = fileTransferItem.TransferType == FileTransferType.Upload ?
                                                            cloudActualFileTransferItem.Status :
                                                                localActualFileTransferItem.Status;
            }

            // A cloud item with status None is dropped, and one the list already contains is not
            // added a second time.
            if (cloudActualFileTransferItem.Status != FileTransferStatus.None && foundFileTransferItems.Contains(cloudActualFileTransferItem) == false)
            {
                if (!_aliveFileTransferStatuses.Contains(cloudActualFileTransferItem.Status))
                {
                    // A cloud item that is not alive keeps its status but has its transfer type
                    // set to None.
                    cloudActualFileTransferItem.TransferType = FileTransferType.None;
                }

                foundFileTransferItems.Add(cloudActualFileTransferItem);
            }

            // The same rule as for the cloud item, applied to the download lookup result.
            if (localActualFileTransferItem.Status != FileTransferStatus.None && foundFileTransferItems.Contains(localActualFileTransferItem) == false)
            {
                if (!_aliveFileTransferStatuses.Contains(localActualFileTransferItem.Status))
                {
                    localActualFileTransferItem.TransferType = FileTransferType.None;
                }

                foundFileTransferItems.Add(localActualFileTransferItem);
            }

            // The list is empty only when no stored item matched and both lookups reported None.
            if (!foundFileTransferItems.Any())
            {
                var voidFileTransferItem = await GetVoidFileTransferItem(fileId, sourcePath);
                // The configurator reaches the void item only through
                // `InitializeFileTransferItemAsync`, not through its creation.
                await InitializeFileTransferItemAsync(voidFileTransferItem, configurator);
                foundFileTransferItems.Add(voidFileTransferItem);
            }

            return foundFileTransferItems;
        }

        /// <summary>
        /// Picks the newest stored Download item for the file, or builds a fresh one when none
        /// exists, and stamps it with the download status reported by version management.
        /// </summary>
        private async Task<FileTransferItem> GetActualDownloadFileTransferItem(long fileId, string filePath)
        {
            // The request carries the fixed name "FileCloudService" together with the file id.
            var request = _versionManagementService.Context.MessageFactory.CreateServiceRequest(
                                                                     "FileCloudService", fileId
                                                                );

            var downloadStatus = (await _versionManagementService.QueryDownloadStatus(request))
                                                                 .Data;

            // NotDownloaded and any value not listed both map to None, which later means the
            // status is left as it is.
            var calculatedDownloadStatus = downloadStatus switch
            {
                DownloadStatus.Success => FileTransferStatus.Downloaded,
                DownloadStatus.Downloading => FileTransferStatus.Downloading,
                DownloadStatus.Deleted => FileTransferStatus.Deleted,
                DownloadStatus.NotDownloaded => FileTransferStatus.None,
                _ => FileTransferStatus.None
            };

            // A candidate must be a Download item that is either alive or already in the computed
            // status, and must match by id or path. Candidates are ordered newest first by
            // `Request.RequestedAt`, so items with no request sort last.
            var localActualFileTransferItem = _fileTransferItems.Where(fileTransferItem =>
                        {
                            if (_aliveFileTransferStatuses.Contains(fileTransferItem.Status) || fileTransferItem.Status == calculatedDownloadStatus)
                            {
                                if (fileTransferItem.TransferType == FileTransferType.Download)
                                {
                                    return fileTransferItem.FileId == fileId || fileTransferItem.Location.ToPathString() == filePath.ToPathString();
                                }
                            }

                            return false;
                        }).OrderByDescending(fileTransferItem => fileTransferItem.Request?.RequestedAt).FirstOrDefault();

            // The fresh item is returned without being added to `_fileTransferItems`, and its
            // status stays at its default unless the next step sets it.
            if (localActualFileTransferItem == null)
            {
                localActualFileTransferItem = new()
                {
                    Description = "Actual Download",
                    FileId = fileId,
                    Location = filePath,
                    TransferType = FileTransferType.Download,
                };
            }

            // When the computed status is None, a found item keeps its own status; for example, an
            // item that is still Downloading stays Downloading when version management reports
            // NotDownloaded.
            if (calculatedDownloadStatus != FileTransferStatus.None)
            {
                localActualFileTransferItem.Status = calculatedDownloadStatus;
            }

            return localActualFileTransferItem;
        }

        /// <summary>
        /// Builds a placeholder item with status None for a file that has no transfer record,
        /// wrapped in an already completed task.
        /// </summary>
        private Task<FileTransferItem> GetVoidFileTransferItem(
            long fileId, 
            string filePath, 
            Action<FileTransferItemInformationOptions> configurator = null)
        {
            var voidFileTransferItem = new FileTransferItem()
            {
                Description = "None",
                FileId = fileId,
                Location = filePath,
                Status = FileTransferStatus.None,
            };

            return Task.FromResult(voidFileTransferItem);
        }

        #endregion

        /// <summary>
        /// Explicit interface implementation, so it is reachable only through
        /// `IExceptionProcessor&lt;EmailBackupProfile&gt;`.
        /// </summary>
        async Task<EmailBackupProfile> IExceptionProcessor<EmailBackupProfile>.ProcessActivityExceptionAsync(ActivityException<EmailBackupProfile> exception)
        {
            var subject = exception.Subject;

            var backupFile = subject.BackupFile;

            // While the backup file is syncing, the profile is returned untouched and no reset
            // handling runs; the message and the method name are handed to `IsSyncing`.
            if (backupFile.IsSyncing("Skipping reset flow for email backup file with missing cloud-side signature", nameof(IExceptionProcessor<EmailBackupProfile>.ProcessActivityExceptionAsync)))
            {
                return subject;
            }

            // True for error code 40401, for the NotFound or InvalidArguments types, for any of
            // the listed codes such as both 40346 and -40346, or for either of the two exact
            // messages.
            var resetRequiredDueToPossibleCloudSideFileDeletion =
                exception.ErrorCode == 40401 ||
                exception.Type is ActivityExceptionType.NotFound or ActivityExceptionType.InvalidArguments ||
                exception.ErrorCode is -40346 or 40346 or 40347 or 40348 or 40356 ||
                exception.ErrorCode == 40309 ||
                exception.ErrorCode == 40351 ||
                exception.ErrorCode == 40306 ||
                exception.Message == "The Status Is Not a Viewable" ||
                exception.ErrorCode == 40308 ||
                exception.Message == "The Status Is Not a Deletable";

            // The exception is rebound to the backup file, and whatever file the file exception
            // processor returns replaces the profile's backup file.
            subject.BackupFile = await _fileExceptionProcessor.ProcessActivityExceptionAsync(
                                                    exception.AttachSubject(backupFile));

            return subject;
        }
    }
}
