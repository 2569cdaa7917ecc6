/*
 * Filters incoming filesystem change events for monitored folders, forwards the ones that pass to
 * a file or folder manager, and starts a folder restore from a repository record. The change
 * handler refreshes a matching folder's last-modified time. It drops events other than moves and
 * deletes when cancellation is requested, when the service is not running, or when the containing
 * monitored folder has a status set. It then picks a cancellation token, linked to any per-folder
 * source in _cancellationData. A root folder moved during discovery has its discovery cancelled
 * and its name updated before the event is handled. RestoreFolder looks up the folder record,
 * hands it to the restore manager and reports success as a boolean response.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 :
    ServiceBase<IFolderBackupContext>,
    IFolderBackupService
{
    /// <summary>
    /// Exceptions raised inside the try block are logged as warnings rather than rethrown.
    /// </summary>
    protected async Task HandleFileSystemMonitorChange(FileSystemChangeEvent arg)
    {
        // Late events are only logged, and processing continues. For example, an event dated 15
        // seconds ago logs a warning with a time span of about 15 seconds.
        if (arg.Date < DateTime.Now.AddSeconds(-10))
        {
            Logger.LogWarning("A suspicious (occurred {timeSpan} ago) filesystem event received. Event date: {argDate}, Change: {argPath} {argChangeType}",
                DateTime.Now - arg.Date,
                arg.Date,
                arg.Path,
                arg.ChangeType);
        }

        // The root folder is matched by exact equality with RootFolderPath. If no monitored folder
        // matches, nothing is updated.
        if (arg.ChangeType is
            FileSystemChangeTypes.Created or
            FileSystemChangeTypes.Updated or
            FileSystemChangeTypes.Renamed)
        {
            var monitoredFolder = _monitoredFolders.FirstOrDefault(q => q.Path == arg.RootFolderPath);
            monitoredFolder?.UpdateLastModifiedAt(arg.Date);
        }

        // Moved and deleted events skip this check and the running check below, so they are still
        // handed on while cancellation is requested or the service is stopped.
        if (arg.ChangeType is not (FileSystemChangeTypes.Moved or FileSystemChangeTypes.Deleted))
        {
            if (CancellationTokenSource.Token.IsCancellationRequested)
            {
                Logger.LogWarning("Filesystem change ignored. Cancellation requested: {argPath} {argChangeType}",
                    arg.Path,
                    arg.ChangeType);
                return;
            }
        }

        if (arg.ChangeType is not (FileSystemChangeTypes.Moved or FileSystemChangeTypes.Deleted))
        {
            if (!this.IsRunning() || !IsRunningInternal)
            {
                Logger.LogWarning("Filesystem change ignored. App or service is not running: {argPath} {argChangeType}",
                    arg.Path,
                    arg.ChangeType);
                return;
            }
        }

        if (arg.ChangeType is
            FileSystemChangeTypes.Created or
            FileSystemChangeTypes.Moved or
            FileSystemChangeTypes.Updated)
        {
            // A missing path is only logged here. There is no return, so the event is still
            // processed.
            if (!File.Exists(arg.Path) && !Directory.Exists(arg.Path))
            {
                Logger.LogWarning("Filesystem change ignored. The {type} doesn't exist: {argPath} {argChangeType}",
                    arg.IsFile ? "file" : "folder",
                    arg.Path,
                    arg.ChangeType);
            }
        }
        
        try
        {
            // The match uses substring containment, so the first monitored folder whose path
            // appears anywhere in the event path is used. A non-null Status on that folder drops
            // the event, except for moves and deletes.
            if (arg.ChangeType is not (FileSystemChangeTypes.Moved or FileSystemChangeTypes.Deleted) &&
                _monitoredFolders
                    .FirstOrDefault(q => arg.Path.Contains(q.Path))?.Status != null)
            {
                Logger.LogWarning("Filesystem change ignored. The file is in a folder that is being synched: {argPath} {argChangeType}",
                    arg.Path,
                    arg.ChangeType);
                return;
            }

            Logger.LogWarning("Filesystem change received: {argChangeType} {argPath} {desc}", arg.ChangeType, arg.Path,
                arg.ChangeType == FileSystemChangeTypes.Moved ? $", Old Path: {arg.OldPath}" : "");

            // When the root folder has its own token source, the linked token is cancelled if
            // either that source or the service-wide source is cancelled. Otherwise only the
            // service-wide token applies.
            var cancellationToken = _cancellationData.TryGetValue(arg.RootFolderId, out var cancellationTokenSource)
                ? 
                CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token,
                    cancellationTokenSource.Token).Token
                :
                CancellationTokenSource.Token;

            // This special case applies only to a folder move where the monitored root itself is
            // moved (its path equals OldPath) while its status is "Discovering".
            if (arg.ChangeType is FileSystemChangeTypes.Moved && !arg.IsFile)
            {
                var monitoredFolder =
                    _monitoredFolders.FirstOrDefault(q => q.Id == arg.RootFolderId);
                if (monitoredFolder != null)
                {
                    if (monitoredFolder.Status?.SyncStatus == "Discovering")
                    {
                        if (monitoredFolder.Path == arg.OldPath)
                        {
                            // Removing the source before cancelling it means later events for this
                            // folder fall back to the service-wide token. The folder name is then
                            // taken from the last segment of the new path, and
                            // Watch(...).WaitFor() is called with the condition that Status is
                            // null.
                            if (_cancellationData.TryRemove(arg.RootFolderId,
                                    out var cancelDiscovery))
                            {
                                cancelDiscovery.Cancel();
                                cancelDiscovery.Dispose();

                                monitoredFolder.Name = Path.GetFileName(arg.Path);

                                monitoredFolder.Watch(
                                        subject => subject.Status == null)
                                    .WaitFor();
                            }

                            // The token is reset even when TryRemove fails. Otherwise the linked
                            // token, tied to the per-folder source cancelled just above, would
                            // cancel the forwarded handling straight away.
                            cancellationToken = CancellationTokenSource.Token;
                        }
                    }
                }
            }

            // Files go to _fileManager and folders to _folderManager, both with the chosen token.
            if (arg.IsFile)
            {
                await _fileManager.HandleChangeAsync(arg, cancellationToken);
            }
            else
            {
                await _folderManager.HandleChangeAsync(arg, cancellationToken);
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning("FileSystemChangeEvent Handler failed! Type: {argChangeType}, Path: {argPath} \n{ex}",
                arg.ChangeType, arg.Path, e);
        }
    }

    /// <summary>
    /// Returns false when no record exists for the folder id or when any exception is thrown.
    /// Returns true once InitRestoreAsync returns without throwing.
    /// </summary>
    public async Task<IServiceResponse<bool>> RestoreFolder(
        IServiceRequest<RestoreFolderRequest> request)
    {
        try
        {
            var requestData = request.Data;

            Logger.LogInformation(
                "Initiating folder revert. Folder Id: {dataFolderId}, Destination: {dataDestination}, IgnoreNewFiles: {dataIgnoreNewFiles}, Overwrite: {dataOverwrite}, RestoreDate: {dataRestoreDate}",
                requestData.FolderId,
                requestData.Destination,
                requestData.IgnoreNewFiles,
                requestData.Overwrite,
                requestData.RestoreDate);
            
            // Fetch folder to be restored on the other side
            var folderThatMirrorsAMonitoredFolderOnTheOtherSide =
                await _folderRepo.GetAsync(requestData.FolderId);
            
            if (folderThatMirrorsAMonitoredFolderOnTheOtherSide == null)
            {
                return Context.MessageFactory.CreateServiceResponse(this, false);
            }

            // The restore is passed the service-wide token, not a per-folder one.
            var result = await _restoreManager.InitRestoreAsync(
                folderThatMirrorsAMonitoredFolderOnTheOtherSide, requestData.Destination, requestData.RestoreDate,
                requestData.Overwrite, requestData.IgnoreNewFiles, CancellationTokenSource.Token);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception e)
        {
            Logger.LogError(e,
                "Failed to initialize folder revert! Folder Id: {Id}, Destination: {RestoreFolderDestination}",
                request.Data.FolderId, request.Data.Destination);
            return Context.MessageFactory.CreateServiceResponse(this, false);
        }
    }
}
