/*
 * Processes one file-system change event for the folder backup and keeps the stored file records
 * in step with the disk. Events are first dropped if handling is cancelled or the component is not
 * running. They are also dropped for ignored paths, ".revert" files, temporary changes and files
 * that have vanished. Otherwise the parent folder is looked up and the event is dispatched by
 * change type. The Deleted/Rename path reuses, moves or creates a record and queues it for upload;
 * the Renamed path merges the records of the old and new paths into one; change type 256 waits and
 * then queues an RW feed event if the file stays absent. An ActivityException is reported with the
 * current file record attached.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.Components
{
    /// <summary>
    /// File Manager component of the FolderBackup process.
    /// </summary>
    public partial class FileManager : ComponentBase<IFolderBackupContext>, IFileManager, IExceptionProcessor<File>
    {        
        /// <summary>
        /// Handles a desktop file change event.
        /// </summary>
        /// <param name="arg">Argument event</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Asynchronous task completion</returns>
        public async Task HandleFileChangeAsync(FileSystemChangeEvent arg, CancellationToken ct)
        {
            // Renamed events and change type 256 bypass this cancellation check, and likewise the
            // running and ignored-file checks below, so they are still handled while the component
            // is stopping or stopped.
            if (arg.ChangeType != FileSystemChangeTypes.Renamed
                && (int)arg.ChangeType != 256
                && ct.IsCancellationRequested)
            {
                Logger.LogWarning("File change ignored. Cancellation requested: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }

            if (arg.ChangeType != FileSystemChangeTypes.Renamed
                && (int)arg.ChangeType != 256
                && !IsRunning())
            {
                Logger.LogWarning("File change ignored. Component is not running: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }
            else if (arg.ChangeType != FileSystemChangeTypes.Renamed
                     && (int)arg.ChangeType != 256
                     && arg.Path.IsIgnoredFile(true, true, true))
            {
                Logger.LogDebug("File change ignored. Considered as an ignored file: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }
            else if (Path.GetExtension(arg.Path) == ".revert"
                     || Path.GetExtension(arg.OldPath) == ".revert")
            {
                // A ".revert" extension on either the new or the old path drops the event for
                // every change type; Path.GetExtension returns null for a null OldPath, so an
                // event without an old path passes this test.
                Logger.LogDebug("File change ignored. Considered as a reverting file: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }
            else if (arg.IsTemporaryChange())
            {
                Logger.LogDebug("File change ignored. Considered as a temporary change: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }
            else if ((arg.ChangeType == FileSystemChangeTypes.Renamed || arg.ChangeType == FileSystemChangeTypes.Deleted || arg.ChangeType == FileSystemChangeTypes.Rename) && !System.IO.File.Exists(arg.Path))
            {
                // This existence check applies only to Renamed, Deleted and Rename; change type
                // 256 reaches the switch even when the file is gone, which its own branch depends
                // on.
                Logger.LogDebug("File change ignored. File doesn't exist anymore: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }

            // Declared outside the try so the catch can attach whatever record was loaded or
            // created before an ActivityException; it is still null if the failure comes earlier.
            File file = null;
            try
            {
                // The parent is matched by exact equality of Folder.Path with the directory name,
                // e.g. "C:\Data\a.txt" gives "C:\Data"; parentFolder is null when that directory
                // has no record.
                string parentPath = Path.GetDirectoryName(arg.Path);
                Folder parentFolder =
                    await (_folderRepository as IRepository<Folder, long>).FirstOrDefaultAsync(
                        f => f.Path == parentPath);
                // Built for every change type, but IsDeleted is true only for change type 256; the
                // Deleted/Rename creation path publishes it with IsDeleted false, and the 256
                // branch queues it.
                RWFeedEvent rwEvent = new RWFeedEvent
                {
                    IsDeleted = (int)arg.ChangeType == 256,
                    Path = arg.Path
                };
                switch (arg.ChangeType)
                {
                    // Deleted and Rename share one path that treats the event as a file present on
                    // disk; the detection source becomes FilesystemCreateEvent for Deleted and
                    // FilesystemRenameEvent for Rename.
                    case FileSystemChangeTypes.Deleted:
                    case FileSystemChangeTypes.Rename:
                        // Without a parent record a new entity could get no MonitoredFolderId, so
                        // the event is dropped.
                        if (parentFolder == null)
                        {
                            Logger.LogWarning("File change ignored. Considered as an orphan file: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                            return;
                        }

                        // Query the file
                        file = await _fileRepository.FirstOrDefaultAsync(f => f.Path == arg.Path);
                        
                        // The file is checked again after the repository await, so a file that
                        // disappeared in the meantime is dropped.
                        if (!System.IO.File.Exists(arg.Path))
                        {
                            Logger.LogWarning("File change ignored. Considered as an temporary change: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                            return;
                        }
                        else if (file != null
                                 && file.ManagedType is not (ManagedFileSystemEntryType.HashAndSize or ManagedFileSystemEntryType.HashOnly))
                        {
                            // Only HashAndSize and HashOnly records go on; an existing record of
                            // another managed type stops here, while a path with no record goes on
                            // to creation.
                            Logger.LogWarning("File change ignored. Considered as a non-monitored ({fileManagedType}) file: {argPath} {argChangeType}", file.ManagedType, arg.Path, arg.ChangeType);
                            return;
                        }

                        // A filtered existing record with a CloudId that is soft-deleted is
                        // restored and then falls through to AddAsync. A synced record is updated
                        // and breaks out. Any other existing record falls straight through to
                        // AddAsync.
                        if (file != null)
                        {
                            // Filter the file
                            file = await _fileFilter.FilterAsync(file);
                            if (file.CloudId != null && file.DeletedAt != null)
                            {
                                await RestoreAsync(file, ct);
                                file.DeletedAt = null;
                            }
                            else if (file.SynchedAt.HasValue)
                            {
                                file.DeletedAt = null;
                                file.ChangeDetectedBy = arg.ChangeType == FileSystemChangeTypes.Deleted
                                    ? FilesystemChangeDetectionSource.FilesystemCreateEvent
                                    : FilesystemChangeDetectionSource.FilesystemRenameEvent;
                                // The break skips the AddAsync at the end of this case, so a
                                // synced record is updated, not added.
                                await UpdateAsync(file, ct);
                                break;
                            }
                        }
                        else
                        {
                            // Create the file entity
                            file = Context.ObjectFactory.CreateFile(arg.Path);
                            // MonitoredFolderId falls back to the parent's own Id when the parent
                            // has none; e.g. parent Id 7 with a null MonitoredFolderId gives 7.
                            file.Parent = parentFolder;
                            file.MonitoredFolderId = parentFolder.MonitoredFolderId ?? parentFolder.Id;
                            // Only a NotMonitored entity inherits the parent's status; any other
                            // status set by the factory is kept.
                            if (file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.NotMonitored)
                                file.MonitoringStatus = parentFolder.MonitoringStatus;

                            // Don't treat a file as new creation if there is an old instance of it.
                            File previousInstance =
                                await _fileRepository.FirstOrDefaultAsync(
                                    f => f.Name == file.Name && f.CreatedAt == file.CreatedAt && f.DeletedAt != null && f.MonitoredFolderId == file.MonitoredFolderId
                                );
                            // A soft-deleted record with the same name, creation time and
                            // monitored folder is treated as this file's earlier instance; if
                            // moving it succeeds, creation and AddAsync are skipped, otherwise
                            // handling goes on.
                            if (previousInstance != null && await MoveFileAsync(previousInstance, parentFolder))
                                break;

                            // Candidates are live records with the same name, creation time and
                            // monitored folder; ToList runs the lazy query inside the callback.
                            IEnumerable<File> candidates = await _fileRepositoryFactory.ScopeAsync<File, long>(async repository =>
                            {
                                return (await repository.QueryLazyAsync(
                                    item => item.Name == file.Name && item.CreatedAt == file.CreatedAt && item.DeletedAt == null && item.MonitoredFolderId == file.MonitoredFolderId
                                )).ToList();
                            });
                            foreach (File candidate in candidates)
                            {
                                // A candidate whose path still exists is a separate copy, so it is
                                // left alone.
                                if (System.IO.File.Exists(candidate.Path))
                                    continue;

                                // A candidate whose path is gone is treated as the moved source:
                                // it is deleted with the false flag, reloaded with its Parent and
                                // moved under the new parent. Success returns at once, so no RW
                                // event, no new record and no AddAsync follow.
                                await DeleteAsync(candidate, false, ct);
                                File reloaded = await _fileRepository.GetAsync(candidate.Id, nameof(File.Parent));
                                if (await MoveFileAsync(reloaded, parentFolder))
                                    return;
                            }

                            // Reached only when no earlier instance could be moved; the event is
                            // published before the new record is stored.
                            await Context.Publisher.PublishAsync(rwEvent, _rwFeed, null);
                            file = await _fileRepository.CreateAsync(file);
                        }

                        file.ChangeDetectedBy = arg.ChangeType == FileSystemChangeTypes.Deleted
                            ? FilesystemChangeDetectionSource.FilesystemCreateEvent
                            : FilesystemChangeDetectionSource.FilesystemRenameEvent;
                        // Reached by new records, restored records and existing unsynced records.
                        await AddAsync(file, ct);
                        break;
                    case FileSystemChangeTypes.Renamed:
                    case FileSystemChangeTypes.Renamed:
                        // Records for both the old and the new path are loaded with their Parent,
                        // since either may hold this file's history.
                        string[] pathsOfConcern = new[] { arg.OldPath, arg.Path };
                        List<File> filesOfConcern = (await _fileRepositoryFactory.ScopeAsync<File, long>(async repository =>
                        {
                            return (await repository.QueryLazyAsync(
                                item => pathsOfConcern.Contains(item.Path),
                                nameof(File.Parent)
                            )).ToList();
                        })).ToList();

                        IEnumerable<File> activeFiles = filesOfConcern.Where(item => !item.DeletedAt.HasValue);
                        IEnumerable<File> inactiveFiles = filesOfConcern.Where(item => item.DeletedAt.HasValue);

                        // One record is chosen by the first non-null result in a fixed order.
                        // Soft-deleted records come before live ones; within each group the latest
                        // SynchedAt wins, then the highest CloudId, then the highest Id. Failing
                        // all, a new entity for the new path is used. E.g. a live synced Id 5 and
                        // a soft-deleted unsynced Id 9 without CloudId: Id 9 is picked by
                        // inactiveFiles.MaxBy(Id).
                        file = inactiveFiles.Where(item => !item.DeletedAt.HasValue && item.SynchedAt.HasValue).MaxBy(item => item.SynchedAt)
                               ?? inactiveFiles.Where(item => item.SynchedAt.HasValue).MaxBy(item => item.SynchedAt)
                               ?? inactiveFiles.Where(item => item.CloudId.HasValue).MaxBy(item => item.CloudId)
                               ?? inactiveFiles.Where(item => !item.DeletedAt.HasValue).MaxBy(item => item.Id)
                               ?? inactiveFiles.MaxBy(item => item.Id)
                               ?? activeFiles.Where(item => !item.DeletedAt.HasValue && item.SynchedAt.HasValue).MaxBy(item => item.SynchedAt)
                               ?? activeFiles.Where(item => item.SynchedAt.HasValue).MaxBy(item => item.SynchedAt)
                               ?? activeFiles.Where(item => item.CloudId.HasValue).MaxBy(item => item.CloudId)
                               ?? activeFiles.Where(item => !item.DeletedAt.HasValue).MaxBy(item => item.Id)
                               ?? activeFiles.MaxBy(item => item.Id)
                               ?? Context.ObjectFactory.CreateFile(arg.Path);

                        file = await _fileFilter.FilterAsync(file);
                        // The chosen record is made live again, even if it was picked from the
                        // soft-deleted group.
                        file.DeletedAt = null;
                        file.ChangeDetectedBy = arg.ChangeType == FileSystemChangeTypes.Renamed ? FilesystemChangeDetectionSource.FilesystemCreateEvent : FilesystemChangeDetectionSource.Discovery;
                        // Unlike Deleted/Rename there is no orphan check here, so parentFolder may
                        // be null; the null-conditionals then leave MonitoredFolderId null and
                        // keep the current status.
                        if (file.ManagedType is ManagedFileSystemEntryType.HashAndSize or ManagedFileSystemEntryType.HashOnly)
                        {
                            file.Parent = parentFolder;
                            file.MonitoredFolderId = parentFolder?.MonitoredFolderId ?? parentFolder?.Id;
                            if (file.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.NotMonitored)
                                file.MonitoringStatus = parentFolder?.MonitoringStatus ?? file.MonitoringStatus;
                        }

                        // Id 0 marks an entity not yet stored, i.e. the fallback from CreateFile,
                        // which is created rather than renamed.
                        if (file.Id == 0L)
                            file = await _fileRepository.CreateAsync(file);
                        else
                        {
                            if (arg.ChangeType == FileSystemChangeTypes.Renamed)
                                file = await RenameAsync(file, arg.Path, ct);
                            else
                                await MoveFileAsync(file, parentFolder);
                        }

                        // Monitored records are queued for backup after storing: AddAsync if never
                        // synced, UpdateAsync otherwise, both marked as FilesystemCreateEvent.
                        if (file.ManagedType is ManagedFileSystemEntryType.HashAndSize or ManagedFileSystemEntryType.HashOnly)
                        {
                            file.ChangeDetectedBy = FilesystemChangeDetectionSource.FilesystemCreateEvent;

                            if (!file.SynchedAt.HasValue)
                                await AddAsync(file, ct);
                            else
                                await UpdateAsync(file, ct);
                        }

                        // Remove other instances of the file if it is a real one now.
                        File[] fileIds = file.CloudId == null ? Array.Empty<File>() : (await _fileRepositoryFactory.ScopeAsync<File, long>(async repository => (await repository.QueryLazyAsync(item => item.CloudId == file.CloudId && item.Id != file.Id)).ToList())).ToArray();
                        // Every other loaded record, plus any record sharing the kept record's
                        // CloudId, is deleted so one record remains; e.g. loaded Ids 5 and 9 with
                        // 9 kept, and Id 12 sharing its CloudId, deletes 5 and 12.
                        IEnumerable<File> filesToRemove = inactiveFiles.Union(activeFiles).Union(fileIds).Where(item => item.Id != file.Id);
                        await _fileRepository.DeleteRangeAsync(filesToRemove);
                        
                        break;
                    // Change type 256 waits two seconds and then checks the disk; if the file has
                    // reappeared, handling ends with nothing queued.
                    case (FileSystemChangeTypes)256:
                        // Wait a little if it is a temporary change
                        await Task.Delay(2000);
                        
                        // Handle the absence
                        if (System.IO.File.Exists(arg.Path))
                            return;

                        // The send is not awaited, so the handler returns without waiting for the
                        // delete queue to accept the event, and the bool result of SendAsync is
                        // discarded.
                        _ = _deleteQueue.SendAsync(rwEvent);
                        break;
                    // Any other change type is not handled here.
                    default:
                        break;
                }
            }
            catch (ActivityException e)
            {
                // Only ActivityException is caught; the current file, possibly null, is attached
                // as its subject before processing, and other exceptions propagate to the caller.
                await ProcessActivityExceptionAsync(e.AttachSubject(file));
            }
        }
    }
}
