/*
 * Prepares a monitored folder for a backup sync and keeps its last-modified date current.
 * Preparation skips folders that are cancelled, stopped or already in progress, links the
 * service-wide and per-folder cancellation sources, and marks the folder as discovering. It then
 * waits for a proceed signal, runs file system discovery, counts files and evaluates the folder,
 * returning the prepared input or null. During discovery, an index inquiry handler fetches entries
 * through a publish/subscribe round trip on the event broker. The date method keeps the later of
 * the stored and on-disk dates and writes it back to the repository.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        /// <summary>
        /// Returns null without touching the folder when the early guards fail. Once Status is set,
        /// every null return clears it again, so the in-progress check below does not skip a later
        /// attempt.
        /// </summary>
        private async Task<FolderSyncInputV2?> PrepareForSynchronizationAsync(MonitoredFolder monitoredFolder)
        {
            // A stopped service still proceeds while the application status is Starting.
            if (monitoredFolder is null 
                || CancellationTokenSource.IsCancellationRequested
                || (IsStopped() && Context.Runtime.Application.Status != ApplicationStatus.Starting))
                return null;

            // A non-null Status means another preparation or sync already holds this folder.
            if (monitoredFolder.Status is not null)
            {
                Logger.LogDebug("Skipping already inprogress backup of folder: {monitoredFolderName}", monitoredFolder.Name);
                return null;
            }

            // One per-folder source is kept per folder id, and later calls reuse the stored one.
            // Cancelling it stops only this folder's run.
            var cancellationSource = _cancellationData.GetOrAdd(monitoredFolder.Id, new CancellationTokenSource());

            // Replaces a cancelled service-wide source so that the linked token created below does
            // not start out cancelled.
            if (CancellationTokenSource is null || CancellationTokenSource.IsCancellationRequested || CancellationTokenSource.Token.IsCancellationRequested)
            {
                CancellationTokenSource = new CancellationTokenSource();
            }

            // The linked token fires when either the service-wide source or this folder's source
            // is cancelled. The input owns the linked source, so disposing the input releases its
            // hold on both.
            var linkedCancellationToken
                    = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, cancellationSource.Token);

            var input = new FolderSyncInputV2
            {
                Folder = monitoredFolder,
                CancellationToken = linkedCancellationToken.Token,
                CancellationTokenSource = linkedCancellationToken
            };

            try
            {
                // Drops any repair history held for this folder before a new preparation starts.
                _folderRepairHistory.TryRemove(input.Folder.Id, out _);

                // Status is set before the proceed signal, so a folder still waiting there is
                // already marked as in progress.
                input.Folder.Status = new()
                {
                    SyncStatus = "Discovering"
                };
                // The wait observes the linked token, so either the service-wide source or the
                // per-folder source can end it.
                await WaitForProceedSignalAsync($"Preparation of regular synchronization of folder: {monitoredFolder.Path}", input.CancellationToken);

                Logger.LogDebug("Preparing folder for synchronization: {folderPath}", input.Folder.Path);

                var folder = await _folderRepo.GetAsync(input.Folder.Id);

                // Discovery works from the repository copy of the folder, not the in-memory
                // instance. It reads the index in ascending order and checks existence in the
                // parent folder.
                var discoveryRequestData = ((IComponent<IFileSystemContext>)_fileSystemDiscoveryService).Context.MessageFactory.CreateDiscoveryRequestData
                    (
                        ffr: folder,
                        source: FileSystemEntryDiscoverySource.FBackupV2,
                        onlyLoadFolderPathOnInit: false,
                        loadRemainingRequestDataFromPersistService: true,
                        login: false,
                        income: false,
                        existenceCheckInParentFolder: true,
                        accessType: IndexAccessType.Ascending

                    );

                // Both handlers are local functions defined below and are called by the discovery
                // service during the run.
                discoveryRequestData.DiscoveryResultProcessor = FileSystemEntryPostDiscoveryProcessor;
                discoveryRequestData.IndexInquiryHandler = FileSystemEntryInquiryHandler;

                var serviceRequest = Context.MessageFactory.CreateServiceRequest(this, discoveryRequestData, linkedCancellationToken.Token);

                var discoveryStartDate = DateTime.Now;

                var discoveryResponse  = await _fileSystemDiscoveryService.DiscoverFileSystemEntriesAsync(serviceRequest);

                var polDate = DateTime.Now;

                // A response without data yields an empty list, so both file counts below become
                // zero.
                input.Entries = (discoveryResponse.Data ?? Array.Empty<FileSystemEntryDescriptor>()).ToList();

                input.Folder.SetEntries(input.Entries);

                Logger.LogDebug($"Discovery of folder '{{folderPath}}' took {{timeSpan}} ", folder.Path, polDate - discoveryStartDate);

                // This check and the two after it look only at the service-wide source. A
                // cancelled per-folder source is not seen here.
                if (CancellationTokenSource.IsCancellationRequested) { input.Folder.Status = null; linkedCancellationToken.Dispose(); return null; }

                // The folder total counts only Current files, while the status total adds New
                // files. For example, 10 current and 3 new files give 10 and 13.
                input.Folder.TotalFileCount = input.Entries.Count(entry => entry.ManagedEntryType == EntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.Current);
                input.Folder.Status.TotalFileCount = input.Folder.TotalFileCount + input.Entries.Count(entry => entry.ManagedEntryType == EntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.New);

                if (CancellationTokenSource.IsCancellationRequested) { input.Folder.Status = null; linkedCancellationToken.Dispose(); return null; }

                input.Folder.Status.SyncStatus = "Waiting For Sync";

                await EvalFolder(input.Folder, input.CancellationToken);

                if (CancellationTokenSource.IsCancellationRequested) { input.Folder.Status = null; linkedCancellationToken.Dispose(); return null; }

                // The first argument is always true, because a count is never negative.
                Context.Runtime.CollectGarbage(input.Entries.Count() > -1, await_finalizers: true);

                return input;

                // The discovery result is ignored; this handler only runs a double garbage
                // collection after discovery.
                void FileSystemEntryPostDiscoveryProcessor(IEnumerable<ManagedFileSystemEntry> discoveryResult)
                {
                    Context.Runtime.CollectGarbage(runTwice: true);
                }


                // The subscriber is registered before the request is published, so a reply cannot
                // arrive before anyone is listening.
                async Task<IEnumerable<ManagedFileSystemEntry>> FileSystemEntryInquiryHandler()
                {
                    Context.Runtime.CollectGarbage(runTwice: true);

                    var message = Context.MessageFactory.CreateResponse<IEnumerable<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry>>(null);
                    var replied = new TaskCompletionSource();

                    // A reply that is not OK, or has no data, is turned into an empty response
                    // that keeps the reply's state. Either way the wait is released.
                    var subscriber = new EventSubscriber<IMessage<IEnumerable<ManagedFileSystemEntry>>>("Folder-Discovery-Wait-Index-Inquiry-Response-Listener", reply =>
                    {
                        if (reply is not IMessage msg)
                        {
                            message = null!;
                            replied.TrySetResult();
                            return;
                        }

                        if (msg.State.HasFlag(MessageState.OK) && msg.Data is not null)
                        {
                            message = (IMessage<IEnumerable<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry>>)msg;
                        }
                        else
                        {
                                message = Context.MessageFactory.CreateResponse<IEnumerable<ManagedFileSystemEntry>>(null, msg.State);
                        }
                        replied.TrySetResult();

                    }, filter: (name, msg) => msg is IMessage<IEnumerable<ManagedFileSystemEntry>> { State: not MessageState.Continue });

                    await Context.EventBroker.SubscribeAsync(subscriber);

                    // Publishes an empty request marked Continue (the subscriber above leaves it
                    // out) and waits for the reply to reach the subscriber.
                    await Context.EventBroker.PublishAsync<IMessage<IEnumerable<ManagedFileSystemEntry>>>(content: null, ev: (msg, evInfo) =>
                    {
                        msg.State = MessageState.Continue;
                    });
                    // WaitAsync throws OperationCanceledException if the linked token fires before
                    // a reply arrives.
                    await replied.Task.WaitAsync(input.CancellationToken);

                    ManagedFileSystemEntry?[] entries;

                    // Only an OK reply yields entries. Any other state hands an empty array back
                    // to discovery.
                    if (message.State.HasFlag(MessageState.OK))
                    {
                        entries = [.. message.Data!];
                    }
                    else
                    {
                        entries = Array.Empty<ManagedFileSystemEntry>();
                    }

                    return entries;
                }
            }
            catch (Exception e)
            {
                // A failed repair sync loses its repair history entry. All other state is reset
                // below whatever the sync reason.
                if (input.Folder.SyncReason == SyncReason.RepairSync)
                {
                    _folderRepairHistory.TryRemove(input.Folder.Id, out _);
                }

                input.Folder.Status = null;
                input.Folder.SyncReason = null;
                input.Folder.ClearEntries();
                input.Entries = null;
                input.CancellationToken = default;
                // Disposing the input releases the linked cancellation source it owns.
                await input.DisposeAsync();

                Logger.LogError(e, "Error during preparation!");

                return null;
            }

        }

        /// <summary>
        /// Moves the folder's last-modified date forward to the later of the stored date and the
        /// directory's last write time. The date is never moved back.
        /// </summary>
        private async Task SyncMonitoredFolderLastModifyDate(MonitoredFolder monitoredFolder)
        {

            var loadedMonitoredFolder = await _folderRepo.GetAsync(monitoredFolder.Id);

            var newDate = new DirectoryInfo(monitoredFolder.Path).LastWriteTime;
            // Falls back from the repository value to the in-memory value, and then to
            // DateTime.MinValue.
            var lastDate = loadedMonitoredFolder?.LastModifiedAt ?? monitoredFolder.LastModifiedAt ?? DateTime.MinValue;


            // For example, a stored 10:00 and an on-disk 09:30 keep 10:00.
            DateTime newLastModifiedDate
                = lastDate > newDate
                ? lastDate
                : newDate;

            // The in-memory date changes only when it is missing or earlier than the computed
            // date.
            if (monitoredFolder.LastModifiedAt is null || monitoredFolder.LastModifiedAt < newLastModifiedDate)
            {
                monitoredFolder.LastModifiedAt = newLastModifiedDate;
            }

            // A folder the repository no longer holds keeps only the in-memory value.
            if (loadedMonitoredFolder is null) return;

            // The repository receives the in-memory value. This can be later than the computed
            // date when the in-memory date was already ahead.
            loadedMonitoredFolder.LastModifiedAt = monitoredFolder.LastModifiedAt;

            await _folderRepo.UpdateAsync(loadedMonitoredFolder);
        }
    }
}
