/*
 * Exposes e-mail backup operations built on a local file-system discovery service and a cloud file
 * service. Listing and backup start from local file state and send the matching file ids to the
 * cloud service under the e-mail backup transfer id. Downloads use a separate download transfer id
 * and ask for tracking. Adding and removing monitored files rewrite the ManagedType flags of each
 * local entry in turn. Every method runs its body inside TryServiceResponseAsync, and a failed
 * inner response is turned into an exception by the ThrowIfFailed helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.User.Output;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.ProofOfConcept.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.ProofOfConcept.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.ProofOfConcept.Format;
using Sytetor.Backup.Desktop.Interoperability.Domains.ProofOfConcept.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

/// <summary>
/// Defines a service that manages the monitoring, backup and restore of e-mail files.
/// </summary>
public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    #region Methods

    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetMonitoredEmailFilesAsync(
        IServiceRequest<FileTransferItemInformationOptions> request)
    {
        // The inner calls run in order: first the locally available entries, then the cloud
        // transfer status for the e-mail subset of them.
        return await TryServiceResponseAsync(async () =>
        {
            var response = await GetAvailableEmailFilesAsync(request);

            response.ThrowIfFailed("Invalid response!");

            // The equality test keeps only entries whose ManagedType is exactly EMailFile, so an
            // entry carrying EMailFile together with other flags does not match. The query is lazy
            // and is first enumerated by the ToArray in the status query below.
            var choices = response.Data!.ToList().Where(entry => entry.ManagedType == ManagedFileSystemEntryType.EMailFile);

            // Passing transferType as null leaves the query unfiltered by transfer type, and the
            // caller's options in request.Data go through unchanged.
            var queryReq = _fileSystemCloudService.Context.MessageFactory.CreateFileTransferStatusQuery(
                transferId: _fileTransferIdForEmailBackups,
                applicationDomain: ApplicationDomain.EMail,
                transferType: null,
                fileIds: choices.Select(file => file.Id).ToArray(),
                queryOptions: request.Data);

            var transferResponse = await _fileSystemCloudService.GetFileTransferStatusAsync(
                request.Reuse(queryReq));

            transferResponse.ThrowIfFailed("Invalid response!");

            // A null payload becomes an empty array, so callers get an empty sequence instead of
            // null.
            return transferResponse.Data ?? Array.Empty<FileTransferItem>();
        });
    }

    /// <inheritdoc />
    public Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetMonitoredEmailFileVersionsAsync(
        IServiceRequest<long> request)
    {
        // This method is not async itself and hands back the task from TryServiceResponseAsync
        // directly.
        return TryServiceResponseAsync(async () =>
        {
            // A new request is built with this service as sender, instead of reusing the incoming
            // request. It pairs the EMail domain with the single file id in request.Data.
            var requestSet = Context.MessageFactory.CreateServiceRequest(
                sender: this,
                data: _fileSystemCloudService.Context.ObjectFactory.CreateDomainItemSet(
                    ApplicationDomain.EMail,
                    request.Data));

            var fileVersionsResponse = await _fileSystemCloudService.GetFileVersionsAsync(requestSet);

            fileVersionsResponse.ThrowIfFailed("Invalid response!");

            return fileVersionsResponse.Data ?? Array.Empty<FileVersionInfo>();
        });
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> BackupEmailFilesAsync(
        IServiceRequest<long[]> request)
    {
        // No failureResult is given here, unlike the add and remove methods.
        var output = await TryServiceResponseAsync(
            async () =>
            {
                // validate business triage intervention
                if (!ValidateEmailBackupIntervention(out var failureReason))
                {
                    // Throwing here stops the body before any file status is read or any transfer
                    // is started.
                    throw Context.MessageFactory.CreateComponentException(this, failureReason);
                }

                // Only file versions are requested, which is enough to build the id and version
                // pairs for the upload.
                var fileStatus = await _fileSystemDiscoveryService.GetFileStatusAsync(returnFileVersionsOnly: true);

                fileStatus.ThrowIfFailedOrNull();

                // Only status items whose Id appears in request.Data are uploaded. Requested ids
                // with no status item are left out without error, and a duplicate id in the
                // request adds no second pair. Uploads use TrackingBehaviour.None and no location.
                var uploadRequest = _fileSystemCloudService.Context.MessageFactory.CreateFileUploadRequest(
                    transferId: _fileTransferIdForEmailBackups,
                    applicationDomain: ApplicationDomain.EMail,
                    trackingBehaviour: TrackingBehaviour.None,
                    location: null,
                    fileIdVersionPairs: fileStatus.Data!.Items
                        .Where(file => request.Data!.Contains(file.Id))
                        .Select(file => file.CreateFileIdVersionPair()).ToArray());

                var response = await _fileSystemCloudService.StartFileTransferAsync(request.Reuse(uploadRequest));

                response.ThrowIfFailed("Invalid response!");

                // The transfer data is returned as it is, with no empty-array fallback like the
                // one in the listing methods.
                return response.Data;

            });

        return output;
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<bool>> AddMonitoredEmailFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
    {
        // failureResult: false sets the value carried by the response when the body throws.
        return await TryServiceResponseAsync(async () =>
        {
            // validate business triage intervention
            if (!ValidateEmailBackupIntervention(out var failureReason))
            {
                // The intervention check runs once, before any entry is touched. An empty request
                // still has to pass it before true is returned.
                throw Context.MessageFactory.CreateComponentException(this, failureReason);
            }

            // Items are handled one at a time. If one fails partway, the entries before it stay
            // updated in the local store, and the response carries false.
            foreach (var item in request.Data!)
            {
                // get existing managed file system entry
                var fileResponse = await _fileSystemDiscoveryService.GetFileSystemEntryAsync(
                    request.Reuse(item));

                // validate
                fileResponse.ThrowIfFailedOrNull("Unable to find specified file!");

                // The assignment below replaces the whole ManagedType value with EMailFile alone,
                // so any other flags the entry carried are dropped.
                var entry = fileResponse.Data!;

                // remove existing flags
                entry.ManagedType = ManagedFileSystemEntryType.EMailFile;

                // write entry to local store
                (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(
                        request.Reuse(entry)))
                    .ThrowIfFailedOrNull("Unable to de-mark the specified file as to be backed-up!");
            }

            return true;
        }, failureResult: false);
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<bool>> RemoveMonitoredEmailFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // With an empty request the loop body never runs, so the intervention check is skipped
            // and true is returned.
            foreach (var item in request.Data!)
            {
                // validate business triage intervention
                if (!ValidateEmailBackupIntervention(out var failureReason))
                {
                    // The check sits inside the loop, so it is evaluated again for each item. If
                    // it starts failing midway, the remaining items are left unchanged.
                    throw Context.MessageFactory.CreateComponentException(this, failureReason);
                }

                // get existing managed file system entry
                var fileResponse = await _fileSystemDiscoveryService.GetFileSystemEntryAsync(
                    request.Reuse(item));

                // validate
                fileResponse.ThrowIfFailedOrNull("Unable to find specified file!");

                // Only the EMailFile bit is cleared below. Other flags are kept, so an entry
                // flagged EMailFile plus one other flag keeps just that other flag.
                var entry = fileResponse.Data!;

                // remove existing flags
                entry.ManagedType &= ~ManagedFileSystemEntryType.EMailFile;

                // write entry to local store
                (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(
                        request.Reuse(entry)))
                    .ThrowIfFailedOrNull("Unable to de-mark the specified file as to be backed-up!");
            }

            // Reaching this line means every entry was found and written back to the local store.
            return true;
        }, failureResult: false);
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> DownloadEmailFilesAsync(
        IServiceRequest<LocatedDomainItemSet<FileIdVersionPair>> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // The download transfer id is kept apart from the backup id. The target location comes
            // from the request, and the requested id and version pairs are passed on as they are.
            var downloadRequest = _fileSystemCloudService.Context.MessageFactory.CreateFileDownloadRequest(
                transferId: _fileTransferIdForEmailBackupDownloads,
                applicationDomain: ApplicationDomain.EMail,
                trackingBehaviour: TrackingBehaviour.Track,
                location: request.Data!.Location,
                fileIdVersionPairs: request.Data!.Items.ToArray());

            var downloadResponse = await _fileSystemCloudService.StartFileTransferAsync(
                request.Reuse(downloadRequest));

            downloadResponse.ThrowIfFailed("Invalid response!");

            // As in the backup method, the transfer data is returned without an empty-array
            // fallback.
            return downloadResponse.Data;
        });
    }

    #endregion Methods
}
