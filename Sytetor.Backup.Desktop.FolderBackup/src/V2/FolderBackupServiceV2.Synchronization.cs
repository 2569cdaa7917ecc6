/*
 * Runs one folder synchronization. The folder's sync reason picks a strategy, the strategy is
 * asked whether any work is needed, and if so it synchronizes and the folder's properties are
 * recalculated. On success a repair time is recorded, and on failure it is removed. Every exit
 * path, early returns included, then strips the input's state, disposes it and commits the file
 * repository's journal.
 */
#region Using Directives

using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using System;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2
    {
        /// <summary>
        /// Returns the input's entry count after a run, even a failed one, or 0 when a guard ends
        /// the call before any work.
        /// </summary>
        public async Task<int> StartFolderSyncAsync(FolderSyncInputV2 input)
        {
            ISynchronizationStrategy? synchronizationStrategy = null;
            int synchronizedEntryCount = 0;
            try
            {
                if (input == null)
                    return 0;

                if (CancellationTokenSource.IsCancellationRequested)
                    return 0;

                // Leaves early when the service is stopped, unless the application status is Idle.
                if (IsStopped() && this.Context.Runtime.Application.Status != ApplicationStatus.Idle)
                    return 0;

                // Blocks until the proceed signal is given; the text describes this wait and the
                // input's token can cancel it.
                await WaitForProceedSignalAsync($"Regular synchronization of folder: {input.Folder.Path}", input.CancellationToken);

                #region Detecting synchronization strategy

                // A missing sync reason throws here, before any strategy is chosen, so the catch
                // block logs the strategy as "Null".
                switch (input.Folder.SyncReason ?? throw new NullReferenceException("The sync reason is unknown! Unable to determine the synchronization strategy to be used!"))
                {
                    case SyncReason.Add:
                        synchronizationStrategy = _differentialSynchronizationStrategy;
                        break;
                    case SyncReason.ServiceDiagnostics:
                        synchronizationStrategy = _differentialSynchronizationStrategy;
                        break;
                    case SyncReason.Regular:
                        synchronizationStrategy = _differentialSynchronizationStrategy;
                        break;
                    case SyncReason.RepairFolders:
                    case SyncReason.RepairFoldersAndFiles:
                        synchronizationStrategy = _folderRepairSynchronizationStrategy;
                        break;
                    case SyncReason.RepairFiles:
                        // The unsupported reason throws, so the error is logged and no strategy is
                        // run.
                        throw new NotSupportedException("File Repair process is not supported yet!");
                    case SyncReason.Archive:
                        synchronizationStrategy = _differentialSynchronizationStrategy;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(input.Folder.SyncReason));
                }

                #endregion


                // Set before the need check so the folder shows as syncing either way; the finally
                // block clears Status again.
                input.Folder.Status.SyncStatus = "Syncing";

                if (await synchronizationStrategy.IsSynchronizationNeededAsync(input))
                {
                    this.Logger.LogDebug("Recursive sync starting. Folder: '{inputFolderPath}', Strategy: {synchronizationStrategyName}", input.Folder.Path, synchronizationStrategy.GetType().Name);
                    input.Folder.UpdateLastModifiedAt(DateTime.Now);

                    bool isSynchronizationSuccessful = await synchronizationStrategy.SynchronizeAsync(input);

                    // Runs whether the synchronization succeeded, failed or was cancelled, so
                    // folder properties reflect whatever was written.
                    await CalculateMonitoredFolderPropertiesAsync(input.Folder, input.CancellationToken);

                    if (input.CancellationToken.IsCancellationRequested)
                        this.Logger.LogDebug("Synchronization cancelled. Folder: '{inputFolderPath}'", input.Folder.Path);
                    else
                        this.Logger.LogDebug("Synchronization completed {isSynchronizationSuccessful}. Folder:'{inputFolderPath}', Strategy:{strategy}", isSynchronizationSuccessful ? "successfully." : "with errors!", input.Folder.Path, synchronizationStrategy.GetType().Name);


                }
                else
                {
                    // Only the no-change branch triggers a collection here.
                    Context.Runtime.CollectGarbage(true, true);

                    this.Logger.LogDebug("Synchronization completed. No changes detected. Folder: '{inputFolderPath}', Strategy: {synchronizationStrategyName}", input.Folder.Path, synchronizationStrategy.GetType().Name);

                }

                if (input?.Folder?.SyncReason is SyncReason.RepairFolders or SyncReason.RepairFoldersAndFiles)
                {
                    // Stamps the repair time under the folder id; the catch block removes the same
                    // key instead, so a failed repair leaves no entry.
                    _folderRepairHistory.TryUpdate(input.Folder.Id, DateTime.Now, default);
                }

                // Read here because the finally block nulls Entries afterwards; an input holding
                // 40 entries returns 40.
                synchronizedEntryCount = input?.Entries.Count() ?? 0;

            }
            catch (Exception ex)
            {
                if (input?.Folder?.SyncReason is SyncReason.RepairFolders or SyncReason.RepairFoldersAndFiles)
                {
                    _folderRepairHistory.TryRemove(input.Folder.Id, out _);
                }

                // Null-conditional access because the exception may come from a path where the
                // strategy was never set.
                this.Logger.LogError(ex, "An error occurred during syncing folder: '{BackupFolderPath}', Strategy: {BackupStrategyName}", input?.Folder?.Path, synchronizationStrategy?.GetType().Name ?? "Null");

                synchronizedEntryCount = input?.Entries.Count() ?? 0;

            }
            finally
            {
                if (input != null)
                {
                    #region Cleanup

                    // Clearing SyncReason means a reused folder must be given a new reason, or the
                    // switch above throws on the next call.
                    input.Folder.Status = null!;
                    input.Folder.SyncReason = null;
                    input.Folder.ClearEntries();
                    input.Entries = null!;
                    input.CancellationToken = default;

                    #endregion

                    // Disposed only after its references are dropped, and only when an input was
                    // given.
                    await input.DisposeAsync();
                }


                #region Persistence

                // Commits on every exit, including the guard returns and a null input.
                await _fileRepo.CommitJournalChangesAsync();

                #endregion
            }

            return synchronizedEntryCount;
        }

    }
}
