/*
 * Returns the monitored root folders, filtered by asset origin. Until the service is initialized,
 * active monitored roots are loaded from a scoped folder repository. Each one is wrapped as a
 * monitored folder, given file counts and byte lengths, and appended to a copy of the cached list
 * if it passes a workspace check. The cached _monitoredFolders collection itself is not changed
 * here.
 */
using Autofac;
using Autofac.Core;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FilesystemEntryRelationship = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 :
    ServiceBase<IFolderBackupContext>,
    IFolderBackupService
{
    /// <summary>
    /// The closing filter passes every folder when OriginFilter is Any. Otherwise it treats origins
    /// as bit flags and keeps a folder when its origin shares at least one set bit with the filter.
    /// </summary>
    public async Task<List<MonitoredFolder>> GetRootFoldersAsync(IMessage<RootFoldersQuery> request)
    {
        // Works on a copy, so folders added below appear only in this call's result.
        var monitoredFolders = _monitoredFolders.ToList();

        // Refresh the dataset from the repository
        if (!_isInitialized)
        {
            var initial = await _folderRepositoryFactory.ScopeAsync(async repository =>
                (await repository.QueryLazyAsync(FolderPredicates.IsActiveMonitoredRoot)).ToList());

            foreach (var folder in initial)
            {
                var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                // A folder is kept if no workspace path is set, if its path has no relation to
                // that path, or if it is a LocalService folder. Otherwise it is dropped when it is
                // the workspace path itself, a parent or grandparent, or a child or grandchild.
                var include = (string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath) 
                    || !((FileSystemEntryReference)folder).Path
                        .HasRelationTo(Context.Runtime.OrganizationWorkspacePath, out var rel)
                        || rel is not (FilesystemEntryRelationship.Self
                            or FilesystemEntryRelationship.Parent or FilesystemEntryRelationship.GrandParent
                            or FilesystemEntryRelationship.Child or FilesystemEntryRelationship.GrandChild))
                    || monitoredFolder.Origin == AssetOrigin.LocalService;

                // Counts and lengths are computed for every loaded folder, including ones excluded
                // above. Soft-deleted files are not counted.
                monitoredFolder.TotalFileCount = await _fileRepo.CountAsync((File f) => f.MonitoredFolderId == folder.Id && f.DeletedAt == null);
                // Only files with a SynchedAt value count as monitored.
                monitoredFolder.MonitoredFileCount = await _fileRepo.CountAsync((File f) => f.MonitoredFolderId == folder.Id && f.DeletedAt == null && f.SynchedAt != null);
                monitoredFolder.TotalLength = await _folderManager.CalculateTotalLengthAsync(folder.Id, request.CancellationToken);
                monitoredFolder.MonitoredLength = await _folderManager.CalculateVersionedLengthAsync(folder.Id, request.CancellationToken);

                // An entry already in the cache with the same Id wins, so loaded duplicates are
                // skipped.
                if (include && monitoredFolders.All(existing => existing.Id != monitoredFolder.Id))
                    monitoredFolders.Add(monitoredFolder);
            }
        }

        // Return the filtered result
        return monitoredFolders.Where(folder => request.Data.OriginFilter == AssetOriginFilter.Any
            || ((int)folder.Origin & (int)request.Data.OriginFilter) != 0).ToList();
    }
}
