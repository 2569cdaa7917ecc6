/*
 * Prepares one monitored folder for synchronization and returns the sync input, or null when the
 * folder is busy, the service cannot run, preparation is cancelled or an error occurs. It builds a
 * cancellation token linked to both the service-wide source and a per-folder source kept in
 * _cancellationData. It then marks the folder as discovering and waits for the proceed signal.
 * Next it runs file system discovery with callbacks bound to the input, and stores and counts the
 * discovered entries. Finally it evaluates the folder. Every abandon path resets the folder's
 * Status to null so it can be prepared again later.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        async Task<FolderSyncInputV2> PrepareFolderSynchronization(MonitoredFolder monitoredFolder) {

            FolderSyncInputV2 result                                            = null;

            // Work starts only for a non-null folder while the service token is not cancelled, and
            // only if the service is not stopped or the application reports ServiceReady.
            if (monitoredFolder != null && !this.CancellationTokenSource.IsCancellationRequested &&
                (!this.IsStopped() || this.Context.Runtime.Application.Status == ApplicationStatus.ServiceReady)) {

                // This method sets Status before it waits and clears it whenever it gives up, so a
                // non-null Status means a preparation or sync for this folder is already under
                // way.
                if (monitoredFolder.Status != null) {
                    this.Logger.LogDebug("Skipping already inprogress backup of folder: {monitoredFolderName}", monitoredFolder.Name);
                    return result;
                }

                // The per-folder source stays stored by folder Id across calls, so cancelling it
                // stops this folder's preparation without touching other folders.
                CancellationTokenSource monitoredFolderCancellationSrc  = 
                    this._cancellationData.GetOrAdd(monitoredFolder.Id, new CancellationTokenSource());

                if (this.CancellationTokenSource == null || this.CancellationTokenSource.IsCancellationRequested)
                    this.CancellationTokenSource                        = new CancellationTokenSource();

                // The linked token is cancelled when either the service-wide source or the
                // folder's own source is cancelled, and every later await in this method uses it.
                var linkedCancellationToken = CancellationTokenSource
                    .CreateLinkedTokenSource(this.CancellationTokenSource.Token, monitoredFolderCancellationSrc.Token);

                var input   = new FolderSyncInputV2 { Folder = monitoredFolder, CancellationToken = linkedCancellationToken.Token };

                try {

                    // Clears any recorded repair attempt before a fresh preparation starts; the
                    // catch block does the same for folders prepared for repair.
                    this._folderRepairHistory.TryRemove(input.Folder.Id, out _);

                    // Status is set before the proceed signal, so a folder still waiting here
                    // is already marked as in progress.
                    input.Folder.Status                                 = new FolderSynchronizationStatusInfo { 
                        SyncStatus                                      = "Discovering"
                    };

                    await this.WaitForProceedSignalAsync($"Preparation of regular synchronization of folder: {monitoredFolder.Path}", input.CancellationToken);

                    this.Logger.LogDebug("Preparing folder for synchronization: {folderPath}", input.Folder.Path);

                    // The discovery request is built from the repository copy of the folder, while
                    // status, entries and counts are written to the in-memory monitoredFolder.
                    var folder                                          = await this._folderRepo.GetAsync(input.Folder.Id);

                    var discoveryRequestData                            = this._fileSystemDiscoveryService.Context.MessageFactory.CreateDiscoveryRequestData(folder);

                    // Discovery hands its results back through methods of the input object, so
                    // discovered entries and index lookups are handled by the input being
                    // prepared.
                    discoveryRequestData.DiscoveryResultProcessor       = input.ProcessDiscoveriedEntriesAsync;

                    discoveryRequestData.IndexInquiryHandler            = input.InquireCapturedEntriesAsync;

                    var request                                         = ((IServiceMessageFactory)this.Context.MessageFactory)
                                                                            .CreateServiceRequest(this, discoveryRequestData, input.CancellationToken);

                    var startTime                                       = DateTime.Now;

                    var discoveryResponse                               = await this._fileSystemDiscoveryService.DiscoverFileSystemEntriesAsync(request);

                    var endTime                                         = DateTime.Now;

                    // A response with no data becomes an empty list, so the counts and SetEntries
                    // below still receive a list.
                    input.Entries                                       = (discoveryResponse.Data ?? Array.Empty<FileSystemEntryDescriptor>()).ToList();

                    input.Folder.SetEntries(input.Entries);

                    this.Logger.LogDebug("Discovery of folder '{folderPath}' took {timeSpan} ", folder.Path, endTime - startTime);

                    // When cancellation is detected, Status is cleared before returning null so
                    // the check for an in-progress folder does not block the next attempt.
                    if (!this.EvaluateCancellation(out _)) { input.Folder.Status = null; return result; }

                    // The folder's own total counts only Captured files, while the status total
                    // also adds Admitted files; with 10 captured and 3 admitted files these become
                    // 10 and 13.
                    input.Folder.TotalFileCount                         = input.Entries.Count(entry => 
                        entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.Captured);

                    input.Folder.Status.TotalFileCount                  = input.Folder.TotalFileCount + input.Entries.Count(entry => 
                        entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.Admitted);

                    if (!this.EvaluateCancellation(out _)) { input.Folder.Status = null; return result; }

                    // Status moves from Discovering to Waiting For Sync once the counts are known.
                    input.Folder.Status.SyncStatus                      = "Waiting For Sync";

                    await EvalFolder(input.Folder, input.CancellationToken);

                    if (!this.EvaluateCancellation(out _)) { input.Folder.Status = null; return result; }

                    this.Context.Runtime.CollectGarbage(input.Entries.Count() > -1, true);

                    // A returned input carries the linked token and the entry list to the caller.
                    return input;
                }
                catch (Exception ex) {

                    // On failure the folder's sync state is reset: its repair record is dropped
                    // only for a repair sync, and status, reason, entries and token are cleared
                    // before the input is disposed.
                    if (input.Folder.SyncReason == SyncReason.Repair)
                        this._folderRepairHistory.TryRemove(input.Folder.Id, out _);

                    input.Folder.Status                                 = null;

                    input.Folder.SyncReason                             = null;

                    input.Folder.ClearEntries();

                    input.Entries                                       = null;

                    input.CancellationToken                             = default;

                    await input.DisposeAsync();

                    this.Logger.LogError(ex, "Error during preparation!");

                    return null;
                }
            }

            // Reached when the folder is null or the service-wide cancellation and stop checks
            // fail, returning null without touching the folder.
            return result;
        }
    }
}
