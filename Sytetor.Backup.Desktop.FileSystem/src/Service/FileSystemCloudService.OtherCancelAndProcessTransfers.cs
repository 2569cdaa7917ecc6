/*
 * Cancels and runs queued file transfers for the cloud service. CancelFileTransfersAsync asks the
 * version-management or upload service to stop each distinct requested file. When that stop does
 * not fail, it marks the matching items in the shared _fileTransferItems list as cancelled.
 * ProcessCloudOperationRequestAsync filters a request through ProcessFileTransferRequestAsync,
 * then runs each unprocessed item in turn, either downloading a version or starting
 * synchronization. It records completion or failure on the item itself.
 */
using System.Runtime.InteropServices;
using Sytetor.Backup.Desktop.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Exception;
using Sytetor.Backup.Desktop.Interoperability.Base.Exception.Operation;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Cryptography.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service.Proxy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService
    {
        /// <inheritdoc/>
        public async Task<List<FileTransferItem>> CancelFileTransfersAsync(IServiceRequest<FileTransferRequest<long>> request)
        {
            var cancelRequest = request.Data;
            // Distinct drops repeated ids so each file gets one cancel call, e.g. [5, 5, 7]
            // becomes [5, 7].
            var cancelRequestedFileIds = cancelRequest.Items.Distinct().ToList();

            var fileTransferItems = new List<FileTransferItem>();

            foreach ( var cancelRequestedFileId in cancelRequestedFileIds )
            {
                // Starts false, so a download outside the two active states, or an upload with no
                // synchronization entry, still counts as cancelled and its queued items get
                // marked.
                var isCancellationFailed = false;

                var fileIdMessage = Context.MessageFactory.CreateServiceRequest<long>(this, cancelRequestedFileId);

                if ( cancelRequest.TransferType == FileTransferType.Download )
                {
                    var status = (await _versionManagementService.QueryDownloadStatus(fileIdMessage))!.Data;

                    // Only these two states lead to a cancel call; any other status skips it.
                    if ( status is DownloadStatus.BuildingVersion or DownloadStatus.DownloadingChunks )
                    {
                        // An exception from the cancel call counts as a failed cancellation, so
                        // the queued items are left untouched.
                        try
                        {
                            var response = await _versionManagementService.CancelDownloadAsync(fileIdMessage);

                            // The cancel counts as failed when the response is unsuccessful or
                            // when it succeeds but carries false.
                            isCancellationFailed = !response.IsSuccessful || !response.Data;
                        }
                        catch
                        {
                            isCancellationFailed = true;
                        }
                    }
                }
                else if ( cancelRequest.TransferType == FileTransferType.Upload )
                {
                    var file = await _fileRepository.GetAsync(cancelRequestedFileId, "Parent");
                    var synchronizationInfos = (await _fileUploadService.GetSynchronizationListAsync())!.Data;
                    // The upload is found by comparing the file's Location with each
                    // synchronization entry; only a match triggers a cancel call.
                    var uploadingInformation = synchronizationInfos.FirstOrDefault(it => it.Location == file!.Location);

                    if ( uploadingInformation is not null )
                    {
                        var response = await _fileUploadService.CancelUploadAsync(fileIdMessage);
                        // This branch has no try/catch, so an exception from CancelUploadAsync
                        // leaves the method instead of being counted as a failed cancellation.
                        isCancellationFailed = !response.IsSuccessful || !response.Data;
                    }
                }

                // On failure, items for this id keep their current status and are left out of the
                // result.
                if ( isCancellationFailed )
                    continue;

                // Selects items with the same domain and transfer type whose request lists this
                // id. An item listing both 5 and 7 is marked on either cancel and, when both are
                // requested, is added to the result twice.
                var userCancelledFileTransferItems = _fileTransferItems
                    .Where(_ => _.Request.Domain == cancelRequest.Domain && _.TransferType == cancelRequest.TransferType)
                    .Where(_ => _.Request.Items.Contains(cancelRequestedFileId))
                    .ToList();

                foreach ( var fileTransferItem in userCancelledFileTransferItems )
                {
                    fileTransferItem.Status = FileTransferStatus.Cancelled;
                    fileTransferItem.Message = "Cancelled by the user!";
                    fileTransferItems.Add(fileTransferItem);
                }
            }

            return fileTransferItems;
        }

        /// <inheritdoc/>
        public async Task<List<FileTransferItem>> ProcessCloudOperationRequestAsync(IServiceRequest<FileTransferRequest<FileIdVersionPair>> request)
        {
            // The options callback sets IncludeCloudFileInstance; the download branch reads
            // item.CloudFile for its version fallback.
            var filterFileTransferItemResult = (await ProcessFileTransferRequestAsync(request.Data, options => options.IncludeCloudFileInstance = true)).ToList();

            foreach ( var item in filterFileTransferItemResult )
            {
                // Items given another status during filtering are returned unchanged.
                if ( item.Status != FileTransferStatus.Unprocessed )
                    continue;

                if ( item.TransferType == FileTransferType.Download )
                {
                    // The version is the item's own VersionNumber, else the cloud file's last
                    // version, else 0. For example, a null VersionNumber with a last version of 4
                    // gives 4.
                    var request_DownloadVersion = new DownloadVersionRequest { File = item.File, VersionNumber = (int)(item.VersionNumber ?? item.CloudFile?.LastVersion.VersionNumber ?? 0), Destination = item.Location };
                    var serviceRequest_DownloadVersion = Context.MessageFactory.CreateServiceRequest(this, request_DownloadVersion);

                    var result = await _versionManagementService.DownloadVersionAsync(serviceRequest_DownloadVersion);

                    // Completed needs both a successful call and true data. On failure the message
                    // is the exception's, which stays null if the result carries no exception.
                    item.Status = (result.IsSuccessful && result.Data) ? FileTransferStatus.Completed : FileTransferStatus.Failed;
                    item.Message = item.Status == FileTransferStatus.Completed ? null : result.Exception?.Message;
                }
                else
                {
                    var request_UploadFile = Context.MessageFactory.CreateServiceRequest(this, item.File);
                    // Every transfer type other than Download goes to synchronization.
                    var result = await StartFileSynchronizationAsync(request_UploadFile);

                    item.Status = (result.IsSuccessful && result.Data) ? FileTransferStatus.Completed : FileTransferStatus.Failed;
                    item.Message = item.Status == FileTransferStatus.Completed ? null : result.Exception?.Message;
                }
            }

            // Returns the whole filtered list, including items skipped above; transfers were
            // awaited one after another.
            return filterFileTransferItemResult;
        }
    }
}
