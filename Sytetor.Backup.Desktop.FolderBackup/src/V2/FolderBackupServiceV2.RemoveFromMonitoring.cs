/*
 * Handles three folder operations that share the in-memory `_monitoredFolders` list, the
 * `_cancellationData` map of per-folder token sources and the sync preparation blocks. Removing a
 * folder stops its file-system watch, drops it from memory, cancels any pending work and deletes
 * it through the folder manager. Removing a folder from monitoring marks its subtree as
 * `NotMonitoredByUser` and then unfollows it in the cloud. Retrying cloud processing re-checks a
 * folder in error state, then either queues it for sync or restarts polling.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks.Dataflow;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async Task<IServiceResponse<bool>> RemoveFolderAsync(IServiceRequest<RemoveFolderRequest> request)
        {
            var folder = await _folderRepo.GetAsync(request.Data.FolderId);
            // A policy folder is removed only when `Persist` is set; otherwise nothing changes and
            // the response carries false.
            if (!folder.IsPolicyFolder || request.Data.Persist)
            {
                _fsMonitor.StopMonitoringFolder(folder);

                // Matches by Id, so every in-memory entry for this folder is dropped, not just the
                // first.
                _monitoredFolders.RemoveAll(x => x.Id == folder.Id);

                // `TryRemove` hands the source to exactly one caller, so it is cancelled and
                // disposed once; after removal no lookup through the map can reach the disposed
                // source.
                if (_cancellationData.TryRemove(folder.Id, out CancellationTokenSource cts))
                {
                    cts.Cancel();
                    cts.Dispose();
                }
                // Whether the cloud copy is deleted is left to the `RemoveFromCloud` flag, and the
                // request's token can cancel the deletion.
                await _folderManager.DeleteAsync(folder, request.Data.RemoveFromCloud, request.CancellationToken);
                Logger.LogDebug("Folder monitoring has been stopped. Folder: {folderPath}", folder.Path);

                return Context.MessageFactory.CreateServiceResponse(this, true);
            }
            Logger.LogDebug("Policy folder cannot be removed by user! Path: {folderPath}", folder.Path);
            return Context.MessageFactory.CreateServiceResponse(this, false);
        }

        /// <summary>
        /// Returns true only when the folder exists, its parent is included into backup, and
        /// the subtree was marked NotMonitoredByUser. A missing folder returns false without
        /// touching the cloud.
        /// </summary>
        public async Task<IServiceResponse<bool>> RemoveFromMonitoringAsync(IServiceRequest<long> request)
        {
            Folder? folder = await _folderRepo.GetAsync(request.Data);
            bool isIncluded = false;

            if (folder == null)
            {
                return Context.MessageFactory.CreateServiceResponse(this, isIncluded);
            }

            // A folder without a parent is looked up with -1; unless that id resolves to an
            // included folder, the call ends in the else branch and returns false.
            Folder? parentFolder = await _folderRepo.GetAsync(folder.ParentId ?? -1);
            if (parentFolder is not null && parentFolder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.IncludedIntoBackup)
            {
                // Appends a separator to the folder's own path, e.g. C:\Docs becomes C:\Docs\,
                // which is the value handed to the status updates for its contents.
                string parentFolderPath = folder.Path + Path.DirectorySeparatorChar;

                // Only descendants currently `IncludedIntoBackup` are switched; folders and files
                // are updated before the folder itself is saved.
                await ChangeFoldersStatus(parentFolderPath,
                                            ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.IncludedIntoBackup,
                                            ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotMonitoredByUser);

                await ChangeFilesStatus(parentFolderPath,
                                            ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.IncludedIntoBackup,
                                            ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotMonitoredByUser);

                folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotMonitoredByUser;
                await _folderRepo.UpdateAsync(folder);

                isIncluded = true;
            }
            else
            {
                Logger.LogDebug("You have to include parent folder first for path  : {folderPath}", folder.Path);
            }

            if (isIncluded)
            {
                Logger.LogDebug("Deleting {folderName} is synching to Cloud...", folder.Name);
                // The unfollow call runs only after the local statuses are persisted; a missing
                // CloudId is sent as 0.
                await _unfollowFolderApiClient.DeleteAsync(folder.CloudId ?? 0);
                Logger.LogDebug("Deleting {folderName} synched to Cloud...", folder.Name);
            }
            return Context.MessageFactory.CreateServiceResponse(this, isIncluded);
        }

        public async Task<bool> RetryCloudProcessingForFolderAsync(long folderId)
        {
            // Reads the in-memory list rather than the repository, so a folder not currently
            // loaded for monitoring cannot be retried.
            var monitoredFolder = _monitoredFolders.FirstOrDefault(x => x.Id == folderId);
            if (monitoredFolder == null)
            {
                Logger.LogWarning("Cannot retry cloud processing - folder not found in monitored folders. FolderId: {FolderId}", folderId);
                return false;
            }

            // The comparison is exact and case-sensitive; any other status, including null, is
            // rejected.
            if (monitoredFolder.Status?.SyncStatus != "Cloud Processing Error")
            {
                Logger.LogWarning("Cannot retry cloud processing - folder is not in error state. FolderId: {FolderId}, Path: {Path}, CurrentStatus: {Status}",
                    folderId, monitoredFolder.Path, monitoredFolder.Status?.SyncStatus ?? "null");
                return false;
            }

            Logger.LogInformation("Retrying cloud processing for folder in error state. FolderId: {FolderId}, Path: {Path}",
                folderId, monitoredFolder.Path);

            try
            {
                var folder = await _folderRepo.GetAsync(folderId);
                var cloudFolder = await _folderManager.GetCloudFolderAsync(folder);

                if (cloudFolder == null)
                {
                    Logger.LogError("Cannot retry cloud processing - unable to retrieve cloud folder status. FolderId: {FolderId}, Path: {Path}",
                        folderId, monitoredFolder.Path);
                    return false;
                }

                // The cloud folder counts as ready only when both the numeric status is 2 and the
                // text status equals "active", ignoring case.
                if (cloudFolder.StatusId == 2 &&
                    string.Equals(cloudFolder.Status, "active", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogInformation("Folder is now active. Clearing error state and initiating sync. FolderId: {FolderId}, Path: {Path}",
                        folderId, monitoredFolder.Path);

                    // Status and reason are set before the folder is queued, so the preparation
                    // block receives it as a first-time connection with no error state.
                    monitoredFolder.Status = null;
                    monitoredFolder.SyncReason = SyncReason.FolderConnectedForTheFirstTime;

                    // Folders from `LocalService` go to the service block and all others to the
                    // user block; the `SendAsync` result is discarded, so true is returned whether
                    // or not the block accepts it.
                    if (monitoredFolder.Origin != AssetOrigin.LocalService)
                    {
                        _ = _userFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                    }
                    else
                    {
                        _ = _serviceFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                    }

                    return true;
                }
                else
                {
                    Logger.LogInformation("Folder still not active. Restarting cloud processing polling. FolderId: {FolderId}, Path: {Path}, StatusId: {StatusId}, Status: {Status}",
                        folderId, monitoredFolder.Path, cloudFolder.StatusId, cloudFolder.Status);

                    // Resetting the status to "Cloud Processing" means a second retry is refused
                    // at the error-state check until polling reports an error again.
                    monitoredFolder.Status = new FolderSynchronizationStatusInfo
                    {
                        SyncStatus = "Cloud Processing"
                    };

                    // Polling runs in the background and the method returns true at once; failures
                    // inside it are not caught by this try block.
                    _ = Task.Run(async () => await EnsureFolderSyncedToCloudAsync(monitoredFolder));

                    return true;
                }
            }
            catch (Exception ex)
            {
                // A repository or cloud lookup failure returns false; the in-memory status is left
                // as it was, since it only changes after the lookups succeed.
                Logger.LogError(ex, "Error occurred while retrying cloud processing for folder. FolderId: {FolderId}, Path: {Path}",
                    folderId, monitoredFolder.Path);
                return false;
            }
        }
    }
}
