/*
 * Runs the folder backup service's lifecycle, its query and monitor-creation operations, and its
 * handling of file system change events. Initialization builds a cancellation source, a queue and
 * a path-keyed lookup of pending file changes. It also builds a background thread that is given
 * StoreFileObjectAsync as its store callback and HandleBackgroundThreadAsync as its background
 * function. Stored file events update the lookup, and stored folder events update the database.
 * The background function backs up a queued file and then drops its lookup entry. Queries are
 * delegated to the folder manager, the repository or the restore manager, and their results are
 * wrapped in service responses.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2
    {
        /// <summary>
        /// Must run before any other member is used, because the cancellation source, background
        /// thread, queue and lookup are all created here; the thread is given a 5-second background
        /// interval.
        /// </summary>
        protected override Task BeginInitializeAsync(IFolderBackupContext context, CancellationToken cancellationToken)
        {
            CancellationTokenSource = new();

            _backgroundThread = new ServiceBackgroundThread(
                backgroundFunctionAsync: HandleBackgroundThreadAsync, 
                storeObjectAsync: StoreFileObjectAsync, 
                backgroundInterval: TimeSpan.FromSeconds(5));

            _priorityQueue = new UnprioritzedQueue<FileSystemChangeEvent>();
            // Shared by StoreFileObjectAsync and HandleBackgroundThreadAsync; each key is a file
            // path and holds the latest pending change for it.
            _fileLookup = new ConcurrentDictionary<string, FileSystemChangeEvent>();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels the shared token first, so that pending folder manager and repository calls
        /// holding it can stop, and then disposes the source. Its Token cannot be read again until
        /// BeginInitializeAsync creates a new source.
        /// </summary>
        protected override Task UnInitializeAsync(CancellationToken cancellationToken)
        {
            CancellationTokenSource.Cancel();
            CancellationTokenSource.Dispose();

            return base.UnInitializeAsync(cancellationToken);
        }

        /// <summary>
        /// Hands the folder manager's result to the background thread and reports true only when
        /// that result is non-null. The service's own token is used instead of the caller's, so
        /// UnInitializeAsync cancels the call.
        /// </summary>
        async Task<IServiceResponse<bool>> IFolderBackupService.CreateMonitorAsync(IServiceRequest<MonitoredFolder> request, CancellationToken cancellationToken)
        {
            var result = await _folderManager.CreateMonitoredFolderAsync(request.Data, CancellationTokenSource.Token);

            _backgroundThread.StoreObject(result);

            var response = Context.MessageFactory.CreateServiceResponse(this, result is not null);

            return response;
        }

        /// <summary>
        /// Loads every folder through a scoped repository and converts each one into a
        /// MonitoredFolder; an empty repository yields an empty sequence, not null.
        /// </summary>
        async Task<IServiceResponse<IEnumerable<MonitoredFolder>>> IFolderBackupService.GetMonitoredFoldersAsync()
        {
            var monitoredFolders = new List<MonitoredFolder>();

            var folders = await _folderRepositoryFactory.ScopeAsync((repo) => repo.GetAll());

            foreach (var folder in folders)
            {
                var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                monitoredFolders.Add(monitoredFolder);
            }

            var response = Context.MessageFactory.CreateServiceResponse(this, monitoredFolders.AsEnumerable());

            return response;
        }

        /// <summary>
        /// The request's long value and the deletedOnly flag are forwarded unchanged, together with
        /// a fixed false for the folder manager's second argument.
        /// </summary>
        async Task<IServiceResponse<IEnumerable<Interoperability.Domains.DataAccess.Model.Folder>>> IFolderBackupService.GetFoldersAsync(IServiceRequest<long> request, bool deletedOnly, CancellationToken cancellationToken)
        {
            var result = await _folderManager.GetFoldersAsync(request.Data, false, deletedOnly, CancellationTokenSource.Token);

            var response = Context.MessageFactory.CreateServiceResponse(this, result);

            return response;
        }

        async Task<IServiceResponse<IEnumerable<DeletedFolderInfo>>> IFolderBackupService.GetDeletedFoldersAsync(int retentionDays, CancellationToken cancellationToken)
        {
            var deletedFolders = await _folderManager.GetAllDeletedFoldersAsync(retentionDays, CancellationTokenSource.Token);

            var response = Context.MessageFactory.CreateServiceResponse(this, deletedFolders);

            return response;
        }

        async Task<IServiceResponse<IEnumerable<Interoperability.Domains.DataAccess.Model.File>>> IFolderBackupService.GetGetFilesAsync(IServiceRequest<long> request, CancellationToken cancellationToken)
        {
            var result = await _folderManager.GetFilesAsync(request.Data, false, CancellationTokenSource.Token);

            var response = Context.MessageFactory.CreateServiceResponse(this, result);

            return response;
        }

        async Task<IServiceResponse<Interoperability.Domains.Common.Pagination.PaginationResponse<Interoperability.Domains.DataAccess.Model.File>>> IFolderBackupService.GetFilteredFilesAsync(IServiceRequest<FilterRequest> request, CancellationToken cancellationToken)
        {
            var result = await _folderManager.GetFilteredFilesAsync(request.Data, CancellationTokenSource.Token);

            var response = Context.MessageFactory.CreateServiceResponse(this, result);

            return response;
        }

        async Task<IServiceResponse<IEnumerable<Interoperability.Domains.DataAccess.Model.RestoreTask>>> IFolderBackupService.GetRestoreTasksAsync(CancellationToken cancellationToken)
        {
            var result = await _restoreManager.GetTasksAsync();

            var response = Context.MessageFactory.CreateServiceResponse(this, result);

            return response;
        }

        /// <summary>
        /// Runs for each change the monitor reports. The raw event always goes to the background
        /// thread first. Only if the event's folder id matches a stored folder is a
        /// FolderBackupChangeEvent carrying that folder's id sent to listeners through
        /// Context.Notify. Failures are logged, because an async void method cannot return them.
        /// </summary>
        private async void OnFolderBackupMonitorChangedCallback(FileSystemMonitorBase sender, FileSystemChangeEvent arg)
        {
            try
            {
            // Store the event
            _backgroundThread.StoreObject(arg);

            var backupFolder = await _folderRepositoryFactory
                .ScopeAsync((repo) => repo.FindByIdAsync(arg.FolderId, CancellationTokenSource.Token));

            if (backupFolder is null)
            {
                return;
            }

            var args = new Interoperability.Domains.FolderBackup.Model.FolderBackupChangeEvent()
            {
                ChangeType = arg.ChangeType,
                FolderPath = arg.FolderPath,
                FilePath = arg.FilePath,
                Backup = backupFolder is { },
                FolderBackupId = backupFolder?.Id
            };

            var response = Context.MessageFactory.CreateEventMessage(arg: args);

            Context.Notify(inValue: response);
            }
            catch (Exception ex)
            {
                // An exception escaping an async void handler cannot be observed by the caller.
                Logger.LogError(ex, "Filesystem change could not be handled: {argPath}", arg?.Path);
            }
        }

        /// <summary>
        /// Keeps the latest pending backup event per file path in _fileLookup and mirrors folder
        /// creation and deletion into the database; the branches are tried in order and at most one
        /// runs. Example: creating a.txt gives {a.txt: Created}; renaming it to b.txt removes a.txt
        /// and stores the rename event under b.txt; deleting b.txt removes that entry. A rename
        /// whose old path is untracked changes nothing. The response is true in every case.
        /// </summary>
        private async Task<IServiceResponse<bool>> StoreFileObjectAsync(FileSystemChangeEvent fileData, CancellationToken cancellationToken)
        {
            var key = fileData.FilePath;

            // Backup if the item is relevant for backing up. Folder item for tracking and file for backup
            if (fileData is { AppliesTo: FileSystemObjectType.File, ChangeType: FileSystemChangeType.Changed or FileSystemChangeType.Created })
            {
                // A repeated Created or Changed event for the same path overwrites the earlier
                // entry, so only the newest event is kept.
                _fileLookup[key] = fileData;
            }

            // Item is a file where it was renamed into something that was not backed up we need to backup the renamed changed
            else if (fileData is { AppliesTo: FileSystemObjectType.File, ChangeType: FileSystemChangeType.Renamed, Data: { OldPath: { }, Path: { } } } && _fileLookup.TryRemove(fileData.Data.OldPath, out var removed))
            {
                _fileLookup[$"{fileData.Data.Path}"] = fileData;
            }

            // Item is a file where it is deleted just remove it
            else if (fileData is { AppliesTo: FileSystemObjectType.File, ChangeType: FileSystemChangeType.Deleted } && _fileLookup.TryRemove(fileData.FilePath, out var removed1))
            {
            }

            // Item is a folder and it is a "New" folder then store it in database so that it is monitored
            else if (fileData is { AppliesTo: FileSystemObjectType.Folder, ChangeType: FileSystemChangeType.New, FolderPath: { } })
            {
                // A folder row is added only when the folder manager finds a monitored folder for
                // this path; otherwise the new folder is ignored.
                if (await _folderManager.GetMonitoredFolderAsync(fileData.FolderPath, cancellationToken) is { } monitoredFolder)
                {
                    var folder = Context.ObjectFactory.CreateFolder(path: fileData.FolderPath, monitoredFolder: monitoredFolder);

                    await _folderRepositoryFactory.ScopeAsync((repo) => repo.AddAsync(folder, cancellationToken: cancellationToken));
                }
            }

            // Item is a folder and it was deleted then set it in database as deleted
            else if (fileData is { AppliesTo: FileSystemObjectType.Folder, ChangeType: FileSystemChangeType.Deleted, FolderPath: { } })
            {
                if (await _folderManager.GetFolderAsync(fileData.FolderPath, deletedOnly: false, cancellationToken) is { } folder)
                {
                    // The folder is flagged as deleted rather than removed, so its row stays in
                    // the database.
                    folder.IsDeleted = true;

                    await _folderRepositoryFactory.ScopeAsync((repo) => repo.UpdateAsync(folder, cancellationToken: cancellationToken));
                }
            }

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }

        /// <summary>
        /// Handles at most one queued change per call. For a created or changed file, it asks the
        /// folder manager to create the file record. Only when that call returns a non-null file is
        /// the pending entry dropped from _fileLookup, so a null result leaves the path tracked.
        /// </summary>
        async Task HandleBackgroundThreadAsync(CancellationToken cancellationToken)
        {
            if (_priorityQueue.TryDequeue(out var fileChange) && fileChange is not null)
            {
                if (fileChange is { AppliesTo: FileSystemObjectType.File, ChangeType: FileSystemChangeType.Changed or FileSystemChangeType.Created })
                {
                    if (await _folderManager.CreateFileAsync(fileChange, CancellationTokenSource.Token) is { } file)
                    {
                        var key = fileChange.Data!.Path!;

                        _fileLookup.TryRemove(key, out _);
                    }
                }
                else if (fileChange is { AppliesTo: FileSystemObjectType.File, ChangeType: FileSystemChangeType.Renamed, Data: { Path: { } } })
                {
                }
                else if (fileChange is { AppliesTo: FileSystemObjectType.File, ChangeType: FileSystemChangeType.Deleted })
                {
                }
            }
        }
    }
}
