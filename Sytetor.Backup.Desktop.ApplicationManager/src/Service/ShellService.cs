/*
 * Works out what a shell extension should show as the instant sync state of one file or folder
 * path. GetInstantSyncStatusAsync checks the client policy and loads the local user's monitored
 * root folders through the folder backup service. It then picks the root that contains the path
 * and looks up the path's file or folder record in the two repositories. When that root carries no
 * live status, the answer comes from GetSyncStatusFromDatabaseAsync, which uses the stored record
 * and the disk write time. Otherwise it comes from the root's entry descriptor for that record.
 */
namespace Sytetor.Backup.Desktop.ApplicationManager.Service;

using Autofac;
using Interoperability.Base.Audit;
using Interoperability.Base.Encapsulation.Service;
using Interoperability.Base.Factory;
using Interoperability.Base.Repository;
using Interoperability.Domains.Application.Context;
using Interoperability.Domains.DataAccess.Model;
using Interoperability.Domains.FileSystem.Model;
using Interoperability.Domains.FolderBackup.Model;
using Interoperability.Domains.FolderBackup.Service;
using Interoperability.Extensions;

using System.Linq.Expressions;

using ManagedFileSystemEntry = Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry;
using FileSystemModel = Interoperability.Domains.FileSystem.Model;

/// <summary>
/// Repositories and the folder backup service are injected, while the context and message factory
/// come through the base class built on the lifetime scope.
/// </summary>
public class ShellService : ServiceBase<IApplicationManagerContext>, Interoperability.Domains.Application.Service.IShellService
{
    private readonly IDataEntityRepository<Folder, long> _folderRepository;
    private readonly IDataEntityRepository<File, long> _fileRepository;
    private readonly IFolderBackupService _folderBackupService;

    public ShellService(
        ILifetimeScope lifetimeScope,
        IDataEntityRepository<Folder, long> folderRepository,
        IDataEntityRepository<File, long> fileRepository,
        IFolderBackupService folderBackupService)
        : base(lifetimeScope)
    {
        _folderRepository = folderRepository;
        _fileRepository = fileRepository;
        _folderBackupService = folderBackupService;
    }

    /// <summary>
    /// The request data is the raw path. Early returns run from cheapest to costliest: the policy
    /// check, then the root-folder query, then root matching, then database lookups, then the live
    /// descriptor.
    /// </summary>
    public async Task<IServiceResponse<FilesystemEntryInstantSyncStatus>> GetInstantSyncStatusAsync(
        IServiceRequest<string> request)
        => await TryServiceResponseAsync(async () =>
        {
            // check if ShellExtensions are enabled in client policy
            if (!Context.Configuration.ClientPolicy.ShellExtensionsEnabled)
            {
                return FilesystemEntryInstantSyncStatus.Ignored;
            }

            string filesystemEntryPath = request.Data;

            IServiceResponse<IEnumerable<MonitoredFolder>> foldersResponse = await _folderBackupService
                .GetRootFoldersAsync(_folderBackupService.Context.MessageFactory
                    .CreateServiceRequest(this, _folderBackupService.Context.MessageFactory
                        .CreateRootFoldersQuery(AssetOriginFilter.LocalUser)));

            // A failed query gives Unknown rather than NotMonitored, because the code cannot tell
            // whether the path is covered.
            if (!foldersResponse.IsSuccessful || foldersResponse.Exception != null)
            {
                return FilesystemEntryInstantSyncStatus.Unknown;
            }

            if (foldersResponse.Data == null || !foldersResponse.Data.Any())
            {
                return FilesystemEntryInstantSyncStatus.NotMonitored;
            }

            // Both sides get a trailing separator so that a root only matches whole path segments.
            // For example, root C:\Data and path C:\DataX\a give C:\DataX\a\, which does not start
            // with C:\Data\. Path C:\Data becomes C:\Data\, so the root itself matches. The first
            // branch, used only for existing files, ignores case. The second branch uses the
            // default culture-sensitive, case-sensitive comparison. The first matching root wins.
            MonitoredFolder? monitoredFolder = foldersResponse.Data.FirstOrDefault(monitoredFolder =>
                (System.IO.File.Exists(filesystemEntryPath) &&
                 filesystemEntryPath.StartsWith(
                     $"{monitoredFolder.Path.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}",
                     StringComparison.OrdinalIgnoreCase)) ||
                $"{filesystemEntryPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}"
                    .StartsWith(
                        $"{monitoredFolder.Path.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}"));

            if (monitoredFolder == null)
            {
                return FilesystemEntryInstantSyncStatus.NotMonitored;
            }

            // A root still being discovered reports Inspecting, whatever state the entry itself
            // has.
            if (monitoredFolder.Status?.SyncStatus == "Discovering")
            {
                return FilesystemEntryInstantSyncStatus.Inspecting;
            }

            // Records are matched on exact, case-sensitive path equality, and only when the path
            // currently exists on disk as a file. A path that exists as neither a file nor a
            // directory leaves both records null.
            File? file = System.IO.File.Exists(filesystemEntryPath)
                ? await _fileRepository.FirstOrDefaultAsync(item => string.Equals(item.Path, filesystemEntryPath))
                : null;

            // Because a path cannot be both a file and a directory, at most one of file and folder
            // is set from here on.
            Folder? folder = Directory.Exists(filesystemEntryPath)
                ? await _folderRepository.FirstOrDefaultAsync(item => string.Equals(item.Path, filesystemEntryPath))
                : null;

            // The entry must have a record and a monitored-folder id. A folder whose state is Monitored
            // counts as monitored even without that id.
            if ((file == null && folder == null) || (file?.MonitoredFolderId ?? folder?.MonitoredFolderId ??
                                                     (folder is { MonitoringStatus: FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored }
                                                         ? 1
                                                         : null)) == null)
            {
                return FilesystemEntryInstantSyncStatus.Ignored;
            }

            // With no live status on the root, the stored record decides, and the result is
            // returned without awaiting anything.
            if (monitoredFolder.Status == null)
            {
                // The cast gives both operands of ?? a common base type. The earlier check
                // guarantees that one of the two is non-null.
                return GetSyncStatusFromDatabaseAsync(file ?? (ManagedFileSystemEntry?)folder);
            }

            // Matching on both id and entry type keeps a file and a folder that share a numeric id
            // apart. When file is null, folder is known to be set.
            FileSystemEntryDescriptor? fileSystemEntryDescriptor = file != null
                ? monitoredFolder.GetEntries().FirstOrDefault(item =>
                    item.ManagedEntryId == file.Id &&
                    item.ManagedEntryType == FileSystemModel.FileSystemEntry.FileSystemEntryType.File)
                : monitoredFolder.GetEntries().FirstOrDefault(item =>
                    item.ManagedEntryId == folder.Id &&
                    item.ManagedEntryType == FileSystemModel.FileSystemEntry.FileSystemEntryType.Folder);

            // Unknown covers both a missing descriptor and a descriptor without an instant status.
            return fileSystemEntryDescriptor?.SynchStatusInstant ?? FilesystemEntryInstantSyncStatus.Unknown;
        }, FilesystemEntryInstantSyncStatus.Ignored);

    /// <summary>
    /// Rules are checked in order and the first one that matches wins. With no record, or no
    /// monitored folder on an entry that is not a MonitoredRoot, the result is Ignored. A Backup entry,
    /// or an entry that is NotMonitored or ExcludedByConfiguration, is SynchPending. A File that is not a MonitoredChild is Ignored.
    /// Anything else is SynchPending when it was written on disk after its last sync, and Synched
    /// otherwise, including when it has never been synced.
    /// </summary>
    private FilesystemEntryInstantSyncStatus GetSyncStatusFromDatabaseAsync(ManagedFileSystemEntry? fileSystemEntry)
        => fileSystemEntry == null || (fileSystemEntry.MonitoredFolderId == null &&
           fileSystemEntry.ManagedType != FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot)
            ? FilesystemEntryInstantSyncStatus.Ignored
            : fileSystemEntry.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup ||
              fileSystemEntry.MonitoringStatus is
                  FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotMonitored
                  or FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                ? FilesystemEntryInstantSyncStatus.SynchPending
                : fileSystemEntry is File && fileSystemEntry.ManagedType !=
                  FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild
                    ? FilesystemEntryInstantSyncStatus.Ignored
                    : fileSystemEntry.SynchedAt.HasValue &&
                      Directory.GetLastWriteTime(fileSystemEntry.Path) > fileSystemEntry.SynchedAt
                        ? FilesystemEntryInstantSyncStatus.SynchPending
                        : FilesystemEntryInstantSyncStatus.Synched;
}
