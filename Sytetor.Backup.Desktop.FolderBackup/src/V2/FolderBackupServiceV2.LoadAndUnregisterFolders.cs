/*
 * Rebuilds the in-memory list of monitored folders from the folder repository and exposes a method
 * to unregister them all. Once _isInitialized is set, LoadMonitoredFoldersAsync returns at once.
 * Otherwise it logs every stored folder, reloads only the undeleted Enabled User folders and
 * clears _monitoredFolders. For each of those folders it then either evaluates and keeps it or
 * sends a removal request through RemoveAsync. Folders whose path is a parent or child of the
 * organization workspace path are never handed to the file-system monitor.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        private async Task LoadMonitoredFoldersAsync(CancellationToken ct)
        {
            // Passed by ref into HasRelationTo and reused for every folder; it is read only after
            // HasRelationTo has returned true for the current folder.
            FileSystemModel.FileSystemEntry.FilesystemEntryRelationship relationship = default;

            if (_isInitialized)
                return;

            IEnumerable<Folder> folders = await _folderRepositoryFactory.ScopeAsync(async repo =>
            {
                return await repo.GetAllAsync();
            });

            // Diagnostic pass only: non-deleted folders that are not both Enabled and User-managed
            // are logged as warnings, every other folder (deleted ones included) at debug level,
            // and nothing is filtered or changed.
            foreach (Folder f in folders)
            {
                if (!f.DeletedAt.HasValue)
                {
                    if (!(f.MonitoringStatus == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Enabled && f.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.User))
                    {
                        Logger.LogWarning("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}", f, f.MonitoringStatus, f.ManagedType, f.DeletedAt);
                        continue;
                    }
                }

                Logger.LogDebug("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}", f, f.MonitoringStatus, f.ManagedType, f.DeletedAt);
            }

            // The second query loads the records again, keeping only those that are not deleted and
            // are both Enabled and User-managed. Each one goes through the checks below.
            IEnumerable<Folder> existentMonitoredFolders = await _folderRepositoryFactory.ScopeAsync(async repo =>
            {
                // ToList runs the filter inside the scope callback, so the caller receives a
                // finished list rather than a deferred query.
                return (await repo.GetAllAsync()).Where(f => !f.DeletedAt.HasValue && f.MonitoringStatus == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Enabled && f.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.User).ToList();
            });

            // Cleared before refilling so entries from an earlier load don't linger; a folder
            // returns only if one of the keep branches below adds it.
            _monitoredFolders.Clear();

            foreach (Folder folder in existentMonitoredFolders)
            {
                MonitoredFolder mfse = Context.ObjectFactory.CreateMonitoredFolder(folder);

                // True only when a workspace path is configured and the folder path relates to it
                // as Parent or Child; no relation or any other relationship value gives false.
                bool isOrgAppRelated = !string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath) && folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, ref relationship) && (FileSystemModel.FileSystemEntry.FilesystemEntryRelationship.Parent == relationship || FileSystemModel.FileSystemEntry.FilesystemEntryRelationship.Child == relationship || FileSystemModel.FileSystemEntry.FilesystemEntryRelationship.Child == relationship);
                // Short-circuit order matters: StartMonitoringFolder is called only when the
                // directory exists, the origin isn't LocalService and the folder isn't
                // workspace-related, so LocalService folders are kept without starting a monitor.
                if (Directory.Exists(folder.Path) && (mfse.Origin == AssetOrigin.LocalService || (!isOrgAppRelated && _fsMonitor.StartMonitoringFolder(folder))))
                {
                    await EvalFolder(mfse, ct);
                    _monitoredFolders.Add(mfse);
                }
                else
                {
                    // Reached when the directory is missing, or when it exists but is
                    // workspace-related or was refused by the monitor. In that last case neither
                    // branch runs, and the record stays in the database while the folder is left
                    // out of _monitoredFolders.
                    if (!Directory.Exists(folder.Path))
                    {
                        // A missing folder is removed only when its drive is accessible; on a
                        // non-present drive it is evaluated and kept instead.
                        if (IsDriveAccessible(folder.Path, out _))
                        {
                            Logger.LogDebug(!Directory.Exists(folder.Path) ? "Removing monitored folder: {folderPath}, Case: The folder doesn't exists anymore!" : "Removing monitored folder: {folderPath}, Case: Unable to monitor the folder!", folder.Path);

                            // Asks for removal of both the folder asset and its database record,
                            // wrapped as a service request from this service.
                            RemoveFolderRequest request = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, dirAssetItselfAffected: true, removeDatabaseRecord: true);
                            await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, request));
                        }
                        else
                        {
                            Logger.LogDebug("Skipping removal of non-existent monitored folder: {folderPath}, Case: The folder path points to an non-present drive..", folder.Path);

                            await EvalFolder(mfse, ct);
                            _monitoredFolders.Add(mfse);
                        }
                    }
                    else if (isOrgAppRelated)
                    {
                        // Reached when the directory exists, relates to the workspace path and
                        // isn't a LocalService asset.
                        Logger.LogDebug("Removing monitored folder: {folderPath}, Case: Monitoring of the workspace directories of {orgName} apps is disallowed!", folder.Path, Context.Runtime.Configuration.OrganizationName);

                        RemoveFolderRequest request = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, dirAssetItselfAffected: true, removeDatabaseRecord: true);
                        await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, request));
                    }
                }
            }
        }

        /// <summary>
        /// The result comes entirely from TryServiceResponseAsync, called with lc and the literal
        /// arguments shown.
        /// </summary>
        public async Task<IServiceResponse<bool>> UnregisterAllMonitoredFoldersAsync()
        {
            return await TryServiceResponseAsync<bool>(lc, false, null, false);
        }
    }
}
