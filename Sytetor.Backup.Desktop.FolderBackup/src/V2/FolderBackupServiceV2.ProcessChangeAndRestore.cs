/*
 * Reacts to filesystem change events for monitored folders and starts folder restores.
 * ProcessChangeAsync runs each event through a series of checks: a staleness warning, service
 * cancellation, running state, and whether the folder is mid-sync. Most of these checks can drop
 * the event. It then builds a token that is also linked to the root folder's own cancellation
 * source, and treats a folder rename during discovery as a rename rather than a deletion. Finally
 * it routes the event to the file manager, a folder removal, or the folder manager. RestoreAsync
 * finds the folder and hands the work to the restore manager, returning a boolean response.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileSystemChangeEvent = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeEvent;
using FileSystemChangeTypes = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeTypes;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;


public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    /// <summary>
    /// Renamed and DroppedWatchedFolder events skip the cancellation, running and in-sync checks
    /// below, so they are still handled while the service stops or a folder is syncing.
    /// </summary>
    private async Task ProcessChangeAsync(FileSystemChangeEvent arg)
    {
        try
        {
            // Only logs; processing goes on. For example, an event dated 15 seconds ago logs a
            // time span of about 15 seconds.
            if (arg.Date < DateTime.Now.AddSeconds(-10))
                Logger.LogWarning("A suspicious (occurred {timeSpan} ago) filesystem event received. Event date: {argDate}, Change: {argPath} {argChangeType}", DateTime.Now - arg.Date, arg.Date, arg.Path, arg.ChangeType);

            if (arg.ChangeType is FileSystemChangeTypes.CreatedFile or FileSystemChangeTypes.CreatedDirectory or FileSystemChangeTypes.Changed)
            {
                // Updates the first containing monitored folder's modification date before any
                // filtering, so events that are later dropped still update it. Deletions are not
                // counted.
                var mf = _monitoredFolders.FirstOrDefault(x => arg.Path.IsUnder(x.Path));
                mf?.UpdateLastModifiedAt(arg.Date);
            }

            if (arg.ChangeType != FileSystemChangeTypes.DroppedWatchedFolder && arg.ChangeType != FileSystemChangeTypes.Renamed)
            {
                var ct = CancellationTokenSource.Token;
                if (ct.IsCancellationRequested)
                {
                    Logger.LogWarning("Filesystem change ignored. Cancellation requested: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                    return;
                }
            }

            if (arg.ChangeType != FileSystemChangeTypes.DroppedWatchedFolder && arg.ChangeType != FileSystemChangeTypes.Renamed)
            {
                // Both the app-level check and the internal flag must hold for the event to be
                // processed.
                if (!IsRunning() || !IsRunningInternal)
                {
                    Logger.LogWarning("Filesystem change ignored. App or service is not running: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                    return;
                }
            }

            if (arg.ChangeType is FileSystemChangeTypes.Renamed or FileSystemChangeTypes.CreatedFile or FileSystemChangeTypes.CreatedDirectory)
            {
                // A missing path is only logged here; the event is not dropped.
                if (!File.Exists(arg.Path) && !Directory.Exists(arg.Path))
                    Logger.LogWarning("Filesystem change ignored. The {type} doesn't exist: {argPath} {argChangeType}", arg.IsFile ? "file" : "folder", arg.Path, arg.ChangeType);
            }


            if (arg.ChangeType != FileSystemChangeTypes.DroppedWatchedFolder && arg.ChangeType != FileSystemChangeTypes.Renamed)
            {
                // Any non-null Status on the containing monitored folder counts as a sync in
                // progress.
                if (_monitoredFolders.FirstOrDefault(x => arg.Path.IsUnder(x.Path))?.Status != null)
                {
                    Logger.LogWarning("Filesystem change ignored. The file is in a folder that is being synched: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                    return;
                }
            }

            Logger.LogWarning("Filesystem change received: {argChangeType} {argPath} {desc}", arg.ChangeType, arg.Path, arg.ChangeType is FileSystemChangeTypes.Renamed ? $", Old Path: {arg.OldPath}" : "");
            // When the root folder has its own cancellation source, the linked source cancels on
            // either token and is disposed when the method exits. Otherwise this is null and the
            // service token is used.
            using var __cts = _cancellationData.TryGetValue(arg.RootFolderId, out var cts)
                ? CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, cts.Token)
                : null;

            var token = __cts?.Token ?? CancellationTokenSource.Token;


            #region HACK: Detection of folder rename
            //// NOTE: When a folder is renamed, an event is triggered for the folder’s contents, requiring re-synchronization.
            ////       As a workaround, the detection of discovery status for deleted folders and their path matching the new event,
            ////       this method distinguishes renames from deletions, allowing syncing to continue without stopping.
            if (arg.ChangeType is FileSystemChangeTypes.Renamed && arg.IsFile == false)
            {
                // Looks for the folder under its old path that discovery has flagged as deleted.
                var mf = _monitoredFolders.FirstOrDefault(x => x.Status?.IsDeleted == true && x.Path == arg.OldPath);
                if (mf is not null)
                {
                    if (mf.Status?.SyncStatus == "Discovering" && mf.Path == arg.OldPath)
                    {
                        // Only proceeds if this call removed the per-folder source. It cancels the
                        // running discovery, adopts the new name, then waits on a watch for the
                        // folder's Status to become null.
                        if (_cancellationData.TryRemove(arg.RootFolderId, out var cancellationTokenSource))
                        {
                            cancellationTokenSource.Cancel();
                            cancellationTokenSource.Dispose();

                            mf.Name = Path.GetFileName(arg.Path);
                            mf.Watch(it => it.Status is null).WaitFor(true);
                        }

                        // The per-folder source was cancelled, so a linked token would already be
                        // cancelled. Falling back to the service token lets handling continue.
                        token = CancellationTokenSource.Token;
                    }
                }
            }
            #endregion


            // File events are handled entirely by the file manager, including renames and drops.
            if (arg.IsFile)
            {
                await _fileManager.HandleChangeAsync(arg, token);
                return;
            }

            if (arg.ChangeType == FileSystemChangeTypes.DroppedWatchedFolder)
            {
                // Only MonitoredChild entries are removed here. Other folder types and unknown
                // paths fall through to the folder manager.
                var folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == arg.Path);
                if (folder?.ManagedType == ManagedFileSystemEntryType.MonitoredChild)
                {
                    var request = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, true, true);

                    await RemoveAsync(Context.MessageFactory.CreateServiceRequest<RemoveFolderRequest>(this, request));
                    return;
                }
            }

            await _folderManager.HandleChangeAsync(arg, token);

        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so the event source never sees the exception.
            Logger.LogWarning("FileSystemChangeEvent Handler failed! Type: {argChangeType}, Path: {argPath} \n{ex}", arg.ChangeType, arg.Path, ex);
        }
    }

    /// <summary>
    /// Returns false when the folder is not found or when anything throws. Otherwise it returns
    /// true once the restore has been initiated.
    /// </summary>
    public async Task<IServiceResponse<bool>> RestoreAsync(IServiceRequest<RestoreFolderRequest> request)
    {
        try
        {
            var data = request.Data;
            Logger.LogInformation("Initiating folder revert. Folder Id: {dataFolderId}, Destination: {dataDestination}, IgnoreNewFiles: {dataIgnoreNewFiles}, Overwrite: {dataOverwrite}, RestoreDate: {dataRestoreDate}", data.FolderId, data.Destination, data.IgnoreNewFiles, data.Overwrite, data.RestoreDate);

            var folder = await _folderRepo.GetAsync(data.FolderId);
            if (folder is null)
                return Context.MessageFactory.CreateServiceResponse<bool>(this, false);


            // Uses the service-wide token, so stopping the service cancels the restore setup.
            var result = await _restoreManager.InitRestoreAsync(folder, data.Destination, data.RestoreDate, data.Overwrite, data.IgnoreNewFiles, CancellationTokenSource.Token);


            return Context.MessageFactory.CreateServiceResponse(this, true);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to initialize folder revert! Folder Id: {Id}, Destination: {RestoreFolderDestination}", request.Data.FolderId, request.Data.Destination);
            return Context.MessageFactory.CreateServiceResponse<bool>(this, false);
        }
    }
}
