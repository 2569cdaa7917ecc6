/*
 * Turns file transfer requests into FileTransferItem lists, and for id/version pairs also carries
 * them out. The pair overload builds items through ProcessFileTransferRequestAsync, then runs each
 * pending one. Downloads go to the version management service, and every other item goes to
 * StartFileSynchronizationAsync. Each item's status and message are set from the response. The id
 * overload runs synchronization over the requested ids and only plans pending items. Files that
 * exist only in the cloud become downloads, and files that exist only locally become uploads. Both
 * overloads call EnsureMonitoringStartedAsync before any other work.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public partial class FileSystemCloudService : ServiceBase<IFileSystemContext>, IFileSystemCloudService
    {
        #region IFileSystemCloudService

        /// <inheritdoc />
        public async Task<IServiceResponse<List<FileTransferItem>>> GetCloudFileTransferRequestsAsync(IServiceRequest<FileTransferRequest<FileIdVersionPair>> request)
        {
            // Any exception raised while building or running items is returned as an error
            // response instead of being thrown.
            try
            {
                await EnsureMonitoringStartedAsync();

                // Including the cloud file instance gives download items a fallback to the cloud's
                // latest version when the request names no version.
                var fileTransferItems = (await ProcessFileTransferRequestAsync(request.Data, options =>
                {
                    options.IncludeCloudFileInstance = true;
                })).ToList();

                foreach (var fileTransferItem in fileTransferItems)
                {
                    // Items the processing step did not leave pending are returned as they are,
                    // without being run.
                    if (fileTransferItem.Status != FileTransferStatus.Pending) continue;

                    if (fileTransferItem.TransferType == FileTransferType.Download)
                    {
                        // The version is the requested one if given, else the cloud file's last
                        // version, else 0. For example, with no requested version and a cloud last
                        // version of 4, version 4 is downloaded.
                        var downloadRequest = new DownloadVersionRequest
                        {
                            File = fileTransferItem.File,
                            VersionNumber = (int)(fileTransferItem.VersionNumber ?? fileTransferItem.CloudFile?.LastVersion.VersionNumber ?? 0),
                            Destination = fileTransferItem.Location
                        };

                        var serviceRequest = Context.MessageFactory.CreateServiceRequest(this, downloadRequest);
                        var response = await _versionManagementService.DownloadVersionAsync(serviceRequest);

                        // An item is completed only when the call succeeded and returned true. A
                        // successful response whose data is false still counts as failed.
                        fileTransferItem.Status = response.IsSuccessful && response.Data
                            ? FileTransferStatus.Completed
                            : FileTransferStatus.Failed;
                        // A failed item gets the response's exception message, or null when the
                        // response has no exception.
                        fileTransferItem.Message = fileTransferItem.Status == FileTransferStatus.Completed
                            ? null
                            : response.Exception?.Message;
                    }
                    else
                    {
                        // Every item that is not a download, uploads included, is handled by
                        // synchronizing the file itself.
                        var serviceRequest = Context.MessageFactory.CreateServiceRequest(this, fileTransferItem.File);
                        var response = await StartFileSynchronizationAsync(serviceRequest);

                        fileTransferItem.Status = response.IsSuccessful && response.Data
                            ? FileTransferStatus.Completed
                            : FileTransferStatus.Failed;
                        fileTransferItem.Message = fileTransferItem.Status == FileTransferStatus.Completed
                            ? null
                            : response.Exception?.Message;
                    }
                }

                return ServiceResponse.Successful(fileTransferItems);
            }
            catch (Exception exception)
            {
                return ReportExceptionAsServiceError<List<FileTransferItem>>(exception);
            }
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<List<FileTransferItem>>> GetCloudFileTransferRequestsAsync(IServiceRequest<FileTransferRequest<long>> request)
        {
            // This overload has no try/catch, so exceptions reach the caller. Its items stay
            // pending and are not run here.
            await EnsureMonitoringStartedAsync();

            var results = new List<FileTransferItem>();

            // File instances are included so each result can be checked for a cloud copy and a
            // local copy.
            var response = await StartSynchronizationAsync(request.Data.Requests, options => options.IncludeFileInstance = true);
            // Only results whose id is in the request are kept, so extra results from
            // synchronization produce no items.
            var synchronizationInfos =
                from synchronizationInfo in response.Data
                where synchronizationInfo.CloudFile != null && synchronizationInfo.LocalFile == null && request.Data.Requests.Contains(synchronizationInfo.File.Id) == true
                select synchronizationInfo;

            foreach (var synchronizationInfo in synchronizationInfos)
            {
                // The download destination joins the first local root with the cloud path, which
                // requires at least one configured local root.
                results.Add(new FileTransferItem
                {
                    Status = FileTransferStatus.Pending,
                    TransferType = FileTransferType.Download,
                    File = synchronizationInfo.File,
                    Location = Path.Combine(_localizationService.Preferences.LocalRoots[0], synchronizationInfo.CloudFilePath),
                    VersionNumber = synchronizationInfo.CloudFile.LastVersion.VersionNumber,
                    CloudFile = synchronizationInfo.CloudFile
                });
            }

            // Files on both sides, or on neither, fall outside both queries and produce no item.
            synchronizationInfos =
                from synchronizationInfo in response.Data
                where synchronizationInfo.CloudFile == null && synchronizationInfo.LocalFile != null && request.Data.Requests.Contains(synchronizationInfo.File.Id) == true
                select synchronizationInfo;

            foreach (var synchronizationInfo in synchronizationInfos)
            {
                // The upload target joins the primary cloud root's Uri with the file path.
                // CloudFile is always null here because of the filter.
                results.Add(new FileTransferItem
                {
                    Status = FileTransferStatus.Pending,
                    TransferType = FileTransferType.Upload,
                    File = synchronizationInfo.File,
                    Location = Path.Combine(_localizationService.Preferences.PrimaryCloudRoot.Uri, synchronizationInfo.File.Path),
                    VersionNumber = synchronizationInfo.File.LocalVersion.VersionNumber,
                    CloudFile = synchronizationInfo.CloudFile
                });
            }

            // Downloads come before uploads, each group in the order of the synchronization
            // results.
            return ServiceResponse.Successful(results);
        }

        #endregion
    }
}
