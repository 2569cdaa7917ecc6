/*
 * Works out the upload state of one local file by matching the server's synchronization entries
 * against its path, then writes that state into the newest tracked upload item for the file.
 * Entries come from _fileUploadService and are filtered by ToPath. From these, the newest
 * in-progress entry and the newest completed entry are picked. Those two entries decide the
 * status, the lengths and the finish time. A matching item from _fileTransferItems is reused when
 * one exists; otherwise a new item is built from the arguments.
 */
using Sytetor.Backup.Desktop.FileSystem.Service.Abstraction;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.File.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.Scan;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service.Api;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using CommunicationModel = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using FileTransferItem = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations.FileTransferItem;
using Synchronization = Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using FileVersionInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileVersionInfo;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService
    {
        #region FILE UPLOAD

        public async Task<FileTransferItem> GetUploadInformationOfFileAsync(string filePath, long fileId)
        {
            // Each call fetches the whole synchronization list. Matching is by exact ToPath string
            // equality, so a path written differently finds no entries and yields Unknown.
            var uploadInformationofAllFilesResponse = await _fileUploadService.GetSynchronizationListAsync();

            var uploadInformationof_AllFiles
                = uploadInformationofAllFilesResponse.Data.ToList();

            var uploadInformationof_SelectedFile
                = uploadInformationof_AllFiles.Where
                (
                    upload => upload.ToPath == filePath

                ).ToList();

            // Newest entry whose Progress lies strictly between 0 and 1, meaning partly
            // transferred; if one exists, the status is Transferring.
            var customUpload = uploadInformationof_SelectedFile.OrderByDescending
                (
                    upload => upload.SyncTime

                ).FirstOrDefault
                (
                    upload => upload.Progress > 0 && upload.Progress < 1
                );

            // Newest entry with Progress of 1 or more; its IsSuccessful flag chooses between
            // Succeeded and Failed.
            var successfulUpload = uploadInformationof_SelectedFile.OrderByDescending
                (
                    upload => upload.SyncTime

                ).FirstOrDefault(upload => upload.Progress >= 1);

            // Checks run in order: an in-progress entry gives Transferring, no entries gives
            // Unknown, all-zero progress gives Queued, then the completed entry's IsSuccessful
            // decides. A null completed entry falls through ?? true to Succeeded.
            var calculatedUploadStatus = customUpload != null ?
                FileTransferStatus.Transferring :
                    !uploadInformationof_SelectedFile.Any() ? FileTransferStatus.Unknown :
                        uploadInformationof_SelectedFile.All(upload => upload.Progress == 0) ?
                            FileTransferStatus.Queued :
                                successfulUpload?.IsSuccessful ?? true ?
                                    FileTransferStatus.Succeeded :
                                        FileTransferStatus.Failed;

            // Takes the most recently finished upload item for this file id, or a new one carrying
            // the given path and id.
            var uploadInfo = _fileTransferItems.Where(item => item.FileId == fileId && item.TransferType == FileTransferType.Upload)
                    .OrderByDescending(item => item.FinishedAt)
                .FirstOrDefault() ?? new FileTransferItem()
            {
                Description = "Actual Upload",
                FileId = fileId,
                Location = filePath,
                TransferType = FileTransferType.Upload
            };

            // With Unknown status, the item is returned exactly as found or built.
            if (calculatedUploadStatus != FileTransferStatus.Unknown)
            {
                uploadInfo.Status = calculatedUploadStatus;

                uploadInfo.TotalLength =
                    customUpload?.Length ?? successfulUpload?.Length ?? 0;

                // The in-progress entry wins over the completed one for both factors. For example,
                // Progress 0.25 and Length 4000 give 1000, and a missing entry makes the product
                // null, hence 0.
                uploadInfo.CompletedLength =
                    (long)(
                        (customUpload?.Progress ?? successfulUpload?.Progress)
                    * (
                        customUpload?.Length ?? successfulUpload?.Length) ?? 0);

                uploadInfo.StartedAt = default;

                // Null when no completed entry exists, as on a first upload that is still
                // transferring.
                uploadInfo.FinishedAt =
                    successfulUpload?.SyncTime;
            }

            return uploadInfo;
        }

        #endregion
    }
}
