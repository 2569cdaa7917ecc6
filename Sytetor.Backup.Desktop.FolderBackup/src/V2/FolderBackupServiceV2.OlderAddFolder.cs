/*
 * Registers a local folder for backup monitoring and returns the resulting folder in a service
 * response. The requested path is checked on disk and looked up in _folderRepo. The request stops
 * early if the folder is already monitored, was stopped less than a minute ago, or contains an
 * already monitored subfolder. Otherwise the folder record is created or reused and its flags are
 * set from the request. It is then added or trimmed through _folderManager, watched by _fsMonitor
 * unless it comes from the local service, and appended to _monitoredFolders. Finally it is
 * optionally queued to a sync preparation dataflow block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.Threading.Tasks.Dataflow;
using NotificationType = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Notification.NotificationType;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2
    {
        /// <summary>
        /// Failures inside the try blocks are reported through the returned response rather than
        /// thrown. The repository lookups run outside them.
        /// </summary>
        public async Task<IServiceResponse<Folder>> AddFolder(IMessage<AddFolderRequest> request)
        {
            try
            {
                // A failed directory check returns a response carrying no folder.
                if (!(await DirectoryCheck(request.Data.Path)))
                {
                    return Context.MessageFactory.CreateServiceResponse<Folder>(this);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                // Besides logging, the error is surfaced to the UI as a notification before the
                // failed response is returned.
                Context.Runtime.Notifications.Add(
                    Context.ObjectFactory.CreateNotification(
                        sourceService: this,
                        type: NotificationType.Error,
                        target: NotificationTarget.UI,
                        priority: NotificationPriority.Normal,
                        title: "Unable to monitor folder!",
                        message: ex.Message));

                return Context.MessageFactory.CreateServiceResponse<Folder>(this, null, ex);
            }

            Folder folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == request.Data.Path);
            // Policy takes precedence over origin, so a policy folder whose origin is LocalService
            // is still described as "Policy folder".
            var folderDescription = request.Data.IsPolicyFolder ? "Policy folder" : request.Data.Origin == AssetOrigin.LocalService ? "Service folder" : "Folder";

            // A stored record without DeletedAt counts as already monitored, and that record is
            // returned unchanged.
            if (folder != null && folder.DeletedAt is null)
            {
                if (folder.MonitoredFolderId is not null)
                {
                    // MonitoredFolderId points at the enclosing monitored folder. It is loaded
                    // only so its path can be logged.
                    var parentFolder = await _folderRepo.GetAsync(folder.MonitoredFolderId.Value);
                    Logger.LogInformation("{folderDescription} is already monitored as a child of '{monitoredPath}'. {folderDescription} path: {folderPath}", folderDescription, parentFolder.Path, folderDescription, folder.Path);
                }
                else
                {
                    Logger.LogInformation("{folderDescription} is already monitored", folderDescription);
                }

                return Context.MessageFactory.CreateServiceResponse<Folder>(this, folder);
            }
            else if (folder?.DeletedAt > DateTime.Now.AddMinutes(-1))
            {
                Logger.LogWarning("Monitoring of the folder was recently stopped. Please wait for at least 1 minute before re-monitoring. Folder: {requestDataPath}", request.Data.Path);
                return Context.MessageFactory.CreateServiceResponse<Folder>(this, folder);
            }

            foreach (var monitoredFolder in _monitoredFolders)
            {
                // Appending the separator limits matches to true descendants. With the request
                // "C:\Data", "C:\Data2" does not match and "C:\Data" itself does not match, but
                // "C:\Data\Sub" does.
                if (monitoredFolder.Path.StartsWith($"{request.Data.Path}{Path.DirectorySeparatorChar}"))
                {
                    Logger.LogWarning("Chosen folder has monitored subfolder. Monitored Subfolder: {monitoredFolderPath}, Not Monitored Folder: {requestDataPath}", monitoredFolder.Path, request.Data.Path);
                    // Returns a placeholder folder with an empty path instead of null.
                    return Context.MessageFactory.CreateServiceResponse<Folder>(this, Context.ObjectFactory.CreateFolder(string.Empty));
                }
            }

            // A record deleted more than a minute ago is reused, keeping its stored identifiers.
            // Only a missing record gets a new object.
            if (folder == null)
            {
                folder = Context.ObjectFactory.CreateFolder(request.Data.Path);
            }

            // The existing name is kept unless the request marks this as a known folder.
            folder.Name = request.Data.IsKnownFolder ? request.Data.KnownFolderName : folder.Name;
            folder.KnownFolderPath = request.Data.IsKnownFolder ? request.Data.KnownFolderPath : null;
            folder.ManagedType = ManagedFileSystemEntryType.MonitoredChild;
            folder.MonitoringStatus = ManagedFileSystemEntryMonitoringStatus.Added;
            folder.IsKnownFolder = request.Data.IsKnownFolder;
            folder.IsPolicyFolder = request.Data.IsPolicyFolder;
            folder.IsServiceFolder = request.Data.Origin == AssetOrigin.LocalService;

            if (!folder.Exists())
            {
                // Only policy folders are created on demand. Other missing folders end the request
                // with an error log.
                if (folder.IsPolicyFolder)
                {
                    Logger.LogDebug("Creating locally non-existing {folderDescription} folder. Path: {folder.Path}", folderDescription, folder.Path);
                    try
                    {
                        Directory.CreateDirectory(folder.Path);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Unable to create locally non-existing {folderDescription} folder. Path: {BackupFolderPath}", folderDescription, folder.Path);
                        return Context.MessageFactory.CreateServiceResponse<Folder>(this, folder);
                    }
                }
                else
                {
                    Logger.LogError(folderDescription + " doesn't exist locally! Path: " + folder.Path);
                    return Context.MessageFactory.CreateServiceResponse<Folder>(this, folder);
                }
            }

            try
            {
                // A folder with no CloudId, or with no monitored or parent link, goes through
                // AddAsync. A folder that was previously a child of another folder is detached by
                // clearing both links, then passed to TrimAsync.
                if (folder.CloudId is null || (folder.MonitoredFolderId is null && folder.ParentId is null))
                {
                    folder.ChangeDetectedBy = FilesystemChangeDetectionSource.UserAction;
                    folder = await _folderManager.AddAsync(folder, CancellationTokenSource.Token);
                }
                else
                {
                    folder.MonitoredFolderId = null;
                    folder.ParentId = null;

                    folder = await _folderManager.TrimAsync(folder, CancellationTokenSource.Token);
                }

                // A null result from the manager is turned into an exception so the catch below
                // builds the failure response.
                if (folder == null)
                {
                    throw new Exception("Couldn't create folder at cloud-side!");
                }

                var monitoredFolder = Context.ObjectFactory.CreateMonitoredFolder(folder);

                // Service-origin folders are not watched by _fsMonitor, but they are still tracked
                // in _monitoredFolders.
                if (monitoredFolder.Origin != AssetOrigin.LocalService)
                {
                    _fsMonitor.StartMonitoringFolder(folder);
                }

                _monitoredFolders.Add(monitoredFolder);

                // Synchronization is queued only when the request asks for it on action and the
                // service is running.
                if (request.Data.SynchronizationStartType == ActivityFireType.OnAction && IsRunning())
                {
                    monitoredFolder.SyncReason = SyncReason.AddBackupFolder;
                    if (monitoredFolder.Origin != AssetOrigin.LocalService)
                    {
                        // The SendAsync task is not awaited, so the response can return before the
                        // block accepts the folder.
                        _userFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                    }
                    else
                    {
                        _serviceFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                    }
                }

                return Context.MessageFactory.CreateServiceResponse<Folder>(this, folder);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Add folder failed!");
                // The failure response carries the folder as modified up to the point of failure,
                // wrapped with the original exception.
                return Context.MessageFactory.CreateServiceResponse<Folder>(this, folder, Context.MessageFactory.CreateComponentException(this, "Add folder failed!", ex));
            }
        }
    }
}
