/*
 * Answers queries about monitored files, folders, root folders and restore tasks by calling the
 * folder, restore and file managers and wrapping each result with the context's message factory.
 * It also filters incoming file system change events before passing each one to the file manager
 * or the folder manager. Change handling reads the shared `_monitoredFolders` list and the
 * `_cancellationData` map, which holds a cancellation source per root folder id. Folder exclusion
 * marks a folder's subtree as manually excluded in the repository and then reports an unfollow to
 * the cloud API.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileSystemChangeTypes = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeTypes;
using FileSystemChangeEvent = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeEvent;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    /// <summary>
    /// Gets the specified file entries of the monitored folders.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<File>>> GetFilesAsync(IServiceRequest<long> request)
    {
        // Uses the service-wide token, so cancelling the service aborts the lookup, and the
        // manager's result is wrapped without change.
        var result = await _folderManager.GetFilesAsync(request.Data, false, CancellationTokenSource.Token);
        return Context.MessageFactory.CreateServiceResponse(this, result);
    }

    /// <summary>
    /// Gets the specified folder entries of the monitored folders.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<Folder>>> GetFoldersAsync(IServiceRequest<long> request)
    {
        var result = await _folderManager.GetFoldersAsync(request.Data, false, CancellationTokenSource.Token);
            return Context.MessageFactory.CreateServiceResponse(this, result);
    }

    /// <summary>
    /// Gets the root folders entries of the monitored folders.
    /// </summary>
    public async Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetRootFoldersAsync(
        IServiceRequest<RootFoldersQuery> request)
    {
        // Casts the request to the message interface so the call binds to the other overload, and
        // TryServiceResponseAsync wraps the outcome.
        return await TryServiceResponseAsync(() => GetRootFoldersAsync((Interoperability.Base.Interaction.Message.IMessage<RootFoldersQuery>)request));
    }

    /// <summary>
    /// Treats an upload as confirmed when a stored version exists whose date is no more than 30
    /// seconds before the event's date.
    /// </summary>
    private async Task<bool> VerifyUploadAsync(SynchronizationEvent se)
    {
        var versions = await _fileManager.GetVersionsAsync(se.File);
            
        // With no versions there is nothing to compare against, so the upload counts as not
        // confirmed.
        if(!versions.Any())
            return false;

        var latestCommitedVersion = versions.Max(v => v.VersionDate);

        // Example: an event 40 s after the newest version gives 40 s > 30 s, so false; one 25 s
        // after gives true. A version newer than the event yields a negative span, which also
        // passes.
        var checkResult = se.Date - latestCommitedVersion <= TimeSpan.FromSeconds(30);

        return checkResult;
    }

    private async Task HandleChangeAsync(FileSystemChangeEvent arg)
    {
        var now = DateTime.Now;
        // Events older than 10 seconds are only logged as suspicious; they are still processed
        // below.
        if (arg.Date < now.AddSeconds(-10))
        {
            Logger.LogWarning("A suspicious (occurred {timeSpan} ago) filesystem event received. Event date: {argDate}, Change: {argPath} {argChangeType}", DateTime.Now - arg.Date, arg.Date, arg.Path, arg.ChangeType);
        }

        // Root folder change
        if (arg.ChangeType is FileSystemChangeTypes.Deleted or FileSystemChangeTypes.Moved)
        {
            // Deletes and moves stamp the root folder's last-modified time before any filter, so
            // this runs even for events that are ignored later.
            var rootFolder = _monitoredFolders.FirstOrDefault(rootFolder => rootFolder.Id == arg.RootFolderId);
            if (rootFolder is not null)
                rootFolder.UpdateLastModifiedAt(arg.Date);
        }

        // Ignore file or folder changes if cancellation is requested, except move and rename events
        if (arg.ChangeType != FileSystemChangeTypes.Renamed && arg.ChangeType != FileSystemChangeTypes.Moved && base.CancellationTokenSource.Token.IsCancellationRequested)
        {
            if (base.CancellationTokenSource.Token.IsCancellationRequested)
            {
                Logger.LogWarning(
                    "Filesystem change ignored. Cancellation requested: {argPath} {argChangeType}", arg.Path,
                    arg.ChangeType);
                return;
            }
        }

        // Check if service or app running
        // If not ignore the following changes, except move and rename events
        if (arg.ChangeType != FileSystemChangeTypes.Renamed && arg.ChangeType != FileSystemChangeTypes.Moved && (!IsRunning() || !IsRunningInternal))
        {
            Logger.LogWarning("Filesystem change ignored. App or service is not running: {argPath} {argChangeType}",
                arg.Path, arg.ChangeType);
            return;
        }

        switch (arg.ChangeType)
        {
            case FileSystemChangeTypes.Renamed:
            case FileSystemChangeTypes.Moved:
                // Check if file or folder exists
                if (!System.IO.File.Exists(arg.Path) && !Directory.Exists(arg.Path))
                {
                    Logger.LogWarning("Filesystem change ignored. The {type} doesn't exist: {argPath} {argChangeType}",
                        arg.IsFile ? "file" : "folder", arg.Path, arg.ChangeType);
                }

                break;
        }
            
        try
        {
            if (arg.ChangeType != FileSystemChangeTypes.Renamed && arg.ChangeType != FileSystemChangeTypes.Moved)
            {
                // A non-null Status on the root folder means an operation such as a sync is under
                // way, so ordinary changes inside it are dropped; renames and moves still go
                // through.
                var rootFolder = _monitoredFolders.FirstOrDefault(f => f.Id == arg.RootFolderId);
                if (rootFolder?.Status is not null)
                {
                        Logger.LogWarning(
                            "Filesystem change ignored. The file is in a folder that is being synched: {argPath} {argChangeType}",
                            arg.Path, arg.ChangeType);
                        return;
                    
                }
            }

            Logger.LogWarning("Filesystem change received: {argChangeType} {argPath} {desc}", arg.ChangeType, arg.Path,
                arg.ChangeType == FileSystemChangeTypes.Renamed ? $", Old Path: {arg.OldPath}" : "");

            // When the root folder has its own cancellation source, a linked token is built so
            // that either that source or the service token cancels the handling.
            var cancellationToken = _cancellationData.TryGetValue(arg.RootFolderId, out var folderSyncCtsPair) ? CancellationTokenSource.CreateLinkedTokenSource(base.CancellationTokenSource.Token, folderSyncCtsPair.Token).Token : base.CancellationTokenSource.Token;

            // Handle Folder Rename
            if (arg.ChangeType == FileSystemChangeTypes.Renamed && !arg.IsFile)
            {
                var rootFolder = _monitoredFolders.FirstOrDefault(rootFolder => rootFolder.Id == arg.RootFolderId);
                if (rootFolder is not null)
                {
                    // Applies only when the renamed folder is the root folder itself (its stored
                    // path equals the old path) and the folder is still in the Discovering state.
                    var discoveringOfRootFolder = rootFolder.Status?.SyncStatus == "Discovering" && rootFolder.Path == arg.OldPath;

                    if (discoveringOfRootFolder)
                    {
                        // Removing the entry first ensures that only one handler cancels and
                        // disposes this source.
                        var isRemoved = _cancellationData.TryRemove(arg.RootFolderId, out var ct);
                        if (isRemoved)
                        {
                            ct.Cancel(); // this is the thing that waits ahead for first discover. 
                            ct.Dispose();

                            // Only the display name is taken from the new path here; the manager
                            // call below handles the rest of the rename.
                            rootFolder.Name = Path.GetFileName(arg.Path);

                            // Blocks this handler until the root folder's Status becomes null,
                            // which means the cancelled discovery has finished.
                            rootFolder.Watch(subject => subject.Status is null).WaitFor(true);
                        }

                        // The per-folder source has just been disposed, so the linked token is
                        // replaced by the service token.
                        cancellationToken = CancellationTokenSource.Token;
                    }
                }
            }

            // Events are routed by IsFile; any exception thrown by either manager is caught and
            // logged below, so one failing event does not stop later ones.
            if (arg.IsFile)
            {
                await _fileManager.HandleChangeAsync(arg, cancellationToken);
            }
            else
            {
                await _folderManager.HandleChangeAsync(arg, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("FileSystemChangeEvent Handler failed! Type: {argChangeType}, Path: {argPath} \n{ex}",
                arg.ChangeType, arg.Path, ex);
        }
    }

    public async Task<IServiceResponse<PaginationResponse<File>>> GetFilesAsync(
        IServiceRequest<FilterRequest> request)
    {
        // Filtering and paging are done by the folder manager; this method only wraps the page it
        // returns.
        var result = await _folderManager.GetFilteredFilesAsync(request.Data, base.CancellationTokenSource.Token);
        return Context.MessageFactory.CreateServiceResponse(this, result);
    }

    public async Task<IServiceResponse<IEnumerable<RestoreTask>>> GetRestoreTasksAsync()
    {
        var tasks = await _restoreManager.GetTasksAsync();
        return Context.MessageFactory.CreateServiceResponse(this, tasks);
    }

    /// <summary>
    /// Returns true only when a monitored non-root folder is found and excluded. A missing folder,
    /// a root folder (ParentId null) or a folder that is not Monitored returns false and changes
    /// nothing.
    /// </summary>
    public async Task<IServiceResponse<bool>> AddFolderToExclusion(IServiceRequest<long> request)
    {
        var folderId = request.Data;

        var res = false;
            
        var folder = await _folderRepo.GetAsync(folderId);

        if (folder is not null)
        {
            if (folder.ParentId is not null && folder.MonitoringStatus is ManagedFileSystemEntryMonitoringStatus.Monitored)
            {
                // Example: a folder path Docs becomes Docs followed by the platform separator, and
                // that value is passed to both status updates below.
                var relativePath = folder.Path + Path.DirectorySeparatorChar;

                // Descendant folders and files switch from Monitored to ManuallyExcluded. Entries
                // in any other status keep it.
                await ChangeFoldersStatus(relativePath, ManagedFileSystemEntryMonitoringStatus.Monitored, ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded);

                await ChangeFilesStatus(relativePath, ManagedFileSystemEntryMonitoringStatus.Monitored, ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded);

                // The folder itself is updated last and saved through the repository.
                folder.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded;

                await _folderRepo.UpdateAsync(folder);
                    
                res = true;

                // Unfollow in cloud
                if (res)
                {
                    // The installation service is resolved from the scope on first use and cached
                    // in the field for later calls.
                    _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
                    var installationResponse = await _installationService.GetActiveInstallationAsync(
                            Context.MessageFactory.CreateServiceRequest(this));

                    Logger.LogDebug("{folderName} is synching to Cloud...", folder.Name);
                    // A folder without a CloudId sends the default value 0. Any exception from
                    // this call propagates after the local exclusion has already been saved.
                    await _unfollowFolderApiClient.CreateAsync(folder.CloudId ?? default,
                        installationResponse.Data.CloudId);
                    Logger.LogDebug("{folderName} synched to Cloud...", folder.Name);
                }
            }
        }

        return Context.MessageFactory.CreateServiceResponse(this, res);
    }
}
