/*
 * Reads e-mail backup state from the cloud and local stores, marks local e-mail files as
 * monitored, and checks whether backup, its activity, manual intervention and single file
 * transfers are permitted. Every check reads its rules from Context.Configuration (AccountPolicy
 * and ClientPolicy) and, for activity, from the application runtime status. The validators report
 * through an out message, and success means that message equals the exact string "Ok.".
 * SetMonitoredEmailFilesAsync runs the policy check before it changes any file, and
 * GetEmailBackupSettings turns the same policy fields into a backup mode and frequency.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using CloudVersion = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileVersionInfo;
using LocalFile = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
namespace Sytetor.Backup.Desktop.EmailBackup.Service
{
    /// <summary>
    /// Provides functionality for backing up email files.
    /// </summary>
    public partial class EmailBackupService : ServiceBase<IEmailBackupContext>, IEmailBackupService
    {
        /// <summary>
        /// Asks the cloud file system service for the transfer status of the e-mail backup download
        /// source and keeps only the items that are downloads and not yet Successful. The query
        /// asks only for the local file instance of each item, with no cloud file or cloud
        /// versions.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetEmailFilesDownloadStatusAsync(IServiceRequest? request)
        {
            return await TryServiceResponseAsync(
                handler: async () =>
                {
                    // Create the appropriate cloud query
                    var query = _fileSystemCloudService.Context.MessageFactory!.CreateFileTransferStatusQuery(
                            transferSourceId: _fileTransferIdForEmailBackupDownloads,
                            transferDomain: ApplicationDomain.EmailBackup,
                            transferType: FileTransferType.Download, fileIds: [],
                            fileTransferItemInformationOptions: new FileTransferItemInformationOptions
                            {
                                IncludeLocalFileInstance = true,
                                IncludeCloudFileInstance = false,
                                IncludeCloudFileVersions = false
                            });
                    var statusResponse = await _fileSystemCloudService.GetFileTransferStatusAsync(request.Reuse(query));
                    // Validate response
                    statusResponse.ThrowIfFailed("Invalid response!");
                    var fileTransferItems = statusResponse.Data;
                    // A response with null Data gives an empty sequence, not null.
                    return fileTransferItems?.Where(fileTransferItem => fileTransferItem.Status != FileTransferStatus.Successful && fileTransferItem.TransferType == FileTransferType.Download)
                    ?? Array.Empty<FileTransferItem>();
                },
                onErrorResult: default);
        }

        /// <summary>
        /// Tags each given local file as an e-mail backup entry and sets it to Monitored, then
        /// saves the whole batch in a single update call. It gives true once the update succeeds
        /// and false if the policy blocks e-mail backup, in which case no file is changed.
        /// </summary>
        private async Task<IServiceResponse<bool>> SetMonitoredEmailFilesAsync(IServiceRequest<IEnumerable<LocalFile>>? request)
        {
            return await TryServiceResponseAsync(
                    handler: async () =>
                    {
                        // Both request and Data are dereferenced without a null check, so a null
                        // here throws inside the handler.
                        var monitoredEmailFiles = request!.Data!;
                        // Validate account access
                        // Returns false without marking when the policy does not allow e-mail
                        // backup.
                        if (!ValidateEmailBackupStatus(out _))
                            return false;
                        // Mark the found files as monitored e-mail files and store them
                        foreach (var emailFile in monitoredEmailFiles)
                        {
                            // The compound OR adds the EmailBackup flag and keeps any managed-type
                            // flags the entry already has.
                            emailFile.ManagedType |= ManagedFileSystemEntryType.EmailBackup;
                            emailFile.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Monitored;
                        }
                        (await _fileSystemDiscoveryService.UpdateLocalFileSystemEntriesAsync(request.Reuse<IEnumerable<ManagedFileSystemEntry>>(monitoredEmailFiles)))
                            .ThrowIfFailedOrNull("Unable to mark the email files as monitored!");
                        // Setup flow response
                        return true;
                    },
                onErrorResult: default);
        }
        /// <summary>
        /// Sets the message from AllowEmailBackup and returns whether it is exactly "Ok.". The
        /// other validators compare against that same literal, so it must not change.
        /// </summary>
        private bool ValidateEmailBackupStatus(out string validationResultMessage)
        {
            return (validationResultMessage = Context.Configuration.AccountPolicy.AllowEmailBackup ? "Ok." : "Email backup is disabled by the policy!") == "Ok.";
        }
        /// <summary>
        /// Checks run in order and the first failure gives the message: policy first, then
        /// StatusAction must be Run. The failure text shows Status, not StatusAction.
        /// </summary>
        private bool ValidateEmailBackupActivity(out string validationResultMessage)
        {
            if (!ValidateEmailBackupStatus(out var validationResult))
                validationResultMessage = validationResult;
            else if (Context.Runtime.Application.StatusAction != ApplicationAction.Run)
                validationResultMessage = $"Application has an inappropriate status: {Context.Runtime.Application.Status}!";
            else
                validationResultMessage = "Ok.";
            return validationResultMessage == "Ok.";
        }
        /// <summary>
        /// Intervention needs all three, checked in order: backup allowed by policy, a backup
        /// method other than Automatic, and AllowEmailBackupIntervention in the client policy.
        /// </summary>
        private bool ValidateEmailBackupIntervention(out string validationResultMessage)
        {
            if (!ValidateEmailBackupStatus(out var validationResult))
                validationResultMessage = validationResult;
            else if (Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Automatic)
                validationResultMessage = "Email backup method is set to Automatic. Email backup intervention is not allowed!";
            else if (!Context.Configuration.ClientPolicy.AllowEmailBackupIntervention)
                validationResultMessage = "Email backup intervention is disabled!";
            else
                validationResultMessage = "Ok.";
            return validationResultMessage == "Ok.";
        }
        /// <summary>
        /// The else-if chain stops at the first check that fires, so the message names only one
        /// reason. The two cloud-side repair reasons still return true, so those transfers go
        /// ahead. For the base check, a synced file whose CloudFile is null passes every clause (a
        /// null Bases does not match an empty list, and a null newest base does not match StatusId
        /// 1), so it gets the re-upload message. A null SynchedAt makes the lifted date comparison
        /// false, so it never triggers the frequency check.
        /// </summary>
        private bool IsFileTransferValid(FileTransferItem fileTransferItem, out string validationResult)
        {
            // Stays "Ok." only when none of the checks below fire.
            validationResult = "Ok.";
            // Check if the file exists
            if (fileTransferItem.File == null || !fileTransferItem.File.Exists())
                validationResult = "File is absent!";
            // Check sync status of the file.
            else if (fileTransferItem.File.Fix().IsSyncing(out var synchronizationStatus))
                validationResult = $"File has a sync status of {synchronizationStatus}.";
            // Check if signature files found on death on cloud repository
            else if (fileTransferItem.CloudFile?.LastVersion is { StatusId: 16 })
                validationResult = "Cloud-side signature file is missing, needs reset.";
            // Check if bases found on death on cloud repository
            else if ((fileTransferItem.File.SynchedAt is not null
                    && fileTransferItem.CloudFile?.LastVersion is not { StatusId: 1, VersionType: "base" }
                    && fileTransferItem.CloudFile?.Bases is not IList<CloudVersion> { Count: 0 }
                    && fileTransferItem.CloudFile?.Bases?.OrderByDescending(item => item.VersionNumber).FirstOrDefault() is not { StatusId: 1 }))
                validationResult = "Cloud-side base is missing, needs re-upload of the base.";
            // Check if there are any modifications
            else if (!fileTransferItem.File.HasPhysicalChanges)
                validationResult = "No changes detected.";
            // Check if the file has not been modified more frequent than the Email Backup Frequency
            else if (fileTransferItem.File.SynchedAt > DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency)
                validationResult = $"An email file can not be backed up more than once in {Context.Configuration.AccountPolicy.EmailBackupFrequency}";
            else if ((fileTransferItem.CloudFile?.LastActiveVersion?.UpdatedAt ?? fileTransferItem.CloudFile?.LastActiveVersion?.VersionDate ?? DateTime.MinValue) > DateTime.Now - Context.Configuration.AccountPolicy.EmailBackupFrequency)
                validationResult = $"An email file can not be backed up more than once in {Context.Configuration.AccountPolicy.EmailBackupFrequency}";
            // Valid means "Ok." or either repair message. All other messages reject the transfer.
            return validationResult == "Ok." || validationResult == "Cloud-side signature file is missing, needs reset." || validationResult == "Cloud-side base is missing, needs re-upload of the base.";
        }
        /// <summary>
        /// Mode choice: if backup is not allowed or the method is Automatic, the mode is Auto.
        /// Otherwise it is Manual when the client policy allows intervention, and Disabled when it
        /// does not. For example, AllowEmailBackup false gives Auto, while AllowEmailBackup true
        /// with a non-Automatic method and intervention off gives Disabled. The frequency is passed
        /// through from the account policy unchanged.
        /// </summary>
        private EmailBackupSettings GetEmailBackupSettings()
        {
            return Context.ObjectFactory.CreateEmailBackupSettings(
                !this.Context.Configuration.AccountPolicy.AllowEmailBackup || this.Context.Configuration.AccountPolicy.EmailBackupMethod == EmailBackupMethod.Automatic ? EmailBackupMode.Auto : this.Context.Configuration.ClientPolicy.AllowEmailBackupIntervention ? EmailBackupMode.Manual : EmailBackupMode.Disabled,
                this.Context.Configuration.AccountPolicy.EmailBackupFrequency);
        }
    }
}
