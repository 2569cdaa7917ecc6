/*
 * Covers manual synchronization, folder removal and checks on candidate folder paths for the
 * folder backup service. ManualSynchronizeAsync verifies the installation, refreshes policy
 * folders, resumes file-system monitoring where it has lapsed and queues eligible monitored
 * folders into the sync preparation dataflow block. RemoveAsync stops monitoring, drops the folder
 * from the in-memory list, cancels its tracked work and then deletes it through the folder
 * manager. DirectoryCheck rejects a path by throwing a component exception and otherwise returns
 * true.
 */
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    public async Task<IServiceResponse<bool>> ManualSynchronizeAsync()
    {
        return await TryServiceResponseAsync(async () =>
        {
            // The installation service is resolved from the service scope on first use and cached
            // in the field for later calls.
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
            var installationCheckResult = await _installationService.VerifyCurrentInstallationAsync(
                Context.MessageFactory.CreateServiceRequest(this));

            // A failed verification and a false result both end the call with a false payload
            // rather than an error response.
            if (!installationCheckResult.IsSuccessful || !installationCheckResult.Data)
            {
                Logger.LogDebug("Skipping manual synchronize. No active installation found!");
                return false;
            }
            
            installationCheckResult.ThrowIfFailedOrNot(true, "Invalid response!");
            
            // This is awaited before the repository snapshot below is read and before the
            // monitored list is filtered.
            await HandlePolicyFolders();

            var allFolders = await _folderRepositoryFactory.ScopeAsync(async (repo) => await repo.GetAllAsync());

            // Only folders whose origin is not LocalUser and whose Status is still null are queued
            // here.
            foreach (var monitoredUserFolder in _monitoredFolders
                         .Where(f => 
                             f.Origin != AssetOrigin.LocalUser && f.Status == null))
            {
                // The network flag is discarded; folders are skipped when their drive root does
                // not exist or when the drive checks failed before it was found.
                if (!IsDriveAccessible(monitoredUserFolder.Path, out _))
                {
                    Logger.LogDebug("Skipping processing of folder on inaccessible drive: {folderPath}", monitoredUserFolder.Path);
                    continue;
                }

                var folder = allFolders.FirstOrDefault(item => item.Id == monitoredUserFolder.Id);
                // A monitored folder with no match in the repository snapshot is still queued, but
                // monitoring is not started for it.
                if (folder != null && !_fsMonitor.IsMonitoringFolder(folder))
                {
                    _fsMonitor.StartMonitoringFolder(folder);
                }

                monitoredUserFolder.SyncReason = SyncReason.Regular;
                // The task returned by SendAsync is not awaited, so the loop moves on without
                // waiting for the block to accept the folder.
                _userFolderSyncPreparationBlock.SendAsync(monitoredUserFolder);
            }

            // The payload reports IsRunningInternal, not whether any folder was queued.
            return IsRunningInternal;
        });
    }

    public async Task<IServiceResponse<bool>> StartCustomSynchronizationAsync(
        IServiceRequest<SynchronizationRequest> request)
    {
        return await TryServiceResponseAsync(async () => await ExecuteCustomSynchronizationAsync(request));
    }

    private bool IsDriveAccessible(string folderPath, out bool isNetworkDrive)
    {
        // Starting at false makes a failure before Directory.Exists return false. A failure after
        // it, such as Uri parsing a relative path, keeps the existence result already stored.
        var driveExists = (bool?)false;
        try
        {
            var rootPath = Path.GetPathRoot(folderPath);
            var drive = new DriveInfo(rootPath);
            driveExists = Directory.Exists(rootPath);
            // For example, a path under a share such as \\server\share is UNC, so it counts as a
            // network drive even without checking DriveType.
            isNetworkDrive = new Uri(folderPath).IsUnc || drive.DriveType == DriveType.Network;
        }
        catch (Exception exception)
        {
            isNetworkDrive = false;
            Logger.LogError(exception, "Unable to perform drive checks for folder: {folderPath}", folderPath);
        }
        
        return driveExists!.Value;
    }

    public async Task<IServiceResponse<bool>> RemoveAsync(IServiceRequest<RemoveFolderRequest> request)
    {
         var folder = await _folderRepo.GetAsync(request.Data.FolderId);
         
        // User folders are always removed. Policy folders are removed only when the request sets
        // Persist.
        if (!folder.IsPolicyFolder || request.Data.Persist)
        {
            _fsMonitor.StopMonitoringFolder(folder);
            _monitoredFolders.RemoveAll(f => f.Id == request.Data.FolderId);
            
            // Removing the entry before cancelling means only this call cancels and disposes that
            // token source.
            if (_cancellationData.TryRemove(folder.Id, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
            }
        
            await _folderManager.DeleteAsync(folder, 
                request.Data.RemoveFromCloud, request.CancellationToken);

            Logger.LogDebug("Folder monitoring has been stopped. Folder: {folderPath}", folder.Path);
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        
        // Refusal is reported as a successful response carrying false, not as an exception.
        Logger.LogDebug("Policy folder cannot be removed by user! Path: {folderPath}", folder.Path);
        return Context.MessageFactory.CreateServiceResponse(this, false);
    }
    
    private async Task<bool> DirectoryCheck(string folderPath)
    {
        // UNC paths and any drive type other than Fixed, such as removable or network drives, are
        // rejected.
        if (new Uri(folderPath).IsUnc
            || new DriveInfo(Path.GetPathRoot(folderPath)!).DriveType != DriveType.Fixed)
            throw Context.MessageFactory.CreateComponentException(this,
                $"Only local paths are allowed! Rejected path: {folderPath}");

        // Blocked directories match only on the whole path (ignoring case on Windows), so a
        // subfolder of a blocked directory is not rejected by this check.
        var blockedDirectory = _folderConfiguration.BlockedDirectories.FirstOrDefault(f => f.Equals(folderPath, Context.Runtime.CurrentPlatform == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        if (blockedDirectory != null)
            throw Context.MessageFactory.CreateComponentException(this,
                $"The blocked directory cannot be monitored! Path: {folderPath}");

        if (!string.IsNullOrWhiteSpace(Context.Runtime.UserProfilesDirectoryPath))
        {
            var isRelatedToUserProfiles = folderPath.HasRelationTo(Context.Runtime.UserProfilesDirectoryPath,
                out FileSystemEntry.FilesystemEntryRelationship userProfilesRelationship);
            
            // Self is not in this list, so the user profiles directory itself passes this check
            // while its ancestors and descendants do not.
            if (isRelatedToUserProfiles && (userProfilesRelationship is FileSystemEntry.FilesystemEntryRelationship.Child or FileSystemEntry.FilesystemEntryRelationship.GrandChild
                || userProfilesRelationship is FileSystemEntry.FilesystemEntryRelationship.Parent or FileSystemEntry.FilesystemEntryRelationship.GrandParent))
                throw Context.MessageFactory.CreateComponentException(this,
                    $"Monitoring of a user's profile root folder is disallowed! Path: {folderPath}");
        }
        
        if (!string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath))
        {
            var isRelatedToWorkspace = folderPath.HasRelationTo(Context.Runtime.OrganizationWorkspacePath,
                out FileSystemEntry.FilesystemEntryRelationship workspaceRelationship);

            // Unlike the profiles check, the workspace directory itself (Self) is also rejected.
            if (isRelatedToWorkspace && (workspaceRelationship is FileSystemEntry.FilesystemEntryRelationship.Child or FileSystemEntry.FilesystemEntryRelationship.GrandChild
                || workspaceRelationship == FileSystemEntry.FilesystemEntryRelationship.Self
                || workspaceRelationship is FileSystemEntry.FilesystemEntryRelationship.Parent or FileSystemEntry.FilesystemEntryRelationship.GrandParent))
                throw Context.MessageFactory.CreateComponentException(this,
                    $"Monitoring of the workspace directories of {Context.Runtime.Configuration.OrganizationName} apps is disallowed! Path: {folderPath}");
        }
        
        var dataList = await _databaseBackupService.GetDatabaseBackupTaskListAsync(
            Context.MessageFactory.CreateServiceRequest(this));
            
        // This is a substring test. For example, C:\Temp is rejected when a task uses C:\Temp\db
        // as its temp directory, because the temp path contains it.
        var databaseBackupTaskUsingFolder = dataList.Data.FirstOrDefault(databaseBackupTask =>
            databaseBackupTask.BackupTempDirectory!.Contains(folderPath, 
                Context.Runtime.CurrentPlatform == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        if (databaseBackupTaskUsingFolder != null)
        {
            throw Context.MessageFactory.CreateComponentException(this,
                $"The directory used as the temp directory in the database backup task cannot be monitored! Path: {folderPath}");
        }

        return true;
    }
}
