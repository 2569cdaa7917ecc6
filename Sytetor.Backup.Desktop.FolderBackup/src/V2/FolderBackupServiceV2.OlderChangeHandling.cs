/*
 * Routes filesystem change events from the folder monitor to the file or folder managers, and
 * serves three user calls: a filtered file listing, the restore task list and excluding a
 * subfolder from backup. HandleChangeAsync first stamps the matching monitored root folder with
 * the event time. It then drops events when cancellation is requested, the service is not running
 * or the root folder has a non-null Status. Renames and events whose value equals DriveChangeType
 * pass all three checks. State shared across calls lives in _monitoredFolders, _cancellationData
 * and CancellationTokenSource.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Collections.Concurrent;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {

        #region Variables

        /// <summary>
        /// Compared with the integer value of the event's change type. Events with this value skip
        /// the cancellation, running and Status checks, and may remove a monitored child folder.
        /// </summary>
        private const int DriveChangeType = 256;

        #endregion

        #region Methods

        #region File Monitoring

        /// <summary>
        /// Exceptions raised inside the try block are logged, not rethrown, so the caller never
        /// sees a failure from the file or folder managers.
        /// </summary>
        private async Task HandleChangeAsync(FileSystemChangeEvent arg)
        {
            #region Code


            // An old event is only logged and is still processed; an event dated fifteen seconds
            // back logs a time span of about fifteen seconds.
            if (arg.Date < DateTime.Now.AddSeconds(-10))
            {
                Logger.LogWarning("A suspicious (occurred {timeSpan} ago) filesystem event received. Event date: {argDate}, Change: {argPath} {argChangeType}", DateTime.Now - arg.Date, arg.Date, arg.Path, arg.ChangeType);
            }

            switch (arg.ChangeType)
            {
                // These changes stamp the root folder before any check runs, so its last-modified
                // time moves even for events dropped below. An unknown RootFolderId leaves
                // rootFolder null and nothing is stamped.
                case FileSystemChangeTypes.Changed:
                case FileSystemChangeTypes.Created | FileSystemChangeTypes.File:
                case FileSystemChangeTypes.ForceCreated | FileSystemChangeTypes.File:
                    {
                        var rootFolder = _monitoredFolders.FirstOrDefault(rootFolder => rootFolder.Id == arg.RootFolderId);
                        rootFolder?.UpdateLastModifiedAt(arg.Date);
                    }
                    break;

                default:
                    break;
            }

            // Renames and drive-type events are exempt here, so they are still handled after
            // cancellation is requested.
            if (arg.ChangeType != FileSystemChangeTypes.Renamed && ((int)arg.ChangeType) != DriveChangeType)
            {
                if (CancellationTokenSource.Token.IsCancellationRequested)
                {
                    Logger.LogWarning("Filesystem change ignored. Cancellation requested: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                    return;
                }
            }

            if (arg.ChangeType != FileSystemChangeTypes.Renamed && ((int)arg.ChangeType) != DriveChangeType)
            {
                // Both the app-level IsRunning() and the internal flag must be true for the event
                // to go on.
                if (!IsRunning() || !IsRunningInternal)
                {
                    Logger.LogWarning("Filesystem change ignored. App or service is not running: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                    return;
                }
            }

            switch (arg.ChangeType)
            {
                case FileSystemChangeTypes.Renamed:
                case FileSystemChangeTypes.Created | FileSystemChangeTypes.File:
                case FileSystemChangeTypes.ForceCreated | FileSystemChangeTypes.File:
                    {
                        // This check only logs; the event still goes on to the handlers below.
                        if (!System.IO.File.Exists(arg.Path) && !Directory.Exists(arg.Path))
                        {
                            Logger.LogWarning("Filesystem change ignored. The {type} doesn't exist: {argPath} {argChangeType}", (arg.IsFile ? "file" : "folder"), arg.Path, arg.ChangeType);
                        }
                    }
                    break;
                default:
                    break;
            }

            try
            {
                if (!(arg.ChangeType == FileSystemChangeTypes.Renamed || ((int)arg.ChangeType) == DriveChangeType))
                {
                    // A non-null Status on the owning root folder drops the event, while renames
                    // and drive-type events are exempt.
                    if (_monitoredFolders.FirstOrDefault(f => f.Id == arg.RootFolderId)?.Status != null)
                    {

                        Logger.LogWarning("Filesystem change ignored. The file is in a folder that is being synched: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                        return;
                    }
                }

                Logger.LogWarning("Filesystem change received: {argChangeType} {argPath} {desc}", arg.ChangeType, arg.Path, (arg.ChangeType == FileSystemChangeTypes.Renamed ? $", Old Path: {arg.OldPath}" : ""));


                using CancellationTokenSource? linkedCts = (_cancellationData.TryGetValue(arg.RootFolderId, out var cts)) ? CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, cts.Token) : null;

                // When the root folder has an entry in _cancellationData, the linked token stops
                // the handling if either the service or that folder is cancelled. Otherwise only
                // the service token applies. The using declaration disposes the linked source when
                // the method exits.
                var cancellationToken = linkedCts?.Token ?? CancellationTokenSource.Token;


                if (arg.ChangeType == FileSystemChangeTypes.Renamed && !arg.IsFile)
                {
                    var rootFolder = _monitoredFolders
                        .FirstOrDefault(rootFolder => rootFolder.Id == arg.RootFolderId);

                    if (rootFolder != null)
                    {
                        // Handles renaming of the monitored root folder itself while it is still
                        // "Discovering". Its per-folder source is removed and cancelled, the
                        // folder takes the new name, and Watch with a Status-is-null predicate is
                        // then awaited through WaitFor(true).
                        if (rootFolder.Status?.SyncStatus == "Discovering" && rootFolder.Path == arg.OldPath)
                        {
                            if (_cancellationData.TryRemove(arg.RootFolderId, out var removedCts))
                            {
                                removedCts.Cancel();
                                removedCts.Dispose();

                                rootFolder.Name = Path.GetFileName(arg.Path);
                                rootFolder.Watch(subject => subject.Status == null).WaitFor(true);
                            }
                            // The linked token came from the source just cancelled, so it is
                            // already cancelled. Switching to the service token lets the rename
                            // still be handled.
                            cancellationToken = CancellationTokenSource.Token;
                        }
                    }
                }

                // File events end here, and only folder events continue below.
                if (arg.IsFile)
                {
                    await _fileManager.HandleChangeAsync(arg, cancellationToken);
                    return;
                }

                // Only a folder record at exactly this path whose ManagedType is MonitoredChild is
                // removed, with a request built from its id and two true flags. Any other folder
                // falls through to _folderManager.
                if (((int)arg.ChangeType) == DriveChangeType)
                {
                    Folder? folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == arg.Path);

                    if (folder != null
                        && folder.ManagedType == ManagedFileSystemEntryType.MonitoredChild)
                    {
                        var removeFolderRequest = Context.ObjectFactory.CreateRemoveFolderRequest(folder.Id, true, true);

                        await RemoveAsync(Context.MessageFactory.CreateServiceRequest(this, removeFolderRequest));
                        return;
                    }
                }

                await _folderManager.HandleChangeAsync(arg, cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("FileSystemChangeEvent Handler failed! Type: {argChangeType}, Path: {argPath} \n{ex}", arg.ChangeType, arg.Path, ex);
            }

            #endregion
        }

        #endregion

        #region File Backup Logic

        #region User Use Cases

        public async Task<IServiceResponse<PaginationResponse<File>>> GetFilesAsync(IServiceRequest<FilterRequest> request)
        {
            // The filter is passed on unchanged and the service-wide token is used, so no
            // per-folder cancellation applies.
            PaginationResponse<File> res = await _folderManager.GetFilteredFilesAsync(request.Data, CancellationTokenSource.Token);

            return Context.MessageFactory.CreateServiceResponse(this, res);
        }

        public async Task<IServiceResponse<IEnumerable<RestoreTask>>> GetRestoreTasksAsync()
        {
            IEnumerable<RestoreTask> res = await _restoreManager.GetTasksAsync();

            return Context.MessageFactory.CreateServiceResponse(this, res);
        }

        /// <summary>
        /// Only a folder that has a parent and Default monitoring status is excluded. Root folders,
        /// folders already in another status and unknown ids return false.
        /// </summary>
        public async Task<IServiceResponse<bool>> AddFolderToExclusion(IServiceRequest<long> request)
        {
            var id = request.Data;
            var res = false;

            var folder = await _folderRepo.GetAsync(id);

            if (folder != null)
            {
                if (folder.ParentId != null
                    && folder.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Default)
                {
                    // The trailing separator keeps any prefix comparison on this string to
                    // descendants. "C:\Data\Photos\" does not also cover a sibling such as
                    // "C:\Data\PhotosOld".
                    var path = folder.Path + Path.DirectorySeparatorChar;

                    // Only descendants still in Default move to Excluded, and entries in any other
                    // status keep theirs.
                    await ChangeFoldersStatus(path, ManagedFileSystemEntryMonitoringStatus.Default, ManagedFileSystemEntryMonitoringStatus.Excluded);

                    await ChangeFilesStatus(path, ManagedFileSystemEntryMonitoringStatus.Default, ManagedFileSystemEntryMonitoringStatus.Excluded);

                    // The folder itself is updated after its descendants, once both status changes
                    // have completed.
                    folder.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Excluded;
                    await _folderRepo.UpdateAsync(folder);
                    res = true;

                    // Unfollow option

                    if (res == true)
                    {
                        // The installation service is resolved once and kept in the field for
                        // later calls.
                        _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

                        var serviceRequest = Context.MessageFactory.CreateServiceRequest(this);
                        var installationResponse = await _installationService.GetActiveInstallationAsync(serviceRequest);

                        Logger.LogDebug("{folderName} is synching to Cloud...", folder.Name);
                        // A folder without a CloudId is sent as 0. An exception here propagates to
                        // the caller after the local exclusion has already been saved.
                        await _unfollowFolderApiClient.CreateAsync(folder.CloudId.GetValueOrDefault(0), installationResponse.Data.CloudId);
                        Logger.LogDebug("{folderName} synched to Cloud...", folder.Name);
                    }
                }
            }

            // The response is true only when the exclusion was applied.
            return Context.MessageFactory.CreateServiceResponse(this, res);
        }



        #endregion

        #endregion

        #endregion
    }
}
