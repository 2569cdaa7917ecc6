/*
 * Tracks which local e-mail files are monitored for backup and runs their cloud uploads, downloads
 * and version lookups. Monitoring is stored as the EmailBackup flag on each local file-system
 * entry, set or cleared through the discovery service. GetMonitoredEmailFilesAsync filters the
 * available files by that flag and asks the cloud service for their transfer statuses.
 * BackupEmailFilesAsync builds on it: it reads the monitored list, starts a backup session with
 * it, then uploads the selected ids. Each method runs its work inside TryServiceResponseAsync, and
 * ThrowIfFailed calls there turn failed inner responses into exceptions.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

using System;
using global::Sytetor.Backup.Desktop.Interoperability.Base.Context;
using global::Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using global::Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using global::Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using global::Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using ManagedFileSystemEntryType = global::Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Autofac;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    #region IMPLEMENTED METHODS
    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetMonitoredEmailFilesAsync(
        IServiceRequest<FileTransferItemInformationOptions> request)
    {
        return await TryServiceResponseAsync(
            async () =>
            {
                var emailFilesResponse = await GetAvailableEmailFilesAsync(request);
                emailFilesResponse.ThrowIfFailed("Invalid response!");
                
                // HasFlag keeps entries whose ManagedType carries EmailBackup alongside other
                // flags, so a file marked both EmailBackup and something else still counts as
                // monitored.
                var emailFileIds = emailFilesResponse.Data.ToList()
                    .Where(entry => entry.ManagedType.HasFlag(ManagedFileSystemEntryType.EmailBackup))
                    .ToList();

                var messageFactory = _fileSystemCloudService.Context.MessageFactory;
                // request.Data, the caller's options, passes straight into the query. The
                // IncludeLocalFileInstance option set by BackupEmailFilesAsync therefore reaches
                // the status lookup.
                var fileQuery = messageFactory.CreateFileTransferStatusQuery(
                    _fileTransferIdForEmailBackups,
                    ApplicationDomain.EmailBackup,
                    null, // Any Transfer type.
                    emailFileIds.Select(file => file.Id).ToArray(),
                    request.Data);

                var transferStatusResponse =
                    await _fileSystemCloudService.GetFileTransferStatusAsync(request.Reuse(fileQuery));
                
                transferStatusResponse.ThrowIfFailed("Invalid response!");

                // A null status list from the cloud service becomes an empty sequence, so callers
                // can enumerate the result without a null check.
                return transferStatusResponse.Data ?? Array.Empty<FileTransferItem>();
            });
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetMonitoredEmailFileVersionsAsync(
        IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(
            async () =>
            {
                // The item set wraps the single requested file id under the EmailBackup domain.
                // The request is built fresh from this service's message factory with this as
                // sender, not through request.Reuse as the other methods do.
                var itemSetRequest = Context.MessageFactory.CreateServiceRequest(
                    this,
                    _fileSystemCloudService.Context.ObjectFactory.CreateDomainItemSet(ApplicationDomain.EmailBackup,
                        new[] { request.Data }));
                
                var response = await _fileSystemCloudService.GetFileVersionsAsync(itemSetRequest);
                
                response.ThrowIfFailed("Invalid response!");

                return response.Data ?? Array.Empty<FileVersionInfo>();
            });
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> BackupEmailFilesAsync(IServiceRequest<long[]> request)
    {
        return await TryServiceResponseAsync(
            async () =>
            {
                // The backup session (the cloud's PST files and schedule items) covers every
                // monitored e-mail file; an empty id list backs up all of them, otherwise the
                // requested ones among them.
                var monitoredEmailFiles = (await GetMonitoredEmailFilesAsync(request.Reuse(new FileTransferItemInformationOptions { IncludeLocalFileInstance = true })))
                    .ThrowIfFailed("Invalid response!").Data.ToList();
                // The session starts before the id filter and before the upload request, so it
                // receives the full monitored list even when only some files are requested.
                await _emailBackupSessionManager.StartSessionAsync(monitoredEmailFiles);
                // Distinct collapses repeated transfer items for one file. Ids not among the
                // monitored files are dropped. For example, monitored ids 5, 5, 7 give [5, 7] for
                // an empty request, and a request of [7, 9] gives [7].
                var fileIds = monitoredEmailFiles.Select(item => item.FileId).Distinct()
                    .Where(fileId => request.Data.Length == 0 || request.Data.Contains(fileId)).ToArray();

                // Uploads run under the email backup transfer id with TrackEach, which ties
                // them to the statuses that GetMonitoredEmailFilesAsync reads back.
                var fileTransferRequest = _fileSystemCloudService.
                    Context.MessageFactory.CreateFileUploadRequest(
                        _fileTransferIdForEmailBackups,
                        ApplicationDomain.EmailBackup,
                        TrackingBehaviour.TrackEach,
                        fileIds);

                var response = await _fileSystemCloudService.StartFileTransferAsync(request.Reuse(fileTransferRequest));

                response.ThrowIfFailed("Operation failed!");

                // Unlike the two query methods, the upload result is returned as is, with no
                // fallback to an empty sequence.
                return response.Data;
            });
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<bool>> AddMonitoredEmailFilesAsync(
        IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
    {
        return await TryServiceResponseAsync(
            async () =>
            {
                foreach (var fileReference in request.Data)
                {
                    // Validation runs once per file inside the loop. If it fails partway, files
                    // handled earlier in the loop keep their updated flags.
                    if (!ValidateEmailBackupIntervention(out var failureReason))
                        throw Context.MessageFactory.CreateComponentException(this, failureReason);

                    var fileResponse = await _fileSystemDiscoveryService.GetFileSystemEntryAsync(
                        request.Reuse(fileReference));
                    
                    // ThrowIfFailedOrNull rejects both a failed lookup and a successful one with
                    // no entry, which makes the null-forgiving access below hold.
                    fileResponse.ThrowIfFailedOrNull("Unable to find specified file!");

                    var file = fileResponse.Data!;

                    // The file's extension must match one of the policy's e-mail extensions,
                    // ignoring letter case. A listed value and an extension that differ only in
                    // case still match; a file with no match stops the whole loop.
                    if (!Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(extension => string.Equals(extension, file.Extension, StringComparison.OrdinalIgnoreCase)))
                        throw Context.MessageFactory.CreateComponentException(this, "Specified file is not type of Email files!");
                    
                    // Plain assignment replaces every other flag the entry had. An entry with
                    // EmailBackup plus another flag ends with EmailBackup alone, unlike removal,
                    // which clears just one bit.
                    file.ManagedType = ManagedFileSystemEntryType.EmailBackup;

                    var updateResponse = await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(
                        request.Reuse(file));

                    updateResponse.ThrowIfFailedOrNull("Unable to de-mark the specified file as to be backed-up!");
                }

                // True is returned only after every reference has been validated and updated; any
                // failure throws before this point.
                return true;
            }, false);
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<bool>> RemoveMonitoredEmailFilesAsync(
        IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
    {
        return await TryServiceResponseAsync(
            async () =>
            {
                foreach (var fileReference in request.Data)
                {
                    if (!ValidateEmailBackupIntervention(out var failureReason))
                        throw Context.MessageFactory.CreateComponentException(this, failureReason);

                    var fileResponse = await _fileSystemDiscoveryService.GetFileSystemEntryAsync(
                        request.Reuse(fileReference));
                    
                    fileResponse.ThrowIfFailedOrNull("Unable to find specified file!");

                    var file = fileResponse.Data!;
                    
                    // Only the EmailBackup bit is cleared, and any other flags stay. An entry that
                    // was never marked is still written back unchanged.
                    file.ManagedType &= ~ManagedFileSystemEntryType.EmailBackup;

                    var updateResponse = await _fileSystemDiscoveryService.UpdateLocalFileSystemEntryAsync(
                        request.Reuse(file));

                    updateResponse.ThrowIfFailedOrNull("Unable to de-mark the specified file as to be backed-up!");
                }

                return true;
            }, false);
    }

    /// <inheritdoc />
    public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> DownloadEmailFilesAsync(
        IServiceRequest<LocatedDomainItemSet<FileIdVersionPair>> request)
    {
        // Location tells the cloud service where to place the files. Items are id and version
        // pairs, so a specific version of each file can be fetched.
        return await TryServiceResponseAsync(
            async () =>
            {
                // Downloads use their own transfer id and TrackingBehaviour.NoTracking, unlike the
                // TrackEach used for uploads.
                var fileDownloadRequest = _fileSystemCloudService.Context.MessageFactory.CreateFileDownloadRequest(
                    _fileTransferIdForEmailBackupDownloads,
                    ApplicationDomain.EmailBackup,
                    TrackingBehaviour.NoTracking,
                    request.Data.Location,
                    request.Data.Items.ToArray());

                // The download request goes through the same StartFileTransferAsync entry point
                // that uploads use; only the request built above differs.
                var response = await _fileSystemCloudService.StartFileTransferAsync(request.Reuse(fileDownloadRequest));

                response.ThrowIfFailed("Invalid response!");

                // As with uploads, response.Data is returned without substituting an empty
                // sequence.
                return response.Data;
            });
    }
    #endregion
}
