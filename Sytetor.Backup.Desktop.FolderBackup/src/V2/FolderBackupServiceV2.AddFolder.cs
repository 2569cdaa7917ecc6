/*
 * Registers a folder for backup monitoring and returns it wrapped in a service response. The
 * request path is checked on disk first. The existing record is then looked up, and the request is
 * refused when that folder is already monitored on its own or under a live monitored parent, was
 * removed less than a minute ago, or contains an already monitored subfolder. Otherwise the record
 * is flagged, a missing policy folder is created, and the folder is added or trimmed through
 * _folderManager. It is then put into the shared _monitoredFolders list, and either marked as
 * waiting on the cloud or queued for sync.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async Task<IServiceResponse<Folder>> AddAsync(IServiceRequest<AddFolderRequest> request)
        {
            try
            {
                // A false check returns a response with no folder and no error. An exception
                // instead is logged, raises a high-priority GUI notification, and is attached to
                // the response.
                if (!await DirectoryCheck(request.Data.Path))
                    return Context.MessageFactory.CreateServiceResponse<Folder>(this, null);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc.Message);
                Context.Runtime.Notifications.Add(Context.ObjectFactory.CreateNotification(this, NotificationType.Error, NotificationTarget.AgentGui, NotificationPriority.High, $"Unable to monitor folder!", exc.Message));
                return Context.MessageFactory.CreateServiceResponse<Folder>(this, null, exc);
            }
            var folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == request.Data.Path);
            var folderDescription = request.Data.IsPolicyFolder ? "Policy folder" : request.Data.Origin == AssetOrigin.LocalService ? "Service folder" : "Folder";
            // A soft-deleted record skips this block and may be revived further down.
            if (folder != null && folder.DeletedAt == null)
            {
                // A live record with no MonitoredFolderId is a monitored root in its own right, so
                // the stored record is returned unchanged.
                if (folder.MonitoredFolderId == null)
                {
                    Logger.LogInformation("{folderDescription} is already monitored", folderDescription);
                    return Context.MessageFactory.CreateServiceResponse(this, folder);
                }

                var monitoredFolder = await _folderRepo.GetAsync((long)folder.MonitoredFolderId);

                // If the parent record is missing or soft-deleted, the child is not treated as
                // covered and falls through to be re-added as its own root.
                if (monitoredFolder != null && monitoredFolder.DeletedAt == null)
                {
                    Logger.LogInformation("{folderDescription} is already monitored as a child of '{monitoredPath}'. {folderDescription} path: {folderPath}", folderDescription, monitoredFolder.Path, folderDescription, folder.Path);
                    return Context.MessageFactory.CreateServiceResponse(this, folder);
                }
            }

            // The null-conditional makes the comparison false when there is no record or DeletedAt
            // is null, so only soft-deleted records are held back. A record deleted 30 seconds ago
            // is refused; one deleted 90 seconds ago continues.
            if (folder?.DeletedAt > DateTime.Now.AddMinutes(-1))
            {
                Logger.LogWarning("Monitoring of the folder was recently stopped. Please wait for at least 1 minute before re-monitoring. Folder: {requestDataPath}", request.Data.Path);
                return Context.MessageFactory.CreateServiceResponse(this, folder);
            }

            foreach (var mf in _monitoredFolders)
            {
                // The appended separator keeps sibling paths with a shared prefix apart. With a
                // request for C:\Data, a monitored C:\Data\Sub matches, but C:\Data2 does not.
                if (mf.Path.StartsWith(request.Data.Path + Path.DirectorySeparatorChar))
                {
                    Logger.LogWarning("Chosen folder has monitored subfolder. Monitored Subfolder: {monitoredFolderPath}, Not Monitored Folder: {requestDataPath}", mf.Path, request.Data.Path);
                    // The refusal is signalled by a folder with an empty path, not by an exception
                    // in the response.
                    return Context.MessageFactory.CreateServiceResponse(this, Context.ObjectFactory.CreateFolder(string.Empty));
                }
            }

            // An existing record, such as a soft-deleted one past the one-minute window, is reused
            // so its ids are kept. Otherwise a new folder is built from the path.
            folder ??= Context.ObjectFactory.CreateFolder(request.Data.Path);
            // The name is replaced only for known folders; otherwise whatever name the record or
            // factory gave is kept.
            folder.Name = request.Data.IsKnownFolder ? request.Data.KnownFolderName : folder.Name;
            folder.KnownFolderPath = request.Data.IsKnownFolder ? request.Data.KnownFolderPath : null;
            folder.ManagedType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup;
            folder.MonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
            folder.IsKnownFolder = request.Data.IsKnownFolder;
            folder.IsPolicyFolder = request.Data.IsPolicyFolder;
            folder.IsServiceFolder = request.Data.Origin == AssetOrigin.LocalService;

            // Only policy folders are created when missing locally. Any other missing folder, or a
            // failed creation, returns the folder without an exception attached.
            if (!folder.Exists())
            {
                if (folder.IsPolicyFolder)
                {
                    Logger.LogDebug("Creating locally non-existing {folderDescription} folder. Path: {folder.Path}", folderDescription, folder.Path);
                    try
                    {
                        Directory.CreateDirectory(folder.Path);
                    }
                    catch (Exception exc)
                    {
                        Logger.LogError(exc, "Unable to create locally non-existing {folderDescription} folder. Path: {BackupFolderPath}", folderDescription, folder.Path);
                        return Context.MessageFactory.CreateServiceResponse(this, folder);
                    }
                }
                else
                {
                    Logger.LogError(folderDescription + " doesn't exist locally! Path: " + folder.Path);
                    return Context.MessageFactory.CreateServiceResponse(this, folder);
                }
            }

            try
            {
                // && binds tighter than ||. A folder with no CloudId, or one with no monitor and
                // no parent link, goes through AddAsync. A folder that has a CloudId and is linked
                // under another folder is detached and passed to TrimAsync.
                if (folder.CloudId == null || folder.MonitoredFolderId == null && folder.ParentId == null)
                {
                    folder.ChangeDetectedBy = FilesystemChangeDetectionSource.Discovery;
                    folder = await _folderManager.AddAsync(folder, CancellationTokenSource.Token);
                }

                else
                {
                    folder.MonitoredFolderId = null;
                    folder.ParentId = null;
                    folder = await _folderManager.TrimAsync(folder, CancellationTokenSource.Token);
                }

                // A null result from either call is turned into an exception so the catch below
                // builds the failure response.
                if (folder == null)
                {
                    throw new Exception("Couldn't create folder at cloud-side!");
                }
                var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                // Service-origin folders get no file system watcher but are still added to
                // _monitoredFolders.
                if (monitoredFolder.Origin != AssetOrigin.LocalService)
                {
                    _fsMonitor.StartMonitoringFolder(folder);
                }
                _monitoredFolders.Add(monitoredFolder);

                // Any StatusId other than 2 means the cloud is not ready. No sync is queued, and
                // the user is notified.
                if (folder.CloudFolder != null && folder.CloudFolder.StatusId != 2)
                {
                    monitoredFolder.Status = new FolderSynchronizationStatusInfo { SyncStatus = "Cloud Processing" };
                    Logger.LogInformation("Folder requires cloud-side processing before sync. FolderId: {FolderId}, Path: {FolderPath}, StatusId: {StatusId}, Status: {Status}", folder.Id, folder.Path, folder.CloudFolder.StatusId, folder.CloudFolder.Status);
                    Context.Runtime.Notifications.Add(Context.ObjectFactory.CreateNotification(
                                this,
                                NotificationType.Warning,
                                NotificationTarget.AgentGui,
                                NotificationPriority.High,
                                "Unable to sync folder at the moment!",
                                $"The cloud is processing the folder: {folder.Path}"));
                }
                else if (request.Data.SynchronizationStartType == ActivityFireType.Manual && IsRunning())
                {
                    monitoredFolder.SyncReason = SyncReason.Add;
                    if (monitoredFolder.Origin != AssetOrigin.LocalService)
                    {
                        // The task returned by SendAsync is discarded, so this method neither
                        // waits for nor checks whether the block accepts the folder.
                        _ = _userFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                    }
                    else
                    {
                        // Service-origin folders go to their own preparation block, apart from
                        // user folders.
                        _ = _serviceFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                    }
                }

                return Context.MessageFactory.CreateServiceResponse(this, folder);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, "Add folder failed!");
                // The returned folder is in whatever state it reached before the failure,
                // including flags already set above.
                return Context.MessageFactory.CreateServiceResponse(this, folder, Context.MessageFactory.CreateComponentException(this, "Add folder failed!", exc));
            }
        }
    }
}
