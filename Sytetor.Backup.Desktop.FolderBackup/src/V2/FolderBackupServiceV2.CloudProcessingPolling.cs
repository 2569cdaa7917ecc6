/*
 * Polls the cloud service for one monitored folder until its cloud-side processing reports
 * StatusId 2, then clears the folder's processing status and queues it on one of two dataflow
 * sync-preparation blocks, chosen by origin. Each polling window makes up to 20 checks, 30 seconds
 * apart. If the first window times out, the method waits 5 minutes and calls itself once for a
 * second window. If the second window also times out, the folder gets an error status and a
 * high-priority system notification is raised. The shared CancellationTokenSource can end polling
 * at any wait, and failed lookups are logged without ending the loop.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Task = System.Threading.Tasks.Task;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        /// <summary>
        /// attemptNumber 1 is the first window. On timeout, any other value is treated as the final
        /// attempt and leads to the error path.
        /// </summary>
        private async Task StartCloudProcessingPollingAsync(MonitoredFolder monitoredFolder, int attemptNumber = 1)
        {
            var attemptLabel = attemptNumber == 1 ? "Initial" : "Retry";
            Logger.LogInformation("{AttemptLabel} cloud processing polling started. FolderId: {FolderId}, Path: {Path}, Attempt: {AttemptNumber}",
                attemptLabel, monitoredFolder.Id, monitoredFolder.Path, attemptNumber);

            try
            {
                var startTime = DateTime.Now;
                // 20 delays of 30 seconds add up to 10 minutes of waiting. Real elapsed time is
                // longer because each repository and cloud lookup adds its own time.
                const int maxPollingAttempts = 20; // 10 minutes (30-second intervals)
                int pollingCount = 0;
                double elapsedMinutes = 0;

                while (pollingCount < maxPollingAttempts)
                {
                    // This check runs once per iteration, before the wait. Cancellation that
                    // happens during Task.Delay surfaces instead as an OperationCanceledException
                    // caught by the outer handler.
                    if (CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        Logger.LogWarning("Cloud processing polling cancelled due to service shutdown. FolderId: {FolderId}, Path: {Path}",
                            monitoredFolder.Id, monitoredFolder.Path);
                        return;
                    }

                    // The delay comes before the lookup, so the first status check happens about
                    // 30 seconds after polling starts.
                    await Task.Delay(TimeSpan.FromSeconds(30), CancellationTokenSource.Token);
                    // The counter is incremented before the lookup, so a poll that fails or
                    // returns null still uses up one of the 20 slots.
                    pollingCount++;
                    elapsedMinutes = (DateTime.Now - startTime).TotalMinutes;

                    try
                    {
                        var folderObj = _folderManager;
                        // The folder is re-read from _folderRepo by Id on every poll. That result,
                        // not the monitoredFolder argument, is what GetCloudFolderAsync receives.
                        var folder = await _folderRepo.GetAsync(monitoredFolder.Id);
                        var info = await folderObj.GetCloudFolderAsync(folder);

                        if (info is null)
                        {
                            Logger.LogWarning("Failed to retrieve cloud folder status during polling. FolderId: {FolderId}, Path: {Path}, PollCount: {PollCount}",
                                monitoredFolder.Id, monitoredFolder.Path, pollingCount);
                            // A null result skips the completion check and goes straight to the
                            // next 30-second wait.
                            continue;
                        }

                        Logger.LogDebug("Cloud processing status check. FolderId: {FolderId}, Path: {Path}, StatusId: {StatusId}, Status: {Status}, Elapsed: {ElapsedMinutes:F1}m",
                            monitoredFolder.Id, monitoredFolder.Path, info.StatusId, info.Status, elapsedMinutes);

                        // Check if cloud processing completed (StatusId = 2)
                        if (info.StatusId == 2)
                        {
                            Logger.LogInformation("Cloud processing completed successfully. FolderId: {FolderId}, Path: {Path}, Duration: {Duration:F1}m, Attempt: {AttemptNumber}",
                                monitoredFolder.Id, monitoredFolder.Path, elapsedMinutes, attemptNumber);

                            // Clear processing status
                            monitoredFolder.Status = null;
                            // Clearing Status and resetting SyncReason happen before the hand-off,
                            // so the preparation blocks receive the folder already out of its
                            // processing state.
                            monitoredFolder.SyncReason = SyncReason.Other;

                            // Continue with normal sync preparation
                            if (monitoredFolder.Origin != AssetOrigin.LocalService)
                            {
                                // Folders with origin LocalService go to the service block and all
                                // others go to the user block. The SendAsync task is discarded, so
                                // the method returns without waiting for the block to accept the
                                // folder.
                                _ = _userFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                            }
                            else
                            {
                                _ = _serviceFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                            }
                            return; // Exit polling
                        }

                        // Warn once around the 5 minute mark
                        if (elapsedMinutes >= 5 && pollingCount == 10) // Around 5 minutes
                        {
                            // The count check fires only on the tenth poll, so this warning
                            // appears at most once per window. For example, 10 delays of 30
                            // seconds give at least 5.0 elapsed minutes.
                            Logger.LogWarning("Cloud processing taking longer than expected (5 minutes). FolderId: {FolderId}, Path: {Path}, StatusId: {StatusId}, Status: {Status}",
                                monitoredFolder.Id, monitoredFolder.Path, info.StatusId, info.Status);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception from the lookups or logging in this block is contained
                        // here. Polling carries on until the 20 slots are used up.
                        Logger.LogError(ex, "Error during cloud processing status check. FolderId: {FolderId}, Path: {Path}, PollCount: {PollCount}",
                            monitoredFolder.Id, monitoredFolder.Path, pollingCount);
                        // Continue polling despite individual errors
                    }
                }

                // Polling timeout - cloud processing still not complete after 10 minutes
                var totalElapsedMinutes = (DateTime.Now - startTime).TotalMinutes;
                // Reached only after all 20 polls have passed without the folder reaching StatusId
                // 2.
                Logger.LogWarning("Cloud processing polling timeout reached. FolderId: {FolderId}, Path: {Path}, Duration: {Duration:F1}m, Attempt: {AttemptNumber}",
                    monitoredFolder.Id, monitoredFolder.Path, totalElapsedMinutes, attemptNumber);

                // Only the first attempt gets a retry. The retry is awaited, so this call finishes
                // only after the second window has ended.
                if (attemptNumber == 1)
                {
                    // First timeout - retry with another 10 minute window
                    Logger.LogInformation("Waiting {DelayMinutes} minutes before retry. FolderId: {FolderId}, Path: {Path}",
                        5, monitoredFolder.Id, monitoredFolder.Path);

                    // Wait 5 minutes before retry polling
                    await Task.Delay(TimeSpan.FromMinutes(5), CancellationTokenSource.Token);

                    // Recursive retry with second attempt
                    await StartCloudProcessingPollingAsync(monitoredFolder, attemptNumber: 2);
                }
                else
                {
                    // Second timeout - set error state
                    Logger.LogError("Cloud processing failed after retry. Setting error state. FolderId: {FolderId}, Path: {Path}, TotalDuration: {TotalDuration:F1}m",
                        monitoredFolder.Id, monitoredFolder.Path, totalElapsedMinutes + 10 + 5); // 10min first + 5min delay + 10min second

                    // On the final timeout the folder is marked with an error status and is not
                    // sent to either preparation block.
                    monitoredFolder.Status = new FolderSynchronizationStatusInfo
                    {
                        SyncStatus = "Cloud Processing Error"
                    };

                    // The notification is added to the runtime notification list as an Error,
                    // targeted at the system, with high priority.
                    Context.Runtime.Notifications.Add(
                        Context.ObjectFactory.CreateNotification(
                            this, NotificationType.Error, NotificationTarget.System, NotificationPriority.High,
                            "Folder cloud processing failed",
                            $"The folder '{monitoredFolder.Path}' could not be prepared by the cloud service. Please check the folder status or contact support."));
                }

            }
            catch (OperationCanceledException)
            {
                // Cancellation observed during a poll wait or the 5-minute retry pause ends
                // polling quietly, leaving the folder's Status unchanged. A cancelled retry is
                // handled by its own call, so the outer call returns normally.
                Logger.LogInformation("Cloud processing polling cancelled. FolderId: {FolderId}, Path: {Path}",
                    monitoredFolder.Id, monitoredFolder.Path);
            }
            catch (Exception ex)
            {
                // Errors outside the per-poll handler, such as in the timeout or notification
                // path, set the error status but raise no notification.
                Logger.LogError(ex, "Unexpected error during cloud processing polling. FolderId: {FolderId}, Path: {Path}, Attempt: {AttemptNumber}",
                    monitoredFolder.Id, monitoredFolder.Path, attemptNumber);
                monitoredFolder.Status = new FolderSynchronizationStatusInfo
                {
                    SyncStatus = "Cloud Processing Error"
                };
            }
        }
    }
}
