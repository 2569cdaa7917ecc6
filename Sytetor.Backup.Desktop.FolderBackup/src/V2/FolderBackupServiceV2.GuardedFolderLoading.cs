/*
 * Rebuilds the service's in-memory list of monitored root folders from the folder repository,
 * unless the service is already initialized. It first runs a diagnostic query and logs each
 * candidate root folder. It then queries all active monitored roots again. Each one is kept and
 * evaluated, or removed through RemoveAsync, depending on whether its path exists, whether its
 * drive can be reached, whether it is cloud-originated and whether it lies inside the organization
 * workspace. RunGuardedAsync wraps a call in TryServiceResponseAsync and returns its response.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;
using static Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    internal async Task LoadMonitoredFoldersAsync(CancellationToken ct)
    {
        if (_isInitialized)
        {
            return;
        }

        // This list is used only by the logging loop below; it does not decide which folders are
        // loaded.
        IEnumerable<Folder> potentialRootFolders = await _folderRepositoryFactory.ScopeAsync(async (IRepository<Folder, long> repository) => (from entry in await repository.QueryLazyAsync(FolderPredicates.IsActiveMonitoredRoot)
                                                                                                                                              where entry.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Unknown || entry.ManagedType != ManagedFileSystemEntryType.Watcher
                                                                                                                                              select entry).ToList());
        foreach (Folder current in potentialRootFolders)
        {
            // A warning is logged for a folder that is not deleted and is not both Monitored and a
            // Watcher. Every other folder is logged at debug level.
            if (!current.DeletedAt.HasValue && (current.MonitoringStatus != ManagedFileSystemEntryMonitoringStatus.Monitored || current.ManagedType != ManagedFileSystemEntryType.Watcher))
            {
                Logger.LogWarning("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}", current, current.MonitoringStatus, current.ManagedType, current.DeletedAt);
            }
            else
            {
                Logger.LogDebug("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}", current, current.MonitoringStatus, current.ManagedType, current.DeletedAt);
            }
        }

        // The roots are queried again without the extra status filter, so every active monitored
        // root is considered here, not just the logged subset.
        IEnumerable<Folder> rootFolders = await _folderRepositoryFactory.ScopeAsync(async (IRepository<Folder, long> repository) => (await repository.QueryLazyAsync(FolderPredicates.IsActiveMonitoredRoot)).ToList());
        // The list is cleared before it is rebuilt, so the folders added below replace any earlier
        // contents rather than being appended to them.
        _monitoredFolders.Clear();

        // HasRelationTo fills this value through ref on each iteration. It is only read when that
        // call returned true, so a value left from an earlier folder is never used.
        FilesystemEntryRelationship relationship = default;
        foreach (Folder folder in rootFolders)
        {
            MonitoredFolder monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);
            // If no workspace path is configured, no folder counts as a workspace folder.
            bool isWorkspaceFolder = !string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath)
                && folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, ref relationship)
                && (relationship == FilesystemEntryRelationship.Identical || relationship == FilesystemEntryRelationship.Child || relationship == FilesystemEntryRelationship.Child);

            // Short-circuiting decides which calls happen here. A missing path skips everything. A
            // cloud-origin folder is kept without StartMonitoringFolder being called, even if it
            // is inside the workspace. A local folder reaches StartMonitoringFolder only if it is
            // outside the workspace. If that call returns false, the folder falls through to the
            // checks below.
            if (Directory.Exists(folder.Path) && (monitoredFolder.Origin == AssetOrigin.Cloud || (!isWorkspaceFolder && _fsMonitor.StartMonitoringFolder(folder))))
            {
                await EvalFolder(monitoredFolder, ct);
                _monitoredFolders.Add(monitoredFolder);
                continue;
            }

            // An existing, non-workspace folder whose monitoring failed matches neither branch. It
            // is dropped from the list but is not removed from the repository.
            if (!Directory.Exists(folder.Path))
            {
                // If the drive can be reached, the folder itself is gone, so it is removed. If the
                // drive cannot be reached, the folder is kept and evaluated, so it stays in the
                // list.
                if (IsDriveAccessible(folder.Path, out bool _))
                {
                    Logger.LogDebug(!Directory.Exists(folder.Path) ? "Removing monitored folder: {folderPath}, Case: The folder doesn't exists anymore!" : "Removing monitored folder: {folderPath}, Case: Unable to monitor the folder!", folder.Path);
                    RemoveFolderRequest removeRequest = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, true, true);
                    await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, removeRequest, default));
                }
                else
                {
                    Logger.LogDebug("Skipping removal of non-existent monitored folder: {folderPath}, Case: The folder path points to an non-present drive..", folder.Path);
                    await EvalFolder(monitoredFolder, ct);
                    _monitoredFolders.Add(monitoredFolder);
                }
            }
            else if (isWorkspaceFolder)
            {
                // An existing local folder inside the workspace is removed from monitoring.
                Logger.LogDebug("Removing monitored folder: {folderPath}, Case: Monitoring of the workspace directories of {orgName} apps is disallowed!", folder.Path, Context.Runtime.Configuration.OrganizationName);
                RemoveFolderRequest removeRequest = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, true, true);
                await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, removeRequest, default));
            }
        }
    }

    internal async Task<IServiceResponse<bool>> RunGuardedAsync()
    {
        // The call's result is returned to the caller unchanged.
        return await TryServiceResponseAsync<bool>(ll, false, null, false);
    }
}
