/*
 * Lists monitored folders for a query, starting from a copy of the in-memory _monitoredFolders
 * list. While _isInitialized is false, it also loads folders of local user or local service origin
 * from the folder repository. Each one becomes a MonitoredFolder with file counts and byte
 * lengths, and is added if it passes the workspace rule and its Id is not already present. The
 * combined list is then narrowed by the request's origin filter.
 */
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using System.Collections.Generic;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using static Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async Task<List<MonitoredFolder>> FindMonitoredFoldersAsync(IMessage<RootFoldersQuery> request)
        {
            // ToList makes a new list, so folders added below do not change _monitoredFolders.
            List<MonitoredFolder> result = _monitoredFolders.ToList();

            if(!_isInitialized)
            {
                IEnumerable<Folder> folders = await _folderRepositoryFactory.ScopeAsync((IRepository<Folder, long> repository) =>
                    repository.Query((folder) => folder.Origin == AssetOrigin.LocalUser || folder.Origin == AssetOrigin.LocalService)
                );

                foreach (Folder folder in folders)
                {
                    MonitoredFolder monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                    // A folder is an organization folder when a workspace path is set and the
                    // folder contains it, equals it or lies inside it; with an empty or whitespace
                    // path the relationship check is never run.
                    bool isOrganizationFolder = !string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath)
                        && folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, out FilesystemEntryRelationship osr)
                        && (osr == FilesystemEntryRelationship.CONTAINS
                        || osr == FilesystemEntryRelationship.EQUIVALENT
                        || osr == FilesystemEntryRelationship.IS_CONTAINED_BY);

                    // Service-origin folders are kept even inside the workspace, while user-origin
                    // folders are kept only outside it.
                    bool include = monitoredFolder.Origin == AssetOrigin.LocalService || !isOrganizationFolder;

                    // Both counts skip files with a DeletedAt value, and the monitored count also
                    // requires a SynchedAt value.
                    monitoredFolder.TotalFileCount = await _fileRepo.CountAsync(f => f.MonitoredFolderId == folder.Id && f.DeletedAt == null);
                    monitoredFolder.MonitoredFileCount = await _fileRepo.CountAsync(f => f.MonitoredFolderId == folder.Id && f.DeletedAt == null && f.SynchedAt != null);
                    monitoredFolder.TotalLength = await _folderManager.CalculateTotalLengthAsync(folder.Id, request.CancellationToken);
                    monitoredFolder.MonitoredLength = await _folderManager.CalculateVersionedLengthAsync(folder.Id, request.CancellationToken);

                    // The Id check keeps a folder already in the cached copy from appearing twice;
                    // the counts and lengths above are computed whether or not the folder is
                    // added.
                    if (include && result.All((op) => op.Id != monitoredFolder.Id))
                    {
                        result.Add(monitoredFolder);
                    }
                }
            }

            // Any keeps every folder; otherwise origin and filter are compared as bit flags, so a
            // folder passes when its origin shares at least one bit with the filter.
            return result.Where((folder) => request.Data.OriginFilter == AssetOriginFilter.Any || ((int)folder.Origin & (int)request.Data.OriginFilter) != 0).ToList();
        }
    }
}
