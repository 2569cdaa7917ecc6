/*
 * Starts the folder backup listener and brings the database records under a monitored root folder
 * up to date. StartAsync first stops any earlier run, then routes the Created, Deleted, Renamed
 * and Changed events of both files and folders to OnFilesystemEvent and their Error events to
 * OnFilesystemError, and loads the entries of each active monitored root. Sync looks up the
 * requested root and passes it to syncFiles. syncFiles marks the root as Validating, reloads every
 * folder and file row linked to or located under it, reclassifies those rows and writes them back.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.IO;
using System.Threading;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    public override async Task<IServiceResponse<bool>> StartAsync(CancellationToken cancellationToken = default)
    {
        Logger.LogDebug("Starting folder backup service");
        // StopAsync runs before any handler is attached, so a restart begins from the stopped
        // state; the registration below runs it again when the caller's token is cancelled.
        await StopAsync();
        cancellationToken.Register(async () => await StopAsync());
        _fileListener.File.Created += OnFilesystemEvent;
        _fileListener.File.Deleted += OnFilesystemEvent;
        _fileListener.File.Renamed += OnFilesystemEvent;
        _fileListener.File.Changed += OnFilesystemEvent;
        _fileListener.File.Error += OnFilesystemError;
        _fileListener.Folder.Created += OnFilesystemEvent;
        _fileListener.Folder.Deleted += OnFilesystemEvent;
        _fileListener.Folder.Renamed += OnFilesystemEvent;
        _fileListener.Folder.Changed += OnFilesystemEvent;
        _fileListener.Folder.Error += OnFilesystemError;
        async Task<IEnumerable<Folder>> getRootFolders()
        {
            return await _folderRepositoryFactory.ScopeAsync(async repository =>
            {
                return (await repository
                .QueryLazyAsync(f => f.ParentId == null)).ToList();
            });
        };
        // Selects only top-level folders (ParentId null) that are not soft-deleted and whose
        // managed type and monitoring status are both the monitoring values.
        async Task<IEnumerable<Folder>> getMonitoredFolders()
        {
            return await _folderRepositoryFactory.ScopeAsync(async repository =>
            {
                return (await repository
                .QueryLazyAsync(f =>
                    f.MonitoringStatus == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitoring &&
                    f.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredFolder &&
                    f.ParentId == null && f.DeletedAt == null)).ToList();
            });
        }

        var monitoredFolders = await getMonitoredFolders();
        // Each root is handled on a parallel LINQ worker that blocks on the async query with
        // GetAwaiter().GetResult(), so StartAsync returns only after every root's query has
        // finished.
        monitoredFolders.AsParallel().ForAll(monitoredFolder =>
        {
            var entries = ManagedFileSystemEntries(monitoredFolder).GetAwaiter().GetResult();
        });

        return CreateServiceResponse(true);
    }

    /// <summary>
    /// Gathers the database entries belonging to a monitored root: rows linked to it by
    /// MonitoredFolderId, plus rows whose path lies beneath it even if not yet linked.
    /// </summary>
    public async Task<IEnumerable<ManagedFileSystemEntry>> ManagedFileSystemEntries(Folder folder)
    {
        // The trailing separator keeps siblings out, e.g. root "C:\Data" gives the LIKE pattern
        // "C:\Data\%", which matches "C:\Data\a.txt" but not "C:\DataOld\a.txt".
        var rootFolderPathAsQueryValue = Path.Join(folder.Path, $"{Path.DirectorySeparatorChar}") + "%";

        // The folder query also matches the root itself by Id, since the pattern only covers paths
        // below it.
        var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
        {
            return (await repository
                .QueryLazyAsync(entry =>
                    entry.MonitoredFolderId == folder.Id ||
                    entry.Id == folder.Id ||
                    EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue)
                )).ToList();
        });

        // Files need no Id clause; only the root row can match that way, and it is a folder.
        var files = await _fileRepositoryFactory.ScopeAsync(async repository =>
        {
            return (await repository
                .QueryLazyAsync(entry =>
                    entry.MonitoredFolderId == folder.Id ||
                    EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue))).ToList();
        });

        // Files are cast to the shared base type so both lists form one sequence; Union drops
        // entries that compare equal.
        return files.Cast<ManagedFileSystemEntry>().Union(folders!);
    }

    public async Task<IServiceResponse> Sync(IServiceRequest<SynchronizationRequest>? request)
    {
        // Loads the folder whose Id equals the requested MonitoredFolderId through a raw where
        // clause.
        var monitoredFolder = await _folderRepositoryFactory().QueryLazyAsync(where: "Id=?", parameters: new object[] { request.Data.MonitoredFolderId });

        // When MonitoredFolderId is null this filter keeps every row returned; otherwise only the
        // matching Id survives.
        monitoredFolder = monitoredFolder.Where(f => request.Data.MonitoredFolderId == null ||  f.Id == request.Data.MonitoredFolderId);

        if (monitoredFolder.Any())
        {
            // Only the first match is synchronized.
            return await syncFiles(new FolderSyncInputV2 { Folder = monitoredFolder.First() });
        }
        else
        {
            // Reached when no row has the requested Id.
            throw new FolderBackupException("Sync request did't contain a monitored folder reference");
        }
    }

    async Task<IServiceResponse> syncFiles(FolderSyncInputV2 input)
    {
        string stopReason = string.Empty;

        var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource().Token);

        // Returns true when the sync may continue; otherwise it fills stopReason and, if
        // logSynCancel is set, logs it.
        bool cancellationMonitoring(out string stopReason, bool logSynCancel = true)
        {
            stopReason = string.Empty;

            if (input.Folder.Status is null)
            {
                stopReason = "Folder status was reset";
            }
            // A null token source counts as cancelled. When both checks hit, this reason
            // overwrites the status reason.
            if (linkedCancellationToken?.IsCancellationRequested ?? true)
            {
                stopReason = "Cancellation was requested";
            }

            if (stopReason != string.Empty && logSynCancel)
            {
                Logger.LogDebug("Stopping synchronization of monitored folder: {monitoredFolder}, Case: {stopReason}", input?.Folder?.Path, stopReason);
            }
            return stopReason == string.Empty;
        }

        if (cancellationMonitoring(out stopReason))
        {
            var folder = input.Folder;

            // Runs the same query as ManagedFileSystemEntries, bound to the input root.
            async Task<IEnumerable<ManagedFileSystemEntry>> folderManagedFileSystemEntries()
            {
                var rootFolderPathAsQueryValue = Path.Join(folder.Path, $"{Path.DirectorySeparatorChar}") + "%";

                var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository
                        .QueryLazyAsync(entry =>
                            entry.MonitoredFolderId == folder.Id ||
                            entry.Id == folder.Id ||
                            EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue)
                        )).ToList();
                });

                var files = await _fileRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository
                        .QueryLazyAsync(entry =>
                            entry.MonitoredFolderId == folder.Id ||
                            EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue))).ToList();
                });

                return files.Cast<ManagedFileSystemEntry>().Union(folders!);
            }

            void assignMonitoredFolder(IEnumerable<ManagedFileSystemEntry> entries)
            {
                foreach (var entry in entries)
                {
                    // Touches non-root folders and files already managed as Backup or Ignored; the
                    // root and files with any other managed type keep their values.
                    if ((entry.Type == FileSystemModel.FileSystemEntry.FileSystemEntryType.Folder && entry.Id != folder.Id) ||
                        (entry.Type == FileSystemModel.FileSystemEntry.FileSystemEntryType.File &&
                         entry.ManagedType is FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup or FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored))
                    {
                        entry.MonitoredFolderId = folder.Id;
                        // Files are reclassified on every sync, so a Backup file whose path now
                        // counts as ignored becomes Ignored and the reverse. Folders become
                        // MonitoredChild.
                        entry.ManagedType = entry.Type == FileSystemModel.FileSystemEntry.FileSystemEntryType.File
                            ? entry.Path.IsIgnoredFile(false, true, false)
                                ? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored
                                : FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup
                            : FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;
                        // Ignored entries get ExcludedByConfiguration; Backup files and child
                        // folders get Monitoring.
                        entry.MonitoringStatus = entry.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored
                            ? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                            : FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitoring;
                    }
                }
            }

            // The list is materialized, so the in-memory changes made by assignMonitoredFolder are
            // the objects saved below.
            var entries = (await folderManagedFileSystemEntries()).OrderBy(entry => entry.Type).ToList();
            // The root's Validating status is saved before children are reclassified. The
            // repository is kept open by passing disposeRepository false.
            folder.Status = Folder.FolderStatus.Validating;
            await _folderRepositoryFactory().Update(folder, disposeRepository: false);
            assignMonitoredFolder(entries);
            // The root is left out: its loaded copy predates the status saved above.
            await _folderRepositoryFactory.ScopeAsync(repository => repository.UpdateRangeAsync(entries.OfType<Folder>().Where(entry => entry.Id != folder.Id)));
            // Files are saved in a separate scope after the folders.
            await _fileRepositoryFactory.ScopeAsync(repository => repository.UpdateRangeAsync(entries.OfType<File>()));
        }

        // Reports success both when the sync ran and when cancellationMonitoring stopped it.
        return CreateServiceResponse(true);
    }
}
