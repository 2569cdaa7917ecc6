/*
 * Runs a differential backup pass for one monitored folder from a set of discovery entries. It
 * walks the folder tree depth first, reconciling each folder's stored record against the disk, its
 * parent and the organization workspace, and creates, expands or deletes folders through the
 * folder manager. The changed files of each folder go through a bounded dataflow block that
 * handles them in parallel. A file that yields an upload version has its event id recorded in the
 * run's synchronization group before the version is published. Results from the synchronization
 * result topic remove that id and free a slot in an upload counter shared by all groups.
 * SynchronizeAsync waits until its group has no pending ids or the run must stop, and reports
 * success only when nothing is pending and no received result failed.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using FileSystemMonitor = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;

namespace Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;

/// <summary>
/// State is keyed by monitored folder id, so runs for different folders keep separate groups while
/// sharing the file queue, the upload counter and the result consumer.
/// </summary>
public class DifferentialSynchronizationStrategy : ComponentBase<IFolderBackupContext>,
    IDifferentialSynchronizationStrategy
{
    /// <summary>
    /// Each call yields a new repository. A folder pass disposes its pair when it finishes, and a
    /// file that needs no upload opens a short-lived repository of its own.
    /// </summary>
    private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
    private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
    private readonly IFileManager _fileManager;
    private readonly IFolderManagerV2 _folderManager;
    private readonly IExceptionProcessor<File> _fileExceptionProcessor;
    private readonly IConsumer<SynchronizationEvent> _synchronizationResultConsumer;
    private readonly ISynchronizationConfiguration _synchronizationConfiguration;
    /// <summary>
    /// All work for a file runs on this block. Its concurrency and its capacity both come from
    /// MaxParallelFileProcess, so how many files run at once, and whether a new send must wait,
    /// both depend on that setting.
    /// </summary>
    private readonly ActionBlock<FileProcessRequest> _fileProcessQueue;
    private readonly IServiceRequest<RootFoldersQuery> _getRootFoldersServiceRequest;
    private IFolderBackupService? _folderBackupService;
    /// <summary>
    /// Counts published versions still awaiting a result, across all groups. Every change happens
    /// under the lock on _orderedSynchronizations, while the upload gate in ProcessFileAsync reads
    /// it without that lock.
    /// </summary>
    private int _numberOfCurrentUploads;
    private int _numberOfFilesChecked;
    /// <summary>
    /// Holds one group per monitored folder for the length of one SynchronizeAsync call. The
    /// dictionary itself also serves as the lock for the event sets and the upload counter.
    /// </summary>
    private readonly ConcurrentDictionary<long, SynchronizationGroup> _orderedSynchronizations = new();

    public DifferentialSynchronizationStrategy(ILifetimeScope lifetimeScope,
        Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
        Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
        IFileManager fileManager, IFolderManagerV2 folderManager,
        IExceptionProcessor<File> fileExceptionProcessor, IConsumer<SynchronizationEvent> synchronizationResultConsumer,
        ISynchronizationConfiguration synchronizationConfiguration)
        : base(lifetimeScope)
    {
        _fileRepositoryFactory = fileRepositoryFactory;
        _folderRepositoryFactory = folderRepositoryFactory;
        _fileManager = fileManager;
        _folderManager = folderManager;
        _fileExceptionProcessor = fileExceptionProcessor;
        _synchronizationResultConsumer = synchronizationResultConsumer;
        _synchronizationConfiguration = synchronizationConfiguration;
        // For an ActionBlock the bounded capacity also counts items being processed. With a value
        // of 4, SendAsync waits once four files are queued or running, which holds the folder walk
        // back to the pace of the workers.
        _fileProcessQueue = new ActionBlock<FileProcessRequest>(ProcessFileAsync,
            new ExecutionDataflowBlockOptions()
            {
                MaxDegreeOfParallelism = synchronizationConfiguration.MaxParallelFileProcess,
                BoundedCapacity = synchronizationConfiguration.MaxParallelFileProcess
            });

        // Built once and reused by GetMonitoredFolder whenever a result's group has no folder of
        // its own.
        _getRootFoldersServiceRequest = Context.MessageFactory
            .CreateServiceRequest(requester: this, requestData: new RootFoldersQuery());
        // Results are delivered to HandleSynchronizationResultAsync from construction on, so a
        // result can arrive before, during or after the run it belongs to.
        _synchronizationResultConsumer.StartAsync(SynchronizationTopic.SynchronizationResult.ToString(), 1,
            HandleSynchronizationResultAsync);
    }

    /// <summary>
    /// A sync is needed if any file entry is not Existing, or any folder entry is New or Deleted.
    /// For example, entries holding only a Modified folder and Existing files give false.
    /// </summary>
    public Task<bool> IsSynchronizationNeededAsync(FolderSyncInputV2 subject)
        => Task.FromResult(subject.Entries.Any(entry =>
            (entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.File &&
             entry.SynchStatus != FileSystemEntryDiscoveryStatus.Existing)
            || (entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.Folder
                && entry.SynchStatus is FileSystemEntryDiscoveryStatus.New
                    or FileSystemEntryDiscoveryStatus.Deleted)));

    /// <summary>
    /// Cancellation always stops. A stopped component stops the run unless the application status
    /// is StoppedDueServiceMaintenance, in which case work goes on.
    /// </summary>
    private bool ShouldStop(FolderSyncInputV2 subject)
        => subject.CancellationToken.IsCancellationRequested
           || (IsStopped() && !(Context.Runtime.Application.Status ==
                                Interoperability.Domains.Application.Model.ApplicationStatus.StoppedDueServiceMaintenance));

    public async Task<bool> SynchronizeAsync(FolderSyncInputV2 subject)
    {
        // The descriptor of the root monitored folder itself, found by matching its managed id. It
        // is null when discovery did not include the root.
        var folderDescriptor = subject.Entries.FirstOrDefault(entry => entry.ManagedEntryId == subject.Folder.Id);
        // A group already present for this folder id is reused. The Clear and the progress reset
        // that follow drop anything it carried, so the wait and the result reflect only this run.
        var syncGroup = _orderedSynchronizations.GetOrAdd(subject.Folder.Id,
            monitoredFolderId => Context.ObjectFactory.CreateSynchronizationGroup(subject));
        
        syncGroup.SyncEvents.Clear();
        subject.Folder.Status.CurrentFile = 0;
        
        try
        {
            if (folderDescriptor == null)
            {
                // The exception lands in the catch below, which logs it and returns false; the
                // finally still clears the group and removes it.
                throw Context.MessageFactory.CreateActivityException(this,
                    ActivityOrigin.LocalService,
                    ActivityDomain.Synchronization,
                    ActivityCharacteristics.Execute,
                    ActivityExceptionType.Critical,
                    errorCode: 0,
                    name: "",
                    exceptionMessage: $"Root folder couldn't be found in discovery result!" +
                                   $"\n\tSubject.Folder: {subject.Folder?.Id}-{subject.Folder.Name}" +
                                   $"\n\tNumber of items in discovery result: {subject.Entries.Count()}"
                );
            }

            // This returns once every folder's file batch has finished processing and all
            // subfolders have been walked, but uploads published along the way may still be
            // pending. The wait that follows blocks until the group's id set is empty or
            // ShouldStop turns true.
            await SynchronizeFolderAsync(subject, folderDescriptor);
            syncGroup.SyncEvents.Watch(list => !list.Any() || ShouldStop(subject)).WaitFor(true);

            // Both checks only choose the warning to log; the result below is computed the same
            // way either way.
            if (subject.CancellationToken.IsCancellationRequested)
            {
                Logger.LogWarning("Folder synchronization cancelled. Cancellation requested. Folder: {subjectFolderName}",
                    subject.Folder.Name);
            }
            else if (ShouldStop(subject))
            {
                Logger.LogWarning("Folder synchronization cancelled. App is stopped. Folder: {subjectFolderName}",
                    subject.Folder.Name);
            }

            // For example, if three versions are published and one result reports failure, the
            // flag is false and so is the result. If the run stops with two results outstanding,
            // the set is not empty and the result is false as well.
            return syncGroup.AllUploadsSucceeded && !syncGroup.SyncEvents.Any();
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Folder synchronization cancelled. Exception occurred. Folder: {BackupFolderName}",
                subject.Folder.Name);
            return false;
        }
        finally
        {
            // Uploads still pending for this group are subtracted from the shared counter here
            // because their results will no longer find the group; clamping at zero keeps a late
            // result or a double subtraction from driving the counter negative and opening extra
            // upload slots. The lock is the one the file workers and the result handler take.
            lock (_orderedSynchronizations)
            {
                _numberOfCurrentUploads = Math.Max(_numberOfCurrentUploads - syncGroup.SyncEvents.Count, 0);
                syncGroup.SyncEvents.Clear();
            }
            // The group is removed after its counts are released. A later result then finds no
            // group and the handler ignores it.
            _orderedSynchronizations.TryRemove(subject.Folder.Id, out _);
        }
    }

    /// <summary>
    /// Handles one folder descriptor, then recurses into its changed subfolders one at a time. Any
    /// exception is caught here and marks only this descriptor SyncError, so the caller moves on to
    /// the next sibling folder. The repositories opened here are shared with this folder's file
    /// requests.
    /// </summary>
    private async Task SynchronizeFolderAsync(FolderSyncInputV2 subject, FileSystemEntryDescriptor folderDescriptor)
    {
        Context.Runtime.CollectGarbage(true, true);
        
        // A descriptor is rejected here only when all five conditions hold: no physical entry, no
        // managed entry, no managed id, and a type that is neither Folder nor Virtual.
        if (folderDescriptor.PhysicalEntry == null
            && folderDescriptor.ManagedEntry == null
            && folderDescriptor.ManagedEntryType is not FileSystemEntry.FileSystemEntryType.Folder
            && folderDescriptor.ManagedEntryType is not FileSystemEntry.FileSystemEntryType.Virtual
            && folderDescriptor.ManagedEntryId == 0)
        {
            Logger.LogWarning("Corrupted folder descriptor! Path: {entryPath}",
                folderDescriptor.EntryPath ?? string.Empty);
            folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
            return;
        }

        // This is checked before the descriptor is marked Synching, so a run that must stop leaves
        // the descriptor untouched.
        if (ShouldStop(subject)) return;
        folderDescriptor.SynchStatusInstant = FilesystemEntryInstantSyncStatus.Synching;

        // Disposal waits until this folder's pass ends. That is safe for the file requests that
        // borrow these repositories, because SynchronizeFilesAsync blocks until all of them are
        // processed. Each subfolder opens its own pair.
        await using IDataEntityRepository<Folder, long>? folderRepository = _folderRepositoryFactory();
        await using IDataEntityRepository<File, long>? fileRepository = _fileRepositoryFactory();

        var folder = await folderRepository.GetAsync(folderDescriptor.ManagedEntryId);
        folderDescriptor.PhysicalEntry = new DirectoryInfo(folder.Path);
        try
        {
            // The same gate is passed again before each later phase, so a pause can take effect
            // between phases.
            await WaitForProceedSignalAsync(
                $"{subject.Folder.SyncReason} synchronization. Current folder: {folder}",
                subject.CancellationToken);

            // Only non-root folders inherit their settings. The parent comes from the parent
            // descriptor's managed entry or, failing that, from the repository by the parent id,
            // using -1 when there is no parent descriptor.
            if (folder.Id != subject.Folder.Id)
            {
                var parent = folderDescriptor.Parent?.ManagedEntry as Folder
                             ?? await folderRepository.GetAsync(folderDescriptor.Parent?.ManagedEntryId ?? -1);

                var monitoredParent = parent;
                // MonitoringStatus is a flag value. Plain Monitored and the combined
                // NotMonitored|Monitored value are kept; any other value takes the parent's
                // status. For example, a NotMonitored folder under a Monitored parent becomes
                // Monitored.
                if (folder.MonitoringStatus != ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                    && folder.MonitoringStatus != (ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotMonitored
                                                   | ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored)
                    && monitoredParent != null) folder.MonitoringStatus = monitoredParent.MonitoringStatus;

                // Only a plain Monitored status makes a MonitoredChild. Any other status, the
                // combined value included, makes a Backup folder.
                folder.ManagedType = folder.MonitoringStatus
                    is ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                    ? ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild
                    : ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup;
                folder.MonitoredFolderId = subject.Folder.Id;
                folder.ParentId = monitoredParent?.Id;
                folder.IsServiceFolder = monitoredParent?.IsServiceFolder ?? folder.IsServiceFolder;
            }

            // A monitored child that still has a DeletedAt stamp is treated as New, so it is added
            // again and possibly expanded below.
            if (folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored
                && folder.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild
                && (folderDescriptor.PhysicalEntry != null
                    || Directory.Exists(folder.Path))
                && folder.DeletedAt != null)
                folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.New;
            else if (!string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath)
                && folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath,
                    out var relation)
                && relation is
                    FileSystemEntry.FilesystemEntryRelationship.Parent
                    or FileSystemEntry.FilesystemEntryRelationship.Child
                    or FileSystemEntry.FilesystemEntryRelationship.Self)
            {
                folder.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup;
                folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus
                    .NotMonitored
                    | ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;

                // A record with no DeletedAt, no SynchedAt and no CloudId has never been
                // synchronized, so it is only logged. Any other record is marked Deleted.
                if (folder.DeletedAt == null
                    && folder.SynchedAt == null
                    && folder.CloudId == null)
                    Logger.LogDebug(
                        "Ignoring folder: '{folder}', {desc} {organizationName} apps!",
                        folder,
                        relation is FileSystemEntry.FilesystemEntryRelationship.Self
                            ? "Case: It is the root workspace directory of"
                            : "Case: Located in the root workspace directory of ",
                        Context.Runtime.Configuration.OrganizationName);
                else
                {
                    folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
                    Logger.LogDebug(
                        "Delete suggested folder: '{folder}', {desc} {organizationName} apps!",
                        folder,
                        relation is FileSystemEntry.FilesystemEntryRelationship.Self
                            ? "Case: It is the root workspace directory of"
                            : "Case: Located in the root workspace directory of ",
                        Context.Runtime.Configuration.OrganizationName);
                }
            }


            await WaitForProceedSignalAsync($"{subject.Folder.SyncReason} synchronization. Current folder: {folder}",
                subject.CancellationToken);
            if (ShouldStop(subject)) return;

            // Any status other than exactly Monitored, the combined value included, ends the pass
            // here. The descriptor is marked NotMonitored and the subfolders are not visited.
            if (folder.MonitoringStatus !=
                ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored)
            {
                Logger.LogDebug(
                    "Skipping not monitored folder: '{folder}'. Considered as: {folderDescriptorSynchStatus}",
                    folder, folderDescriptor.SynchStatus);
                folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.NotMonitored);
                return;
            }

            Logger.LogDebug("Processing folder: '{folder}'. Considered as: {folderDescriptorSynchStatus}", folder,
                folderDescriptor.SynchStatus);
            // A Deleted folder is deleted only if it is really gone from disk. The second argument
            // is true unless the parent descriptor is itself Deleted. A folder still found on disk
            // is downgraded to Modified and goes on through the normal path.
            if (folderDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Deleted)
            {
                if (!Sytetor.Backup.Desktop.Interoperability.Extensions.FileSystemExtensions.Exists(folder))
                {
                    Logger.LogDebug("Deleting folder: '{folder}'", folder);
                    await _folderManager.DeleteAsync(folder, folderDescriptor.Parent?.SynchStatus is null
                                                             || folderDescriptor.Parent.SynchStatus !=
                                                             FileSystemEntryDiscoveryStatus.Deleted,
                        subject.CancellationToken);
                    folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
                    folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.Synched);
                    return;
                }

                Logger.LogDebug(
                    "Altering sync status of re-checked folder: {folder}, Old status: {folderDescriptorSynchStatus}, New status: {fileSystemEntryDiscoveryStatus}",
                    folder, folderDescriptor.SynchStatus, FileSystemEntryDiscoveryStatus.Modified);
                folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Modified;
            }

            // Keeps the record before ensuring, so the skip log can still name the folder when
            // ensuring returns null.
            var originalFolder = folder;
            // For a folder that exists on disk, short-circuiting skips this ensure call. A missing
            // folder whose ensured cloud folder has status id 2 is deleted; one that does not
            // match is ensured a second time below.
            if (!Sytetor.Backup.Desktop.Interoperability.Extensions.FileSystemExtensions.Exists(folder)
                && (await _folderManager.EnsureFolderAsync(folder))?.CloudFolder?.StatusId == 2)
            {
                Logger.LogDebug(
                    "Deleting locally non-existing but remotely active folder: '{folder}'.", folder);
                await _folderManager.DeleteAsync(folder, folderDescriptor.Parent?.SynchStatus is null
                                                         || folderDescriptor.Parent.SynchStatus !=
                                                         FileSystemEntryDiscoveryStatus.Deleted,
                    subject.CancellationToken);
                folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
                folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.Synched);
                return;
            }

            var ensuredFolder = await _folderManager.EnsureFolderAsync(folder);

            folder = ensuredFolder;
            if (folder == null)
            {
                Logger.LogDebug("Skipping ensure-failed folder: '{originalFolder}'.", originalFolder);
                folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
                return;
            }

            // A New folder with a deleted, top-level record at the same path (no parent and no
            // monitored folder) is added and then expanded. Every other case is added with
            // Discovery as the change source.
            if (folderDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.New
                && await folderRepository.FirstOrDefaultAsync(item =>
                    item.Path == folder.Path
                    && item.DeletedAt != null
                    && item.ParentId == null
                    && item.MonitoredFolderId == null) != null)
            {
                var updatedFolder = await _folderManager.AddAsync(folder, subject.CancellationToken);
                folder = updatedFolder;

                Logger.LogDebug("Expanding folder: '{folder}'", folder);
                folder = await _folderManager.ExpandAsync(folder);
            }
            else
            {
                folder.ChangeDetectedBy = FilesystemChangeDetectionSource.Discovery;
                folder = await _folderManager.AddAsync(folder, subject.CancellationToken);
            }

            // Files and subfolders are handled only when the folder ends up with a cloud id. A
            // null or cloud-less folder goes straight to Synched without visiting its children.
            if (folder?.CloudId != null)
            {
                // This query is deferred, so Any, the loop in SynchronizeFilesAsync and Count in
                // ProcessFileAsync each run the filter again over subject.Entries.
                var folderDiscoveryFiles = subject.Entries.Where(entry => entry.Parent == folderDescriptor
                                                                          && entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.File
                                                                          && entry.SynchStatus != FileSystemEntryDiscoveryStatus.Existing);

                await WaitForProceedSignalAsync(
                    $"{subject.Folder.SyncReason} synchronization. Current folder: {folder}",
                    subject.CancellationToken);
                if (ShouldStop(subject)) return;

                var filesRequest = new FilesetProcessRequest()
                {
                    Subject = subject,
                    ParentFolder = folder,
                    FileDescriptors = folderDiscoveryFiles,
                    FolderRepository = folderRepository,
                    FileRepository = fileRepository
                };

                // Blocks until every file of this folder is processed, so all files are handled
                // before any subfolder starts.
                await SynchronizeFilesAsync(filesRequest);

                Logger.LogDebug(
                    "Processing the files of folder completed: '{folder}'. New files: {numberOfNewFiles}, Modified files: {numberOfModifiedFiles}, Deleted files: {numberOfDeletedFiles}",
                    folder, filesRequest.NumberOfNewFiles, filesRequest.NumberOfModifiedFiles,
                    filesRequest.NumberOfDeletedFiles);

                // Changed subfolders, Virtual entries included, are processed one after another.
                // ShouldStop is checked before each one.
                var folderDiscoverySubfolders = subject.Entries
                    .Where(entry => entry.Parent == folderDescriptor
                                    && entry.SynchStatus is not FileSystemEntryDiscoveryStatus.Existing
                                    && (entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.Folder ||
                                        entry.ManagedEntryType == FileSystemEntry.FileSystemEntryType.Virtual));
                foreach (var entry in folderDiscoverySubfolders)
                {
                    if (ShouldStop(subject)) break;

                    await SynchronizeFolderAsync(subject, entry);
                }

                // Only New or Modified folders get a SynchedAt stamp, including one downgraded
                // from Deleted above. The stamp is written after their files and subfolders are
                // done.
                if (
                    folderDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.New
                    || folderDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Modified
                )
                {
                    folder.SynchedAt = DateTime.Now;
                    await folderRepository.UpdateAsync(folder);
                }
            }

            folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.Synched);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Processing of folder completed with errors. Folder: '{BackupFolder}'",
                folder);
            folderDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
        }
    }

    /// <summary>
    /// An empty batch returns at once. Without this, IsCompleted would never be set and the wait
    /// below would hold until cancellation.
    /// </summary>
    private async Task SynchronizeFilesAsync(FilesetProcessRequest request)
    {
        if (!request.FileDescriptors.Any()) return;

        foreach (var fileDescriptor in request.FileDescriptors)
        {
            // After a cancellation break, the wait below still returns, because its predicate also
            // checks the token.
            if (request.Subject.CancellationToken.IsCancellationRequested) break;

            var fileProcessRequest = new FileProcessRequest()
            {
                Parent = request,
                Subject = request.Subject,
                ParentFolder = request.ParentFolder,
                FileDescriptor = fileDescriptor,
                FolderRepository = request.FolderRepository,
                FileRepository = request.FileRepository,
                IsCompleted = false
            };
            // Waits while the dataflow block is full. If the token is cancelled during that wait,
            // the awaited task is cancelled and the exception goes to the folder's catch.
            await _fileProcessQueue.SendAsync(fileProcessRequest, request.Subject.CancellationToken);
        }
        // Wait until the folder is processed for versioning to avoid stealing file lock by fs monitor
        request.Watch(sample => sample.IsCompleted || request.Subject.CancellationToken.IsCancellationRequested)
            .WaitFor(true);
    }

    /// <summary>
    /// Runs in parallel on the dataflow block, one request per changed file. It validates and
    /// reloads the record, filters out files it should not touch, rechecks the disk, then either
    /// deletes the file or ensures the parent and the file, corrects the cloud state, waits for an
    /// upload slot, creates a version, tracks it and publishes it. Every exit, early returns and
    /// errors included, passes through the finally that counts the file toward its folder's
    /// completion.
    /// </summary>
    private async Task ProcessFileAsync(FileProcessRequest request)
    {
        File? file = null;
        try
        {
            if (request.FileDescriptor.PhysicalEntry == null
                && request.FileDescriptor.ManagedEntry == null
                && request.FileDescriptor.ManagedEntryType is not FileSystemEntry.FileSystemEntryType.File
                && request.FileDescriptor.ManagedEntryId == 0)
            {
                Logger.LogWarning("Corrupted file descriptor! Path: '{entryPath}'",
                    request.FileDescriptor.EntryPath ?? string.Empty);
                request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
                return;
            }

            // Uses the folder pass's repository, which this folder's parallel file requests share.
            file = await request.FileRepository.GetAsync(request.FileDescriptor.ManagedEntryId);

            // The descriptor is marked SyncError before the throw. The catch then logs the error,
            // hands the exception to the file exception processor with the null file attached, and
            // marks the descriptor again.
            if (file == null)
            {
                request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
                throw Context.MessageFactory.CreateActivityException(this,
                    ActivityOrigin.LocalService,
                    ActivityDomain.Synchronization,
                    ActivityCharacteristics.Execute,
                    ActivityExceptionType.Critical,
                    errorCode: 0,
                    name: "",
                    exceptionMessage: "File info is absent!"
                );
            }

            request.FileDescriptor.PhysicalEntry = new FileInfo(file.Path);

            // Only Backup and MonitoredChild files go on. Any other type returns here, still
            // counting as processed in the finally.
            if (file.ManagedType is not (
                ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup
                or ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild))
            {
                Logger.LogDebug("Skipping a non-monitored ({fileManagedType}) file: {file}", file.ManagedType, file);
                return;
            }

            // A non-deleted file is skipped when every staged file group classifies its path, for
            // rename and delete changes, as Temporary.
            if (request.FileDescriptor.SynchStatus != FileSystemEntryDiscoveryStatus.Deleted
                && Sytetor.Backup.Desktop.Interoperability.Extensions.FileSystemExtensions.StagedFileGroups.All(stagedFileGroup
                    => stagedFileGroup.GetChangeType(file.Path,
                           FileSystemMonitor.FileSystemChangeTypes.Renamed
                           | FileSystemMonitor.FileSystemChangeTypes.Deleted,
                           file.Extension)
                       == FileGroupChangeType.Temporary))
            {
                Logger.LogDebug("Skipping a staged file group temporary file: {file}", file);
                return;
            }

            // && binds tighter than ||, so the status changes only when disk and status disagree.
            // A file expected present but missing becomes Deleted; a Deleted file that still
            // exists becomes Modified.
            if (request.FileDescriptor.SynchStatus != FileSystemEntryDiscoveryStatus.Deleted
                && !System.IO.File.Exists(file.Path) ||
                request.FileDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Deleted
                && System.IO.File.Exists(file.Path))
            {
                var detectedResult = !System.IO.File.Exists(file.Path)
                    ? FileSystemEntryDiscoveryStatus.Deleted
                    : FileSystemEntryDiscoveryStatus.Modified;
                Logger.LogDebug(
                    "Altering sync status of re-checked file: {file}, Old status: {synchStatus}, New status: {newStatus}",
                    file, request.FileDescriptor.SynchStatus, detectedResult);
                request.FileDescriptor.SynchStatus = detectedResult;
            }
            else if (file.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath,
                         out var relation)
                     && (relation is FileSystemEntry.FilesystemEntryRelationship.Parent
                         or FileSystemEntry.FilesystemEntryRelationship.Child))
            {
                file.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType
                    .Ignored;
                file.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus
                    .NotMonitored
                    | ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
                // A file never synchronized (no DeletedAt, SynchedAt or CloudId) is saved as
                // Ignored and stops here. Any other file is marked Deleted and goes through the
                // delete branch below.
                if (file.DeletedAt == null
                    && file.SynchedAt == null
                    && file.CloudId == null)
                {
                    await request.FileRepository.UpdateAsync(file);
                    Logger.LogDebug(
                        "Ignoring file: '{file}', Case: Located in the root workspace directory of {organizationName} apps !",
                        file,
                        Context.Runtime.Configuration.OrganizationName);
                    request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.Ignored);
                    return;
                }

                Logger.LogDebug(
                    "Delete suggested file: '{file}', Case: Located in the root workspace directory of {organizationName} apps !",
                    file,
                    Context.Runtime.Configuration.OrganizationName);
                request.FileDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
            }

            await WaitForProceedSignalAsync(
                $"{request.Subject.Folder.SyncReason} synchronization. Next file: {file.Path}",
                request.Subject.CancellationToken);
            Logger.LogDebug("Processing file: '{file}'. Considered as: {fileDescriptorSynchStatus}", file,
                request.FileDescriptor.SynchStatus);
            if (ShouldStop(request.Subject)) return;

            // Deleted files go to the file manager, counted under the folder request's lock
            // because sibling files run in parallel.
            if (request.FileDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Deleted)
            {
                if (file != null)
                {
                    Logger.LogDebug("Deleting file: '{file}'", file);
                    await _fileManager.DeleteAsync(file, false, request.Subject.CancellationToken);
                }

                lock (request.Parent) request.Parent.NumberOfDeletedFiles++;
                request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.Synched);
                return;
            }

            // The parent comes from the first one found: the request's folder, the file's Parent,
            // the parent descriptor's managed entry, or a repository lookup by the parent
            // descriptor's id. That folder is then ensured.
            request.ParentFolder ??=
                file.Parent ??
                (request.FileDescriptor.Parent?.ManagedEntry as Folder ??
                 await request.FolderRepository.GetAsync(request.FileDescriptor.Parent.ManagedEntryId));
            request.ParentFolder = await _folderManager.EnsureFolderAsync(request.ParentFolder);

            file.Parent = request.ParentFolder;
            file.ChangeDetectedBy = FilesystemChangeDetectionSource.Discovery;
            // Ensuring can return null, for example when the record can't be resolved; the
            // descriptor is then marked SyncError without uploading.
            file = await _fileManager.EnsureFileAsync(file);

            if (file == null)
            {
                request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
                return;
            }

            file.MonitoredFolderId = request.Subject.Folder.Id;

            // Without a cloud file the fallback makes both sides equal, so no move happens. For
            // example, a parent CloudId of 10 against a cloud FolderId of 7 triggers a move; the
            // third argument is true when the cloud status id is 5.
            if (file.Parent?.CloudId != (file.CloudFile?.FolderId ?? file.Parent?.CloudId))
            {
                Logger.LogDebug(
                    "Moving file at cloud-side: '{file}'. Case: Parent folder mismatch detected!",
                    file);
                await _fileManager.MoveFileExtendedAsync(file, file.Parent,
                    file.CloudFile?.StatusId == 5);
            }

            // A missing cloud folder defaults to status id 2, so no reactivation is attempted for
            // it.
            if ((file.Parent?.CloudFolder?.StatusId ?? 2) != 2)
            {
                Logger.LogDebug(
                    "Reactivating parent at cloud-side: '{file}'. Case: Wrong status of client-side parent detected!",
                    file);
                await _folderManager.ReactivateAsync(file.Parent, false, request.Subject.CancellationToken);
            }

            // Restores when the cloud status id is 5, or when there is no cloud file although the
            // record is locally deleted yet has a cloud id.
            if (file.CloudFile?.StatusId == 5 ||
                (file.CloudFile == null && file.DeletedAt != null && file.CloudId != null))
            {
                Logger.LogDebug("Restoring file at cloud-side: '{file}'", file);
                await _fileManager.RestoreAsync(file, request.Subject.CancellationToken);
            }

            // The cap is MaxParallelVersion plus MaxParallelUpload. With 2 and 3, five versions
            // may be in flight, and a sixth file waits here until a result lowers the counter.
            if (_numberOfCurrentUploads >=
                _synchronizationConfiguration.MaxParallelVersion
                + _synchronizationConfiguration.MaxParallelUpload)
            {
                Logger.LogDebug("Waiting for empty slots in upload queue. The number of current uploads is {numberOfCurrentUploads}", _numberOfCurrentUploads);
                this.Watch(strategy => strategy._numberOfCurrentUploads <
                                       strategy._synchronizationConfiguration.MaxParallelVersion +
                                       strategy._synchronizationConfiguration.MaxParallelUpload)
                    .WaitFor(true);
                Logger.LogDebug("Empty slots available. The number of current uploads is {_numberOfCurrentUploads}", _numberOfCurrentUploads);
            }

            // A file that is already syncing keeps its descriptor in Synching and gets no new
            // version.
            if (file.IsSyncing("Skipping file sync", nameof(ProcessFileAsync)))
            {
                request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.Synching);
                return;
            }

            if (request.FileDescriptor.SynchStatus is FileSystemEntryDiscoveryStatus.New
                or FileSystemEntryDiscoveryStatus.Modified)
                file.ChangeDetectedBy = FilesystemChangeDetectionSource.Discovery;

            // The second argument is true for a file that has been synchronized before.
            GetVersionReadyEvent? getVersionReadyEvent = await _fileManager
                .CreateUploadVersionAsync(file, file.SynchedAt != null, false, request.Subject.CancellationToken);
            if (ShouldStop(request.Subject)) return;

            // No version means nothing to upload and no result will arrive, so DeletedAt is
            // cleared through a new repository and progress advances here rather than in the
            // result handler.
            if (getVersionReadyEvent == null)
            {
                await using var fileRepository = _fileRepositoryFactory();
                file.DeletedAt = null;
                await fileRepository.UpdateAsync(file);

                request.Subject.Folder.Status.CurrentFile += 1;
            }
            else
            {
                // The id is tracked before publishing. If the order were reversed, a fast result
                // could find no id, leaving the group waiting and the counter too high.
                request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.Synching);
                await AddToSynchronizationPoolAsync(getVersionReadyEvent);
                await Context.Publisher.PublishAsync(getVersionReadyEvent,
                    topicName: getVersionReadyEvent.Topic);

                // New and modified counts depend on SynchedAt, so a file that was already
                // synchronized counts as modified. Files of one folder run in parallel, so the
                // counts are taken under the folder request's lock, as in the finally below.
                lock (request.Parent)
                {
                    request.Parent.NumberOfNewFiles += file.SynchedAt == null ? 1 : 0;
                    request.Parent.NumberOfModifiedFiles += file.SynchedAt == null ? 0 : 1;
                }
            }
        }
        catch (Exception exception)
        {
            // The file may still be null here if the failure came before the record was loaded.
            Logger.LogError(exception, "Error occurred during synchronizing the file: '{BackupFile}'", file);
            if (exception is ActivityException activityException)
                await _fileExceptionProcessor.ProcessActivityExceptionAsync(
                    activityException.AttachSubject(file));

            request.FileDescriptor.Trim(FilesystemEntryInstantSyncStatus.SyncError);
        }
        finally
        {
            // This parameterless Trim runs after any status-specific Trim from the paths above.
            request.FileDescriptor.Trim();
            // A folder counts as complete once every one of its file descriptors has been
            // processed, whatever became of each (new, modified, deleted, skipped, ignored or
            // failed); the lock keeps parallel files from losing a count or resetting the flag.
            lock (request.Parent)
                if (++request.Parent.NumberOfProcessedFiles >= request.Parent.FileDescriptors.Count())
                    request.Parent.IsCompleted = true;
        }
    }

    private Task AddToSynchronizationPoolAsync(GetVersionReadyEvent getVersionReadyEvent)
    {
        // A version whose monitored folder has no running group is neither tracked nor counted
        // against the upload limit. Parallel file workers, the result handler and the end of a run
        // all change the event sets and the shared counter, so each change is made under one lock.
        if (_orderedSynchronizations.TryGetValue((getVersionReadyEvent.File?.MonitoredFolderId ?? -1), out var syncGroup))
        {
            lock (_orderedSynchronizations)
            {
                syncGroup.SyncEvents.Add(getVersionReadyEvent.Id);
                _numberOfCurrentUploads++;
            }
        }

        // All the work is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sync sonucunda calisir.
    /// </summary>
    private async Task HandleSynchronizationResultAsync(SynchronizationEvent synchronizationEvent)
    {
        // Null events are ignored without logging.
        if (synchronizationEvent == null) return;

        try
        {
            // With no running group for the file's monitored folder, for example after its run has
            // ended, the result is ignored.
            if (!_orderedSynchronizations.TryGetValue((synchronizationEvent.File?.MonitoredFolderId ?? -1),
                    out var syncGroup))
                return;

            int numberOfRemoved;
            lock (_orderedSynchronizations)
            {
                // RemoveWhere returns how many ids matched, so the counter drops by exactly that
                // number. A duplicate or unknown reply removes 0 and leaves the counter as it was.
                numberOfRemoved =
                    syncGroup.SyncEvents.RemoveWhere(eventId => eventId == synchronizationEvent.ReplyFor?.Id);
                _numberOfCurrentUploads -= numberOfRemoved;
            }
            // Progress advances by the number of ids removed, outside the lock.
            if (syncGroup.FolderSyncInput?.Folder?.Status != null)
                syncGroup.FolderSyncInput.Folder.Status.CurrentFile += numberOfRemoved;
            // The success flag is combined even when no id was removed, so a failed result for an
            // untracked version still marks the run as failed.
            syncGroup.AllUploadsSucceeded &= synchronizationEvent.IsSucceded;
            // Finds the discovery entry of this file by its managed id and sets its instant status
            // to Synched or SyncError.
            var folderDiscoveryFiles =
                syncGroup.FolderSyncInput?.Entries?.FirstOrDefault(item =>
                    item.ManagedEntryId == synchronizationEvent.File.Id);
            if (folderDiscoveryFiles != null)
                folderDiscoveryFiles.SynchStatusInstant = synchronizationEvent.IsSucceded
                    ? FilesystemEntryInstantSyncStatus.Synched
                    : FilesystemEntryInstantSyncStatus.SyncError;

            // A failure while updating the folder's last-modified time is logged here and not
            // rethrown, so tracking done above is kept.
            try
            {
                var file = synchronizationEvent.File;
                if (file != null)
                {
                    var monitoredFolder = await GetMonitoredFolder(synchronizationEvent.File?.MonitoredFolderId ?? -1, syncGroup);
                    // Uses the later of the file's modified and created times.
                    if (monitoredFolder != null)
                        monitoredFolder.UpdateLastModifiedAt(
                            file.ModifiedAt > file.CreatedAt
                                ? file.ModifiedAt
                                : file.CreatedAt);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error while updating file/parent info in the local database before sending file to the sync queue!");
            }
        }
        catch (Exception exception)
        {
            // Rethrows to the consumer after logging the file id and the reply id.
            Logger.LogError(exception, "Sync result handling failed: File Id: {BackupFileId}, Reply for: {ReplyForId}", synchronizationEvent.File.Id, synchronizationEvent.ReplyFor.Id);
            throw;
        }
    }

    /// <summary>
    /// Returns the run's own monitored folder when the group has one; in that case
    /// monitoredFolderId is not used. Otherwise it resolves the folder backup service once, queries
    /// the root folders with the reused request, and matches by id, giving null when none matches.
    /// </summary>
    private async Task<MonitoredFolder?> GetMonitoredFolder(long monitoredFolderId, SynchronizationGroup? syncGroup)
    {
        if (syncGroup.FolderSyncInput.Folder != null) return syncGroup.FolderSyncInput.Folder;
        _folderBackupService ??= Context.Services.FolderBackupService;
        var monitoredSyncResponse =
            await _folderBackupService.GetRootFoldersAsync(_getRootFoldersServiceRequest);
        return monitoredSyncResponse.Data.FirstOrDefault(item => item.Id == monitoredFolderId);
    }
}
