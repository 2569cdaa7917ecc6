/*
 * Handles un-excluding a folder, listing excluded folders, syncing last-modify dates, clearing
 * outdated files and folders, and polling the cloud until a folder's processing finishes.
 * RemoveFolderFromExclusion validates the folder and its parent, then calls ChangeFoldersStatus
 * and ChangeFilesStatus to flip every Excluded entry under the folder's path back to Active before
 * updating the folder and calling the unfollow API. The members share the folder and file
 * repositories, their scoped factories, Context and the service CancellationTokenSource. Cloud
 * polling checks status up to 20 times, retries once after a five-minute wait, and on a final
 * timeout marks the folder with an error status and notifies the user.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    /// <summary>
    /// Returns true only when the folder exists, is Excluded and its parent is not Excluded;
    /// otherwise it returns false without changing anything.
    /// </summary>
    public async Task<IServiceResponse<bool>> RemoveFolderFromExclusion(IServiceRequest<long> request)
    {
        var folderId = request.Data;
        var res = false;
        
        var folder = await _folderRepo.GetAsync(folderId);
        if (folder is not null && folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Excluded)
        {
            // A folder without a parent is looked up with id -1; if that lookup yields null,
            // parentFolder?.MonitoringStatus is null, which differs from Excluded, so such a
            // folder can be re-included.
            var parentFolder = await _folderRepo.GetAsync(folder.ParentId ?? -1);
            if (parentFolder?.MonitoringStatus != ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Excluded)
            {
                // The trailing separator stops sibling folders from matching: "C:\Data" becomes
                // "C:\Data\", which matches "C:\Data\Sub" but not "C:\Data2". The folder's own
                // path does not match either, so it is updated separately below.
                var path = folder.Path + Path.DirectorySeparatorChar;
                // Descendant folders and files are flipped from Excluded to Active first; only
                // entries currently Excluded are touched, so entries in other states keep their
                // status.
                await ChangeFoldersStatus(path, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Excluded, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Active);
                await ChangeFilesStatus(path, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Excluded, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Active);
                folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Active;
                await _folderRepo.UpdateAsync(folder);
                res = true;
            }

            if (!res)
            {
                // Reached when the parent is still Excluded, because a child cannot be included
                // while its parent stays excluded.
                Logger.LogDebug("You have to include parent folder first for path  : {folderPath}", folder.Path);
            }
            else
            {
                Logger.LogDebug("Deleting {folderName} is synching to Cloud...", folder.Name);
                // The cloud call runs only after the local status changes are saved; a folder with
                // no CloudId passes 0.
                await _unfollowFolderApiClient.DeleteAsync(folder.CloudId ?? 0);
                Logger.LogDebug("Deleting {folderName} synched to Cloud...", folder.Name);
            }
        }

        // The response carries res whether or not the folder was found, so a missing id and a
        // blocked parent both give false.
        return Context.MessageFactory.CreateServiceResponse<bool>(this, res);
    }
    
    /// <summary>
    /// Loads matching folders through a short-lived repository scope from the factory, sets each to
    /// the next status in memory, then saves them all in one range update on _folderRepo.
    /// </summary>
    private async Task ChangeFoldersStatus(string prefix, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus current,
        ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus next)
    {
        var folders = await _folderRepositoryFactory.ScopeAsync(rs =>
            Task.FromResult(rs.AsQueryable().Where(f => f.Path.StartsWith(prefix) && f.MonitoringStatus == current)
                .AsEnumerable()));

        foreach (var folder in folders)
        {
            folder.MonitoringStatus = next;
        }

        await _folderRepo.UpdateRangeAsync(folders);
    }

    /// <summary>
    /// Does the same prefix and status filtering for file records, saving through _fileRepo.
    /// </summary>
    private async Task ChangeFilesStatus(string prefix, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus current,
        ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus next)
    {
        var files = await _fileRepositoryFactory.ScopeAsync(rt =>
            Task.FromResult(rt.AsQueryable().Where(f => f.Path.StartsWith(prefix) && f.MonitoringStatus == current)
                .AsEnumerable()));
        foreach (var file in files)
        {
            file.MonitoringStatus = next;
        }

        await _fileRepo.UpdateRangeAsync(files);
    }

    /// <summary>
    /// Files are cleared before folders. Each step is timed, and the folder duration is measured
    /// from the end of the file step. Any exception is logged and swallowed, so a failure while
    /// clearing files also skips clearing folders.
    /// </summary>
    private async Task ClearOutdatedFilesAndFolders(bool logic)
    {
        try
        {
            var clearingOutdatedFilesStartTime = DateTime.Now;
            await _fileManager.ClearOutdatedFilesAsync();
            var clearingOutdatedFilesEndTime = DateTime.Now;
            Logger.LogInformation("Outdated files cleanup time: {log}",
                (clearingOutdatedFilesEndTime - clearingOutdatedFilesStartTime));

            await _folderManager.ClearOutdatedFolderAsync();
            Logger.LogInformation("Outdated folders cleanup time: {log}",
                (DateTime.Now - clearingOutdatedFilesEndTime));
        }
        catch (Exception e)
        {
            Logger.LogError(e, "An error occurred while deleting outdated files and folders!");
        }
    }
    
    /// <summary>
    /// Lists only the top points of exclusion: excluded folders with no parent, or whose parent is
    /// one of Context.MonitoredFolders. Excluded folders nested under another folder are left out.
    /// The ?? -1 is only evaluated when ParentId is not null, so it never changes the result.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetExcludedFoldersAsync(
        IServiceRequest request)
    {
        var monitoredFolders = new List<MonitoredFolder>();
        var foldersExcluded = await _folderRepositoryFactory.ScopeAsync(
            rs => Task.FromResult(rs.AsQueryable().Where(
                m => m.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Excluded &&
                     (m.ParentId == null || Context
                         .MonitoredFolders.Select(x => x.Id).Contains(m.ParentId ?? -1))).AsEnumerable()));
        foreach (var model in foldersExcluded)
        {
            // Each repository model is mapped to a MonitoredFolder by the context's object
            // factory, keeping query order.
            var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(model);
            monitoredFolders.Add(monitoredFolder);
        }

        return Context.MessageFactory.CreateServiceResponse<IEnumerable<MonitoredFolder>>(this,
            monitoredFolders.AsEnumerable());
    }

    public async Task<IServiceResponse<bool>> SyncMonitoredFolderLastModifyDates(
        IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // ToList takes a snapshot, so the loop walks a copy of the collection rather than
            // _monitoredFolders itself; folders are synced one at a time, each awaited before the
            // next.
            var monitoredFolders = _monitoredFolders.ToList();
            foreach (var monitoredFolder in monitoredFolders)
            {
                await SyncMonitoredFolderLastModifyDate(monitoredFolder);
            }

            return true;
        });
    }
    
    /// <summary>
    /// Polls cloud API for trust processing completion status with automatic retry.
    /// Polls every 30 seconds for up to 10 minutes.
    /// On timeout, waits 5 minutes and retries the polling once.
    /// </summary>
    /// <param name="monitoredFolder">Monitored folder to poll status for</param>
    /// <param name="attemptNumber">Current attempt number (1 = initial, 2 = retry after 5min wait)</param>
    /// <returns>Task</returns>
    private async Task StartCloudProcessingPollingAsync(MonitoredFolder monitoredFolder, int attemptNumber)
    {
        // Attempt 1 is labelled Initial; any other number, in practice 2, is labelled Retry.
        var attemptLabel = attemptNumber == 1 ? "Initial" : "Retry";
        Logger.LogInformation(
            "{AttemptLabel} cloud processing polling started. FolderId: {FolderId}, Path: {Path}, Attempt: {AttemptNumber}",
            attemptLabel,
            monitoredFolder.Id,
            monitoredFolder.Path,
            attemptNumber);

        try
        {
            var pollingStartTime = DateTime.Now;
            var pollInterval = TimeSpan.FromSeconds(30);
            var maxPollingTime = TimeSpan.FromMinutes(10);
            var pollCount = 0;
            // 600 seconds divided by 30 seconds gives 20 polls per attempt.
            var maxPolls = (int)(maxPollingTime.TotalSeconds / pollInterval.TotalSeconds);

            // Cancellation is checked before each wait, so a shutdown requested between polls ends
            // the method quietly with a warning.
            while (pollCount < maxPolls)
            {
                // Check for service-level cancellation
                if (CancellationTokenSource.Token.IsCancellationRequested)
                {
                    Logger.LogWarning(
                        "Cloud processing polling cancelled due to service shutdown. FolderId: {FolderId}, Path: {Path}",
                        monitoredFolder.Id,
                        monitoredFolder.Path);
                    return;
                }

                // The delay comes before the check, so the first status request happens about 30
                // seconds after polling starts. Cancellation during the delay throws
                // OperationCanceledException, which the outer handler catches.
                await Task.Delay(pollInterval, CancellationTokenSource.Token);
                pollCount++;

                var elapsedTime = DateTime.Now - pollingStartTime;
                var elapsedMinutes = elapsedTime.TotalMinutes;

                // Errors from a single check are logged and polling goes on, but each failed check
                // still uses up one of the 20 polls.
                try
                {
                    // Get cloud folder status
                    var cloudFolder = await _folderManager.GetCloudFolderAsync(
                        await _folderRepo.GetAsync(monitoredFolder.Id));

                    // A null cloud folder also counts as a used poll, because pollCount was
                    // already incremented.
                    if (cloudFolder == null)
                    {
                        Logger.LogWarning(
                            "Failed to retrieve cloud folder status during polling. FolderId: {FolderId}, Path: {Path}, PollCount: {PollCount}",
                            monitoredFolder.Id,
                            monitoredFolder.Path,
                            pollCount);
                        continue;
                    }

                    // Log status for debugging during polling
                    Logger.LogDebug(
                        "Cloud processing status check. FolderId: {FolderId}, Path: {Path}, StatusId: {StatusId}, Status: {Status}, Elapsed: {ElapsedMinutes:F1}m",
                        monitoredFolder.Id,
                        monitoredFolder.Path,
                        cloudFolder.StatusId,
                        cloudFolder.Status,
                        elapsedMinutes);

                    // Check if processing is complete (Status = 2 - Complete)
                    if (cloudFolder.StatusId == 2) // Complete
                    {
                        Logger.LogInformation(
                            "Cloud processing completed successfully. FolderId: {FolderId}, Path: {Path}, Duration: {Duration:F1}m, Attempt: {AttemptNumber}",
                            monitoredFolder.Id,
                            monitoredFolder.Path,
                            elapsedMinutes,
                            attemptNumber);

                        // Clear status to indicate completion
                        monitoredFolder.Status = null;
                        // Status and SyncReason are reset before the hand-off, so the sync
                        // pipeline receives the folder in a cleared state.
                        monitoredFolder.SyncReason = SyncReason.None;

                        // Continue to sync process
                        if (monitoredFolder.Origin != AssetOrigin.LocalService)
                        {
                            // The SendAsync result is discarded, so polling returns without
                            // waiting for the block to accept the folder. Every origin other than
                            // LocalService goes to the user block.
                            _ = _userFolderSyncPreparationBlock!.SendAsync(monitoredFolder);
                        }
                        else
                        {
                            _ = _serviceFolderSyncPreparationBlock!.SendAsync(monitoredFolder);
                        }

                        return;
                    }

                    // Log warning if taking longer than expected
                    if (elapsedMinutes >= 5 && pollCount == 10) // First time crossing 5 min (10 polls)
                    {
                        // Fires at most once per attempt because pollCount equals 10 on only one
                        // iteration. After ten 30-second delays the measured elapsed time is
                        // already at least five minutes.
                        Logger.LogWarning(
                            "Cloud processing taking longer than expected (5 minutes). FolderId: {FolderId}, Path: {Path}, StatusId: {StatusId}, Status: {Status}",
                            monitoredFolder.Id,
                            monitoredFolder.Path,
                            cloudFolder.StatusId,
                            cloudFolder.Status);
                    }
                }
                catch (Exception pollEx)
                {
                    Logger.LogError(
                        pollEx,
                        "Error during cloud processing status check. FolderId: {FolderId}, Path: {Path}, PollCount: {PollCount}",
                        monitoredFolder.Id,
                        monitoredFolder.Path,
                        pollCount);
                    // Continue polling despite errors
                }
            }

            // Timeout reached - 10 minutes elapsed without completion
            var totalElapsedTime = (DateTime.Now - pollingStartTime).TotalMinutes;
            
            // Reached after 20 checks without completion. The measured duration includes the time
            // each request took, so it can exceed 10 minutes.
            Logger.LogWarning(
                "Cloud processing polling timeout reached. FolderId: {FolderId}, Path: {Path}, Duration: {Duration:F1}m, Attempt: {AttemptNumber}",
                monitoredFolder.Id,
                monitoredFolder.Path,
                totalElapsedTime,
                attemptNumber);

            // First attempt - retry after 5 minutes wait
            if (attemptNumber == 1)
            {
                Logger.LogInformation(
                    "Waiting {DelayMinutes} minutes before retry. FolderId: {FolderId}, Path: {Path}",
                    5,
                    monitoredFolder.Id,
                    monitoredFolder.Path);

                // Only attempt 1 waits and recurses, with attempt 2, so there are at most two
                // polling rounds. Cancellation during this wait is caught by the
                // OperationCanceledException handler.
                await Task.Delay(TimeSpan.FromMinutes(5), CancellationTokenSource.Token);

                // Retry polling
                await StartCloudProcessingPollingAsync(monitoredFolder, 2);
                return;
            }

            // Second attempt also timed out - mark folder as error
            Logger.LogError(
                "Cloud processing failed after retry. Setting error state. FolderId: {FolderId}, Path: {Path}, TotalDuration: {TotalDuration:F1}m",
                monitoredFolder.Id,
                monitoredFolder.Path,
                totalElapsedTime + 10 + 5); // Retry timeout + initial timeout + retry wait

            // After the second timeout the folder gets an error status and the user gets a
            // high-priority notification. The logged TotalDuration adds 15 minutes to the retry
            // round's elapsed time, so 10.2 becomes 25.2.
            monitoredFolder.Status = new FolderSynchronizationStatusInfo
            {
                SyncStatus = "Cloud Processing Error"
            };

            // Send user notification
            Context.Runtime.Notifications.Add(
                Context.ObjectFactory.CreateNotification(
                    this,
                    NotificationType.Error,
                    NotificationTarget.User,
                    NotificationPriority.High,
                    "Folder cloud processing failed",
                    $"The folder '{monitoredFolder.Path}' could not be prepared by the cloud service. Please check the folder status or contact support."));
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the folder's status unchanged and sends no notification.
            Logger.LogInformation(
                "Cloud processing polling cancelled. FolderId: {FolderId}, Path: {Path}",
                monitoredFolder.Id,
                monitoredFolder.Path);
        }
        catch (Exception ex)
        {
            // Any other failure sets the same error status as a final timeout but sends no user
            // notification.
            Logger.LogError(
                ex,
                "Unexpected error during cloud processing polling. FolderId: {FolderId}, Path: {Path}, Attempt: {AttemptNumber}",
                monitoredFolder.Id,
                monitoredFolder.Path,
                attemptNumber);

            // Set error state for folders with polling errors
            monitoredFolder.Status = new FolderSynchronizationStatusInfo
            {
                SyncStatus = "Cloud Processing Error"
            };
        }
    }
}
