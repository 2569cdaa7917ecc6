/*
 * Loads the active monitored root folders from the folder repository, starts file-system
 * monitoring for each, and evaluates and tracks the ones that can be kept in _monitoredFolders.
 * Folders whose path has vanished from an accessible drive, or that overlap the organization
 * workspace, get removal requests instead. Restores are started by looking the folder up and
 * handing it to the restore manager. Archive requests look up a folder in _monitoredFolders and
 * queue it on the sync preparation dataflow block.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        private async Task InitializeAsync(CancellationToken ct = default)
        {
            // Skips the whole load when the flag says initialization already ran.
            if (_isInitialized) return;

            // This first pass only logs: every folder that is not deleted but is either not marked
            // for monitoring or not a ROOT entry is logged as a warning, and all others at debug
            // level. Its result does not feed the selection below.
            foreach (var f in await _folderRepositoryFactory.ScopeAsync(repository => {
                return repository.ToListAsync();
            }))
            {
                if (f.DeletedAt == null && (f.MonitoringStatus != Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.MARKED_FOR_MONITORING || f.ManagedType != Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.ROOT))
                    Logger.LogWarning("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}", f, f.MonitoringStatus, f.ManagedType, f.DeletedAt);
                else Logger.LogDebug("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}", f, f.MonitoringStatus, f.ManagedType, f.DeletedAt);
            }

            // ToList runs inside the scope, so the lazy query is enumerated while the repository
            // scope is open.
            var folders = await _folderRepositoryFactory.ScopeAsync(async repository => {
                return (await repository.QueryLazyAsync(FolderPredicates.IsActiveMonitoredRoot))
                    .ToList();
            });

            // Clearing before refilling keeps a repeated initialization from duplicating entries.
            _monitoredFolders.Clear();

            Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship entryRelation = default;
            foreach (var folder in folders)
            {
                var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                // True only when a workspace path is configured and the folder is identical to it,
                // its parent or its child; for example, folder C:\Work with workspace C:\Work\Org
                // counts. An empty workspace path short-circuits before HasRelationTo runs.
                var isOrgWorkspaceChecked = !string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath)
                    && folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, ref entryRelation)
                    && (entryRelation == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.IDENTICAL
                        || entryRelation == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.IS_PARENT_OF
                        || entryRelation == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship.IS_CHILD_OF);

                // LocalService folders are kept without starting the file-system monitor. Other
                // folders get a monitor only when outside the workspace, because the short-circuit
                // skips StartMonitoringFolder for overlapping ones. An existing folder whose
                // monitor fails to start matches no branch below and is left untracked.
                if (Directory.Exists(folder.Path) && (monitoredFolder.Origin == AssetOrigin.LocalService || (!isOrgWorkspaceChecked && _fsMonitor.StartMonitoringFolder(folder))))
                {
                    await EvalFolder(monitoredFolder, ct);
                    _monitoredFolders.Add(monitoredFolder);
                }
                else if (!Directory.Exists(folder.Path))
                {
                    // A missing path on an accessible drive means the folder is gone, so removal
                    // is requested. On an unreachable drive, such as an unplugged disk, the folder
                    // is still evaluated and tracked.
                    if (IsDriveAccessible(folder.Path, out _))
                    {
                        // The doubled braces leave a literal {folderPath} placeholder for the
                        // logger, while the Case text is filled in by interpolation.
                        Logger.LogDebug(@$"Removing monitored folder: {{folderPath}}, Case: {(Directory.Exists(folder.Path) ? "Unable to monitor the folder!" : "The folder doesn't exists anymore!")}", folder.Path);
                        var restoreReq = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, revert: true, remove: true);
                        await RemoveAsync(this.Context.MessageFactory.CreateServiceRequest(this, restoreReq));
                    }
                    else
                    {
                        Logger.LogDebug(@$"Skipping removal of non-existent monitored folder: {{folderPath}}, Case: The folder path points to an non-present drive..", folder.Path);
                        await EvalFolder(monitoredFolder, ct);
                        _monitoredFolders.Add(monitoredFolder);
                    }
                }
                else if (isOrgWorkspaceChecked)
                {
                    // The configured organization name is passed as the second log argument.
                    Logger.LogDebug(@$"Removing monitored folder: {{folderPath}}, Case: Monitoring of the workspace directories of {{orgName}} apps is disallowed!", folder.Path, Context.Runtime.Configuration.OrganizationName);
                    var removeReq = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, revert: true, remove: true);
                    await RemoveAsync(this.Context.MessageFactory.CreateServiceRequest(this, removeReq));
                }
            }
        }

        /// <summary>
        /// Returns false when the folder id is unknown or any step throws, and true once the
        /// restore manager has accepted the job. The job runs under the service's own cancellation
        /// token.
        /// </summary>
        public async Task<IServiceResponse<bool>> InitRestoreAsync(IServiceRequest<RestoreFolderRequest> request)
        {
            try
            {
                var args = request.Data;
                Logger.LogInformation("Initiating folder revert. Folder Id: {dataFolderId}, Destination: {dataDestination}, IgnoreNewFiles: {dataIgnoreNewFiles}, Overwrite: {dataOverwrite}, RestoreDate: {dataRestoreDate}", args.FolderId, args.Destination, args.IgnoreNewFiles, args.Overwrite, args.RestoreDate);
                var folder = await _folderRepo.GetAsync(args.FolderId);
                if (folder == null) return this.Context.MessageFactory.CreateServiceResponse<bool>(this, false);
                await _restoreManager.InitRestoreAsync(folder, args.Destination, args.RestoreDate, args.Overwrite, args.IgnoreNewFiles, this.CancellationTokenSource.Token);
                return this.Context.MessageFactory.CreateServiceResponse<bool>(this, true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to initialize folder revert! Folder Id: {Id}, Destination: {RestoreFolderDestination}", request.Data.FolderId, request.Data.Destination);
                return this.Context.MessageFactory.CreateServiceResponse<bool>(this, false);
            }
        }

        public Task<IServiceResponse<bool>> InitArchiveAsync(IServiceRequest<long> request)
        {
            // The response carries IsRunningInternal whether or not a folder is found, so its
            // value does not signal a match.
            var response = this.Context.MessageFactory.CreateServiceResponse(this, IsRunningInternal);
            var targetFolder = _monitoredFolders.FirstOrDefault(f => f.Id == request.Data);

            if (targetFolder == null)
                return Task.FromResult(response);

            // The reason is set on the shared instance held in _monitoredFolders before it is
            // posted. SendAsync is not awaited, so the returned task completes without waiting for
            // the block to accept it.
            targetFolder.SyncReason = SyncReason.ARCHIVE;
            _userFolderSyncPreparationBlock.SendAsync(targetFolder);
            return Task.FromResult(response);
        }
    }
}
