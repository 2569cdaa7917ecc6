/*
 * Retries cloud processing for a folder stuck in an error state, updates per-folder file counts
 * and sizes as backup files finish syncing, forwards synchronization request events, and runs a
 * manual synchronization of user folders. All of this works on the shared in-memory
 * _monitoredFolders list. Work is handed off by posting folders to the user or service sync
 * preparation dataflow blocks without awaiting them, or by starting cloud polling on a background
 * task. Manual synchronization follows a fixed order: verify the installation, sync policy
 * folders, load active roots from the repository, then check each idle user folder's drive and
 * directory before queuing it.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        /// <summary>
        /// Retries cloud processing for a folder that is in error state
        /// </summary>
        /// <param name="folderId">Folder ID</param>
        /// <returns>True if retry was initiated, false otherwise</returns>
        public async Task<bool> RetryCloudProcessingFolderAsync(long folderId)
        {
            // The lookup uses the in-memory monitored list rather than the repository, so an
            // unknown id returns false before any repository access.
            var monitoredFolder = _monitoredFolders.FirstOrDefault(f => f.Id == folderId);
            if (monitoredFolder == null)
            {
                Logger.LogWarning(
                    "Cannot retry cloud processing - folder not found in monitored folders. FolderId: {FolderId}", 
                    folderId);
                return false;
            }
            
            // Check if folder is in error state
            if (monitoredFolder.Status?.SyncStatus != "Cloud Processing Error")
            {
                // Only the exact string "Cloud Processing Error" qualifies; a null Status also
                // fails the check and is logged as "null".
                Logger.LogWarning(
                    "Cannot retry cloud processing - folder is not in error state. FolderId: {FolderId}, Path: {Path}, CurrentStatus: {Status}", 
                    folderId, monitoredFolder.Path, monitoredFolder.Status?.SyncStatus ?? "null");
                return false;
            }
            
            Logger.LogInformation(
                "Retrying cloud processing for folder in error state. FolderId: {FolderId}, Path: {Path}", 
                folderId, monitoredFolder.Path);
            
            // Get folder from repository
            var folder = await _folderRepo.GetAsync(folderId);
            // The repository record is passed to the folder manager to read the current cloud
            // state; a null result ends the retry with false.
            var cloudFolder = await _folderManager.GetCloudFolderAsync(folder);
            
            if (cloudFolder == null)
            {
                Logger.LogError(
                    "Cannot retry cloud processing - unable to retrieve cloud folder status. FolderId: {FolderId}, Path: {Path}", 
                    folderId, monitoredFolder.Path);
                return false;
            }
            
            // Check if folder is now active
            if (cloudFolder.StatusId == 2 && string.Equals(cloudFolder.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                // The folder counts as active only when StatusId equals 2 and the status text is
                // "active" in any letter case; if either differs, the else branch restarts polling
                // instead.
                Logger.LogInformation(
                    "Folder is now active. Clearing error state and initiating sync. FolderId: {FolderId}, Path: {Path}", 
                    folderId, monitoredFolder.Path);
                
                // Clear error state and initiate manual sync
                monitoredFolder.Status = null;
                // Status is cleared so the folder is idle again, which also lets
                // ManualSynchronizeMonitoredFolderAsync pick it up, since that method only visits
                // user folders whose Status is null.
                monitoredFolder.SyncReason = SyncReason.UserRetry;
                
                // The folder's origin decides which preparation block receives it; the SendAsync
                // task is discarded, so true is returned without waiting for the block to accept
                // the folder.
                if (monitoredFolder.Origin != AssetOrigin.LocalService)
                {
                    _ = _userFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                }
                else
                {
                    // For service folders, restart the ServiceFolderSync flow
                    _ = _serviceFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                }
                
                return true;
            }
            else
            {
                // This path still returns true, because polling restarts on a background task with
                // status "Cloud Processing", and that status keeps manual synchronization from
                // queuing the folder while it is set.
                Logger.LogInformation(
                    "Folder still not active. Restarting cloud processing polling. FolderId: {FolderId}, Path: {Path}, StatusId: {StatusId}, Status: {Status}", 
                    folderId, monitoredFolder.Path, cloudFolder.StatusId, cloudFolder.Status);
                
                // Restart polling
                monitoredFolder.Status = new FolderSynchronizationStatusInfo
                {
                    SyncStatus = "Cloud Processing"
                };
                
                // Start polling again (don't await it so it runs in background)
                _ = Task.Run(() => StartCloudProcessingPollingAsync(monitoredFolder, 1));
                
                return true;
            }
        }

        /// <summary>
        /// With the default of -1 the first argument is false; any count of 0 or more makes it
        /// true. The second argument is always true.
        /// </summary>
        private void CollectGarbage(int numberOfItemsProcessed = -1)
        {
            Context.Runtime.CollectGarbage(numberOfItemsProcessed > -1, true);
        }

        /// <summary>
        /// Makes the same runtime call as CollectGarbage, but callers must pass a count because
        /// there is no default.
        /// </summary>
        private void CollectGarbageOnDiskUsage(int numberOfItemsProcessed)
        {
            Context.Runtime.CollectGarbage(numberOfItemsProcessed > -1, true);
        }

        private async Task OnFileProcessed(SynchronizationEvent se)
        {
            // Only entries managed as backups change folder totals.
            if (se.File.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup)
            {
                var mf = _monitoredFolders.FirstOrDefault(f => f.Id == se.File.MonitoredFolderId);

                // Counters change only for a succeeded event whose folder is still monitored, and,
                // when VerifyUpload is on, only after VerifyUploadAsync confirms the upload.
                // Failed events skip verification.
                if (se.IsSucceded && (!VerifyUpload || await VerifyUploadAsync(se)) && mf != null)
                {
                    // Version 0 means a new file, which adds one to the file count and its full
                    // length to MonitoredLength only. Later versions add the value returned by
                    // UpdateLength to both MonitoredLength and TotalLength.
                    if (se.File.VersionNumber == 0)
                    {
                        mf.MonitoredFileCount++;
                        mf.MonitoredLength += se.File.Length;
                    }
                    else
                    {
                        var l = se.File.UpdateLength();

                        mf.MonitoredLength += l;
                        mf.TotalLength += l;
                    }
                }
            }
        }
        
        private async Task OnSynchronizationRequested(SynchronizationRequestedEvent @event)
        {
            // The event's data is wrapped in a service request, and the method awaits the custom
            // synchronization it starts.
            await StartCustomSynchronizationAsync(
                Context.MessageFactory.CreateServiceRequest(this, @event.Data, default));
        }

        private async Task<bool> ManualSynchronizeMonitoredFolderAsync()
        {
            // The installation service is resolved from the scope on first use and cached in the
            // field.
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

            var response = await _installationService.VerifyCurrentInstallationAsync(
                Context.MessageFactory.CreateServiceRequest(this));

            // If the call failed or reported no active installation, the method returns false
            // before any policy sync or folder work.
            if (!response.IsSuccessful || !response.Data)
            {
                Logger.LogDebug("Skipping manual synchronize. No active installation found!");
                return false;
            }

            response.ThrowIfFailedOrNot(true, "Invalid response!");

            // Policy folders are synchronized first, with the argument true, before any user
            // folder is queued.
            await PolicyFolderSync(true);

            // Active monitored roots are loaded through a scoped repository into a list, so the
            // loop can match in-memory folders by id.
            var monitoredFolderList = await _folderRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(FolderPredicates.IsActiveMonitoredRoot)).ToList());

            // Service-origin folders and folders that already carry a status, such as cloud
            // processing or its error, are not visited.
            foreach (var monitoredUserFolder in _monitoredFolders
                         .Where(f => f.Origin != AssetOrigin.LocalService && f.Status == null))
            {
                var monitoredFolder =
                    monitoredFolderList.FirstOrDefault(item => item.Id == monitoredUserFolder.Id);

                // For a folder on an inaccessible drive, watching stops if it was active, and the
                // folder is not queued.
                if (!IsDriveAccessible(monitoredUserFolder.Path, out bool isInaccessibleFolder))
                {
                    if (monitoredFolder != null && _fsMonitor.IsWatched(monitoredFolder))
                    {
                        _fsMonitor.StopMonitoringFolder(monitoredFolder);
                    }

                    Logger.LogDebug("Skipping processing of folder on inaccessible drive: {folderPath}",
                        monitoredUserFolder.Path);
                }
                else if (monitoredFolder != null && Directory.Exists(monitoredFolder.Path))
                {
                    // A folder found both in the repository result and on disk has monitoring
                    // started if needed, then is queued with reason Initial.
                    if (!_fsMonitor.IsMonitoringFolder(monitoredFolder))
                    {
                        _fsMonitor.StartMonitoringFolder(monitoredFolder);
                    }

                    monitoredUserFolder.SyncReason = SyncReason.Initial;

                    _ = _userFolderSyncPreparationBlock.SendAsync(monitoredUserFolder);
                }
                else
                {
                    // Reached when the folder has no matching active repository record or its
                    // directory is missing.
                    Logger.LogDebug(
                        "Skipping processing of non-existing folder: {folderPath}. Consider removing it from the monitoring list!",
                        monitoredUserFolder.Path);
                }
            }

            // The result shows whether the service is running, not whether any folder was queued.
            return IsRunningInternal;
        }
    }
}
