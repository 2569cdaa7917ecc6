/*
 * Prepares one monitored folder for a regular synchronization pass. It refuses the call when
 * nothing should run, marks the folder busy, and waits for a proceed signal. It then runs a full
 * recursive discovery of the folder's entries, counts new and changed files, and evaluates the
 * folder before returning a FolderSyncInputV2. The returned input carries a token linked to the
 * service-wide source and to a per-folder source in _cancellationData, so either one can stop the
 * later sync. Each cancellation or failure path after the folder is marked busy clears its Status
 * and returns null.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using System.Linq.Expressions;
using System.Threading.Tasks.Dataflow;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 :
        ServiceBase<IFolderBackupContext>, IFolderBackupService
    {

        public async Task<FolderSyncInputV2> Prepare(MonitoredFolder monitoredFolder)
        {
            // No work starts for a null folder or a cancelled service. A stopped service still
            // prepares folders while the application status is StopBackup.
            if (monitoredFolder == null
            || CancellationTokenSource.IsCancellationRequested
            || (IsStopped() && Context.Runtime.Application.Status != ApplicationStatus.StopBackup))
            {
                return null;
            }

            // if folder is already in critical backup inprogress by another thread or process : do nothing
            if (monitoredFolder.Status != null)
            {
                // This status is not cleared here, so the folder is skipped on every call for as
                // long as it stays in this state.
                if (monitoredFolder.Status.SyncStatus == "Cloud Processing Error")
                {
                    Logger.LogWarning("Skipping sync for folder in cloud processing error state. FolderId: {FolderId}, Path: {Path}. Use retry method to clear error.",
                        monitoredFolder.Id, monitoredFolder.Path);
                    return null;
                }
                else
                {
                    Logger.LogDebug("Skipping already inprogress backup of folder: {monitoredFolderName}", monitoredFolder.Name);
                    return null;
                }
            }

            // If the monitored root folder is missing right now, discovery would find
            // nothing under it and the deletion cascade would reach all historical entries.
            // Skip this cycle instead.
            if (!Directory.Exists(monitoredFolder.Path))
            {
                Logger.LogWarning("Skipping synchronization of monitored root this cycle: the root folder is not accessible. Deletion cascade suppressed. Folder: {monitoredFolderName}-{monitoredFolderPath}",
                    monitoredFolder.Name, monitoredFolder.Path);
                return null;
            }

            // The per-folder source is keyed by folder Id, so calls for the same folder share it,
            // and cancelling it stops only that folder's work.
            var cancellationData = _cancellationData.GetOrAdd(monitoredFolder.Id, new CancellationTokenSource());
            // The service-wide source is replaced when it is missing or already cancelled, so the
            // new linked token does not start out cancelled.
            if (CancellationTokenSource == null || CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = new CancellationTokenSource();
            }
            // The linked token is cancelled as soon as either the service-wide source or the
            // per-folder source is cancelled.
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, cancellationData.Token);


            var input = new FolderSyncInputV2
            {
                Folder = monitoredFolder,

                CancellationToken = linkedCancellationToken.Token
            };

            try
            {
                // Any repair record for this folder is dropped when a new preparation starts.
                _folderRepairHistory.TryRemove(input.Folder.Id, out _);

                // A non-null status marks the folder busy, so later calls skip it at the status
                // check above. It is set before the proceed signal, so a waiting folder is busy too.
                input.Folder.Status = new FolderSynchronizationStatusInfo
                {
                    SyncStatus = "Discovering"
                };

                // The folder is already marked busy while it waits here. If the wait throws, the
                // catch block resets the status.
                await WaitForProceedSignalAsync($"Preparation of regular synchronization of folder: { monitoredFolder.Path}",input.CancellationToken);

                // used when managed entries is expected to be inconsistent with other aspects
                input.Folder.SyncStartedAt = DateTime.Now;


                Logger.LogDebug("Preparing folder for synchronization: {folderPath}", input.Folder.Path);

                // Discovery runs against the folder record loaded from the repository, while
                // counts and status are written to the passed-in folder.
                var folder = await _folderRepo.GetAsync(input.Folder.Id);

                var discoveryRequestData = _fileSystemDiscoveryService.Context.MessageFactory.CreateDiscoveryRequestData(
                    folder,
                    null,
                    null,
                    discoverySource: FileSystemEntryDiscoverySource.LocalFileSystemService,
                    includeDirectories: true,
                    includeFiles: true,
                    includeChildren: true,
                    includeParent: false,
                    totalRecurse: true,
                    profileIgnoreDiscoveryOptions: true,
                    indexInquiryType: IndexAccessType.FileIndex);


                // Discovered entries and index lookups go through the input object, so results
                // build up on it during discovery.
                discoveryRequestData.DiscoveryResultProcessor = input.AcceptDiscoveryResult;
                discoveryRequestData.IndexInquiryHandler = input.InquireIndex;

                var fileSystemDiscoveryRequest = Context.MessageFactory.CreateServiceRequest<IFileSystemDiscoveryRequestData>(this,
                    discoveryRequestData, linkedCancellationToken.Token);

                var sw = DateTime.Now;
                var fileSystemDiscoveryResponse = await _fileSystemDiscoveryService.DiscoverFileSystemEntriesAsync(fileSystemDiscoveryRequest);
                var ef = DateTime.Now;
                // A null result becomes an empty list, so the counts below are zero instead of
                // failing.
                input.Entries = (fileSystemDiscoveryResponse.Data ?? Array.Empty<FileSystemEntryDescriptor>()).ToList();

                input.Folder.SetEntries(input.Entries);

                Logger.LogDebug("Discovery of folder '{folderPath}' took {timeSpan} ", folder.Path, ef - sw);

                // CheckIsCanceled returns false on cancellation. The status is cleared so the
                // folder is not left marked busy.
                if (!CheckIsCanceled(out var message, true))
                {
                    input.Folder.Status = null;
                    return null;
                }

                // Only file entries count, not directories. With 3 new files and 2 changed files,
                // the folder total is 3 and Status.TotalFileCount is 5.
                input.Folder.TotalFileCount = input.Entries.Count(entry => entry.ManagedEntryType == Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.New);
                input.Folder.Status.TotalFileCount = input.Folder.TotalFileCount + input.Entries.Count(entry => entry.ManagedEntryType == Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.Changed);

                if (!CheckIsCanceled(out message, true))
                {
                    input.Folder.Status = null;
                    return null;
                }

                // The status moves from "Discovering" to "Waiting For Sync" once the counts are
                // known.
                input.Folder.Status.SyncStatus = "Waiting For Sync";

                // Evaluation uses the same linked token, so either cancellation source can stop
                // it.
                await EvalFolder(input.Folder, input.CancellationToken);

                if (!CheckIsCanceled(out message, true))
                {
                    input.Folder.Status = null;
                    return null;
                }

                // Let other services execute any necessary freeing operations
                Context.Runtime.CollectGarbage(input.Entries.Count() > -1, true);

                // The folder keeps its non-null status on this path, so later calls skip it while
                // the caller works on the returned input.
                return input;

            }
            catch (Exception exception)
            {
                // A failed repair preparation also drops its repair record.
                if (input.Folder.SyncReason == SyncReason.Repair)
                {
                    _folderRepairHistory.TryRemove(input.Folder.Id, out _);
                }

                // Resetting the status, start time, reason and entries lets the next cycle pick
                // the folder up again.
                input.Folder.Status = null;
                input.Folder.SyncStartedAt = null;
                input.Folder.SyncReason = null;
                input.Folder.ClearEntries();
                input.Entries = null;
                input.CancellationToken = new CancellationToken();

                // The input is disposed because it is not returned to the caller.
                await input.DisposeAsync();

                Logger.LogError(exception, "Error during preparation!");

                return null;
            }
        }
    }
}
