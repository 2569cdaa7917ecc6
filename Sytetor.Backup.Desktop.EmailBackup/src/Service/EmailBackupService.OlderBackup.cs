/*
 * Uploads monitored email account files to cloud storage as a single transfer.
 * BackupEmailFilesAsync verifies the installation and checks that email backup activity is
 * allowed. It then collects the monitored files, filters them and can narrow them to requested
 * ids. Next it starts an upload whose validator checks each file again, and records the backup
 * time once the transfer succeeds. IsEmailAccountFile matches a file's extension against the
 * global policy list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.EmailBackup.Service;

public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
{
    /// <inheritdoc />
    public async Task<IEnumerable<FileTransferItem>> BackupEmailFilesAsync(IServiceRequest<long[]> request)
    {
        // Cancelling either the service-wide source or the caller's token cancels every awaited
        // step below.
        var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, request.CancellationToken).Token;
    
        var combinedRequest = request.Reuse(request.Data, null, null, null, cancellationToken);
        // A failed installation check throws rather than returning an empty result.
        _ = (await _installationService.VerifyCurrentInstallationAsync(combinedRequest)).ThrowIfFailedOrNot(true, "Invalid response!");

        if (!ValidateEmailBackupActivity(out var validationResult))
        {
            Logger.LogWarning("Unable to backup email files: {EmailBackupActivityValidationMessage}", validationResult);
            return Array.Empty<FileTransferItem>();
        }
        
        var emailFilesResponse = await GetMonitoredEmailFilesAsync(combinedRequest.Reuse(_fileSystemCloudService.Context.ObjectFactory.CreateFileTransferItemInitializationOptions(true, true, false)));
        emailFilesResponse.ThrowIfFailed("Invalid response!");
        var ids = emailFilesResponse
            .Data
            .Where(item =>
            {
                var isValid = IsFileTransferValid(item, out var itemValidationResult);
                Logger.LogDebug("{Path} will {WillBeBackedUp} be backed up: {ValidationResult}", item.File?.Path, isValid ? string.Empty : " not", itemValidationResult);
                // Files that fail validation are dropped only when the request source is of type
                // ModuleManager; for any other source every monitored file is kept.
                return isValid || request.Source.GetType().FullName != "Sytetor.Backup.Desktop.ApplicationManager.Component.ModuleManager";
            })
                .ToList()
                    .Select(item => item.File.Id)
                        .ToArray();
        
        // An empty id array means all monitored files; otherwise only ids present in both are
        // kept, e.g. requested {3, 7} and monitored {7, 9} give {7}.
        if(request.Data.Any())
            ids = request.Data.Intersect(ids).ToArray();

        // Only the caller's token is checked here, not the linked one.
        if (request.CancellationToken.IsCancellationRequested || ids.Count() == 0)
            return Enumerable.Empty<FileTransferItem>();
        
        var transferRequest = _fileSystemCloudService.Context.MessageFactory
            .CreateFileUploadRequest(
                _fileTransferIdForEmailBackups,
                ApplicationDomain.EmailBackup,
                TrackingBehaviour.AllowUntrack,
                ids
                );

        // Validation runs again for each file when the transfer runs, since state may change after
        // the filtering above.
        transferRequest.PreTransferValidator = IsFileTransferValid;
        
        var transferResponse =
            await _fileSystemCloudService.StartFileTransferAsync(combinedRequest.Reuse(transferRequest));

        transferResponse.ThrowIfFailed("Invalid response!");
        // The timestamp is local time and is set only after the transfer response succeeded.
        _lastBackupDateTime = DateTime.Now;
        
        return transferResponse.Data;
    }
    
    private bool IsEmailAccountFile(ManagedFileSystemEntry file)
    {
        // Extensions are compared ignoring case, so values differing only in letter case still
        // match.
        return Context.Configuration.GlobalPolicy.EmailFileExtensions.Any((string filterExtension) => string.Equals(filterExtension, file.Extension, StringComparison.OrdinalIgnoreCase));
    }
}
