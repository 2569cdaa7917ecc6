/*
 * Holds two event actions of the folder backup service. One clears outdated files and then
 * outdated folders, logging how long each step took. The other unfollows a followed child folder
 * and all its followed descendants in local storage, then reports the unfollow to the cloud for
 * the active installation.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    #region Event Actions

    private async Task ClearOutdatedDataAsync()
    {
        // Any exception from either cleanup step is logged and swallowed. The caller never sees a
        // failure, and if the file step throws, folder cleanup is skipped.
        try
        {
            var fileClearStart = DateTime.Now;
            await _fileManager.ClearOutdatedFilesAsync();
            // This timestamp both ends the file-cleanup timing and starts the folder-cleanup
            // timing.
            var folderClearStart = DateTime.Now;
            Logger.LogInformation("Outdated files cleanup time: {log}", folderClearStart - fileClearStart);
            await _folderManager.ClearOutdatedFolderAsync();
            Logger.LogInformation("Outdated folders cleanup time: {log}", DateTime.Now - folderClearStart);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "An error occurred while deleting outdated files and folders!");
        }
    }
    private async Task<IServiceResponse<bool>> UnfollowFolder(IServiceRequest<long> request)
    {
        var isSuccessful = false;
        var folderId = request.Data;
        var folder = await _folderRepo.GetAsync(folderId);
        // A missing folder, a root folder (null ParentId) or a folder not in Following status is
        // left untouched, and the method returns false.
        if (folder != null && folder.ParentId != null)//only child folders
            if (folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Following)
            {
                var folderPath = folder.Path + Path.DirectorySeparatorChar;

                // Followed descendant folders and files are switched to Unfollowed before the
                // folder itself is updated.
                await ChangeFoldersStatus(folderPath,
                    ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Following,
                    ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Unfollowed);
                await ChangeFilesStatus(folderPath, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Following,
                    ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Unfollowed);

                folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Unfollowed;
                await _folderRepo.UpdateAsync(folder); //Base folder
                isSuccessful = true;
            //Cloud
                if (isSuccessful)
                {
#pragma warning disable S3236
                    // The installation service is resolved from the service scope on first use and
                    // cached in the field for later calls.
                    _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
#pragma warning restore S3236
                    var installResult = await _installationService.GetActiveInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));
                    Logger.LogDebug("{folderName} is synching to Cloud...", folder.Name);
                    // A null CloudId is sent as its type's default value. An exception here
                    // propagates after the local status changes have already been saved.
                    await _unfollowFolderApiClient.CreateAsync(folder.CloudId ?? default,
                        installResult.Data.CloudId);
                    Logger.LogDebug("{folderName} synched to Cloud...", folder.Name);
                }
            }

        // The response is true only when the local unfollow ran.
        return Context.MessageFactory.CreateServiceResponse(this, isSuccessful);
    }
    #endregion
}
