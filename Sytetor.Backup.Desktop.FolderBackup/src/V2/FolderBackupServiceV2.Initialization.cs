/*
 * Rebuilds the service's in-memory list of monitored root folders from the folder repository and
 * starts file-system monitoring for them. Folders that cannot be kept are removed through the
 * service's own RemoveAsync. The file also holds two request entry points: one hands a folder to
 * the restore manager, and one queues a known monitored folder for an archive run through the
 * preparation dataflow block. The restore and archive calls rely on the list that initialization
 * fills and on the shared cancellation source.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using AssetOrigin = Sytetor.Backup.Desktop.Interoperability.Base.Audit.AssetOrigin;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using FileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    /// <summary>
    /// Does nothing once _isInitialized is true. Otherwise it reads the root folders (no parent,
    /// not deleted) twice. The first pass only logs each folder, at warning level when it is not a
    /// Monitored MonitoredRoot entry and at debug level otherwise. The second pass decides, for
    /// each folder, whether to keep, skip or remove it.
    /// </summary>
    private async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_isInitialized)
        {
            return;
        }

        var monitoredFolders = await _folderRepositoryFactory.ScopeAsync(async r => await r.QueryAsync(f => f.ParentId == null && f.DeletedAt == null));
        foreach (var folder in monitoredFolders)
        {
            if (folder.DeletedAt is null &&
                (folder.MonitoringStatus != ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored ||
                 folder.ManagedType != ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot))
            {
                Logger.LogWarning("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}",
                                  folder, folder.MonitoringStatus, folder.ManagedType, folder.DeletedAt);
                continue;
            }

            Logger.LogDebug("Potential root folder: {folder}, MonitoringStatus: {folderMonitoringStatus}, ManagedType: {folderManagedType}, DeletedAt: {folderDeletedAt}",
                            folder, folder.MonitoringStatus, folder.ManagedType, folder.DeletedAt);
        }

        var entries = await _folderRepositoryFactory.ScopeAsync(async r => await r.QueryAsync(f => f.ParentId == null && f.DeletedAt == null));
        // The list is rebuilt from scratch, so only folders accepted by the loop below remain
        // after this method.
        _monitoredFolders.Clear();

        // This is shared across iterations. HasRelationTo is called, and so sets it, before each
        // folder's relationship is read.
        FileSystemEntry.FilesystemEntryRelationship relationship = default;
        foreach (var folder in entries)
        {
            var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);
            // True only when a workspace path is configured and the folder's relationship to it is
            // GrandParent, Self or Parent. An empty or whitespace path makes it false, and
            // HasRelationTo is then not called.
            var inPortableAreaOrWorkspace = !String.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath) &&
                                            folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath, out relationship) &&
                                            relationship is FileSystemEntry.FilesystemEntryRelationship.GrandParent or FileSystemEntry.FilesystemEntryRelationship.Self or FileSystemEntry.FilesystemEntryRelationship.Parent;

            // A LocalUser folder is kept without calling StartMonitoringFolder, because the ||
            // short-circuits. Any other folder is kept only if it lies outside the workspace and
            // StartMonitoringFolder returns true.
            if (Directory.Exists(folder.Path) &&
                (monitoredFolder.Origin == AssetOrigin.LocalUser ||
                 (!inPortableAreaOrWorkspace && _fsMonitor.StartMonitoringFolder(folder)
                 )))
            {
                // Properties are computed before the folder joins the list, so every listed folder
                // has them filled in.
                await CalculateMonitoredFolderPropertiesAsync(monitoredFolder, ct);
                _monitoredFolders.Add(monitoredFolder);
            }
            else
            {
                // Only a missing folder or a workspace folder is removed. An existing folder
                // outside the workspace whose monitoring failed reaches neither branch, so it
                // stays in the repository but is left out of the list.
                if (!Directory.Exists(folder.Path)) // Not accessible in any way
                {
                    var driveIsAccessible = IsDriveAccessible(folder.Path, out var isRemovable);

                    // A drive that is accessible but lacks the folder means the folder is gone, so
                    // it is removed. An inaccessible drive means the folder may come back, so it
                    // is kept and listed even though it does not exist now.
                    if (driveIsAccessible)
                    {
                        Logger.LogDebug(!Directory.Exists(folder.Path)
                                            ? "Removing monitored folder: {folderPath}, Case: The folder doesn't exists anymore!"
                                            : "Removing monitored folder: {folderPath}, Case: Unable to monitor the folder!",
                                        folder.Path);
                        var removeFolderRequest = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, true, true);
                        await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, removeFolderRequest));
                    }
                    else
                    {
                        Logger.LogDebug("Skipping removal of non-existent monitored folder: {folderPath}, Case: The folder path points to an non-present drive..", folder.Path);
                        await CalculateMonitoredFolderPropertiesAsync(monitoredFolder, ct);
                        _monitoredFolders.Add(monitoredFolder);
                    }
                }
                else if (inPortableAreaOrWorkspace)
                {
                    Logger.LogDebug("Removing monitored folder: {folderPath}, Case: Monitoring of the workspace directories of {orgName} apps is disallowed!",
                                    folder.Path, Context.Runtime.Configuration.OrganizationName);
                    var removeFolderRequest = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, true, true);
                    await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, removeFolderRequest));
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the folder id is unknown or when anything throws. It returns true once
    /// the restore manager's InitRestoreAsync has completed. The call uses the service-wide
    /// cancellation token, not one taken from the request.
    /// </summary>
    public async Task<IServiceResponse<bool>> InitRestoreAsync(IServiceRequest<RestoreFolderRequest> request)
    {
        try
        {
            var data = request.Data;
            Logger.LogInformation("Initiating folder revert. Folder Id: {dataFolderId}, Destination: {dataDestination}, IgnoreNewFiles: {dataIgnoreNewFiles}, Overwrite: {dataOverwrite}, RestoreDate: {dataRestoreDate}",
                                  data.FolderId, data.Destination, data.IgnoreNewFiles, data.Overwrite, data.RestoreDate);
            var folder = await _folderRepo.GetAsync(data.FolderId);

            if (folder is null)
            {
                return Context.MessageFactory.CreateServiceResponse(this, false);
            }

            // The request's Destination, RestoreDate, Overwrite and IgnoreNewFiles values are
            // passed through unchanged.
            await _restoreManager.InitRestoreAsync(folder, data.Destination, data.RestoreDate, data.Overwrite, data.IgnoreNewFiles, CancellationTokenSource.Token);
            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to initialize folder revert! Folder Id: {Id}, Destination: {RestoreFolderDestination}", request.Data.FolderId, request.Data.Destination);
            return Context.MessageFactory.CreateServiceResponse(this, false);
        }
    }

    /// <inheritdoc />
    public Task<IServiceResponse<bool>> InitArchiveAsync(IServiceRequest<long> request)
    {
        // The response carries IsRunningInternal as read at this moment. It is returned whether or
        // not the folder is found, so an unknown id does not produce false.
        var response = Context.MessageFactory.CreateServiceResponse(this, IsRunningInternal);
        // Looks only in the in-memory list built by InitializeAsync, so a folder removed or
        // skipped there cannot be archived.
        var folder = _monitoredFolders.FirstOrDefault(f => f.Id == request.Data);
        if (folder is null)
        {
            return Task.FromResult(response);
        }

        // The reason is set before the folder is posted, so the preparation block sees Archive
        // for this run.
        folder.SyncReason = SyncReason.Archive;
        // The SendAsync task is not awaited, so the method returns before the block has accepted
        // the folder, and the response does not reflect whether it was accepted.
        _userFolderSyncPreparationBlock.SendAsync(folder);
        return Task.FromResult(response);
    }
}
