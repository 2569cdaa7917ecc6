/*
 * Runs an email backup pass. It verifies the installation, checks the backup activity, gathers
 * monitored email files, starts a backup session for them and hands their ids to the cloud file
 * service for upload. One linked token lets either the service's own cancellation source or the
 * caller's token stop the installation check, the file query and the transfer. The last-backup
 * time is set only when there was nothing to upload or when the transfer response did not fail. A
 * helper reports whether any of a set of file references has a configured email extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Windows.Model;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    public async Task<IEnumerable<FileTransferItem>> BackupEmailFilesAsync(IServiceRequest<long[]> request)
    {
        // Combining both tokens means that stopping the service or cancelling the request will
        // both abort the awaited calls below.
        var cancellationToken = CancellationTokenSource
            .CreateLinkedTokenSource(CancellationTokenSource.Token, request.CancellationToken).Token;

        var linkedRequest = request.Reuse(request.Data, cancellationToken: cancellationToken);

        var verifyInstallationResponse = await _installationService.VerifyCurrentInstallationAsync(linkedRequest);
        verifyInstallationResponse.ThrowIfFailedOrNot(true, "Invalid response!");

        // An invalid activity is only logged and not thrown, so the caller gets an empty result
        // instead of an exception.
        if (!ValidateEmailBackupActivity(out var backupActivityInvalidMessage))
        {
            Logger.LogWarning("Unable to backup email files: {EmailBackupActivityValidationMessage}",
                backupActivityInvalidMessage);
            return Array.Empty<FileTransferItem>();
        }

        var monitoredEmailFilesResponse = await GetMonitoredEmailFilesAsync(linkedRequest.Reuse(
            _fileSystemCloudService.Context.ObjectFactory.CreateFileTransferItemInitializationOptions(hasMonitoredFiles: true, hasValidPaths: true)));
        monitoredEmailFilesResponse.ThrowIfFailed("Invalid response!");
        // The validity check runs and logs for every file. Its result decides inclusion only when
        // the request source is the type named here; any other source keeps every monitored file.
        var files = monitoredEmailFilesResponse.Data.Where(item =>
                new Func<bool>(() =>
                {
                    var isValid = IsFileTransferValid(item, out var validationMessage);
                    Logger.LogDebug("{Path} will {WillBeBackedUp} be backed up: {ValidationResult}",
                        item.File?.Path, isValid ? "" : " not", validationMessage);
                    return isValid;
                }).Invoke() ||
                request.Source.GetType().FullName != "Sytetor.Backup.Desktop.ApplicationManager.Component.ModuleManager")
            .ToList();
        await _emailBackupSessionManager.StartSessionAsync(files);
        
        var fileIdToBeUploaded = files.Select(item => item.File.Id).ToArray();
        // An empty id array means every kept file is uploaded. Otherwise only requested ids that
        // are also kept remain, so with ids {4, 9} and kept {9, 12} only 9 is sent.
        if (request.Data.Any())
            fileIdToBeUploaded = request.Data.Intersect(fileIdToBeUploaded).ToArray();

        // Only the caller's token is checked here. A cancelled call with files pending leaves the
        // last-backup time unchanged, while an empty upload set still counts as a backup.
        if (request.CancellationToken.IsCancellationRequested || fileIdToBeUploaded.Count() == 0)
        {
            if (fileIdToBeUploaded.Count() == 0)
                _lastBackupDateTime = DateTime.Now;
            return Enumerable.Empty<FileTransferItem>();
        }

        var fileUploadRequest = _fileSystemCloudService.Context.MessageFactory
            .CreateFileUploadRequest(_fileTransferIdForEmailBackups, ApplicationDomain.Windows,
            TrackingBehaviour.UpdateCurrentlyLastBackedUpFileMetadata, fileIdToBeUploaded);
        fileUploadRequest.PreTransferValidator = ValidateFileForEmailBackup;
            
        var fileTransferResponse = await _fileSystemCloudService.StartFileTransferAsync(linkedRequest.Reuse(fileUploadRequest));
        fileTransferResponse.ThrowIfFailed("Invalid response!");
        _lastBackupDateTime = DateTime.Now;

        return fileTransferResponse.Data;
    }

    /// <summary>
    /// Queries each reference one at a time and returns true at the first one whose extension
    /// matches a configured email extension, ignoring case. An empty input returns false.
    /// </summary>
    async Task<bool> FilterFilesAsync(IServiceRequest<IEnumerable<FileSystemEntryReference>> request)
    {
        foreach (var file in request.Data)
        {
            var getFileInfoResponse = await _fileSystemObjectService.GetManagedFileSystemEntryAsync(
                new ServiceRequest<FileQueryInfo<FileSystemEntryReference>>(new FileQueryInfo<FileSystemEntryReference>(file)));
            var fileEntity = getFileInfoResponse.Data;
            if (Context.Configuration.GlobalPolicy.EmailFileExtensions.Any(filterExtension =>
                    string.Equals(filterExtension, fileEntity.Extension, StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }
}
