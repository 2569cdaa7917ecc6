#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

#endregion

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    #region Service Commands

    public async Task<IServiceResponse<bool>> ManualSynchronizeAsync()
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Get installation service
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

            // Verify current installation is valid
            var result = await _installationService.VerifyCurrentInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));

            // Stop if no installation found 
            if (result.IsSuccessful is false || result.Data is false)
            {
                Logger.LogDebug("Skipping manual synchronize. No active installation found!");

                // Stop and return false
                return false;
            }

            // The check above has already returned for failure or false, so this only guards the
            // remaining case.
            result.ThrowIfFailedOrNot(true, "Invalid response!");

            await PolicyFolderSync(true);

            // Get All Folders
            var dbFolders = await _folderRepositoryFactory.ScopeAsync(async repository =>
            {
                // The lazy query is materialized inside the scope so the list is still usable
                // after the repository scope ends.
                return (await repository.QueryLazyAsync(FolderPredicates.IsActiveMonitoredRoot)).ToList();
            });

            // Policy folders are left to PolicyFolderSync above; only user folders without a
            // Status are handled here.
            foreach (var monitoredUserFolder in _monitoredFolders.Where(f => f.Origin is not AssetOrigin.Cloud && f.Status is null))
            {
                // Null when the folder is not an active monitored root in the database; such a
                // folder is only logged below.
                var folder = dbFolders.FirstOrDefault(item => item.Id == monitoredUserFolder.Id);

                // Check folder drive read accessibility
                if (!IsDriveAccessible(monitoredUserFolder.Path, out var isNetworkDrive))
                {
                    if (folder is not null && _fsMonitor.IsWatched(folder))
                    {
                        _fsMonitor.StopMonitoringFolder(folder);
                    }

                    Logger.LogDebug("Skipping processing of folder on inaccessible drive: {folderPath}", monitoredUserFolder.Path);

                    continue;
                }

                // Reached when the drive is accessible; a missing database row or a deleted
                // directory falls through to the log below.
                if (folder is not null && Directory.Exists(folder.Path))
                {
                    // Ensure that the folder is being watched
                    if (!_fsMonitor.IsMonitoringFolder(folder))
                    {
                        _fsMonitor.StartMonitoringFolder(folder);
                    }

                    // Mark sync reason as manual
                    monitoredUserFolder.SyncReason = SyncReason.Manual;

                    // Send folder along for sync execution
                    _userFolderSyncPreparationBlock.SendAsync(monitoredUserFolder);

                    continue;
                }

                Logger.LogDebug("Skipping processing of non-existing folder: {folderPath}. Consider removing it from the monitoring list!", monitoredUserFolder.Path);
            }


            // Returns the service running state, not whether any folder was queued.
            return IsRunningInternal;
        }, false);
    }
    
    public async Task<IServiceResponse<bool>> StartCustomSynchronizationAsync(IServiceRequest<SynchronizationRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            return IsRunningInternal;
        }, false);
    }

    #endregion

    /// <summary>
    ///     Ensures folder exists/accessible prior to any sync task
    /// </summary>
    /// <param name="folderPath"></param>
    /// <param name="isNetworkDrive"></param>
    /// <returns></returns>
    private bool IsDriveAccessible(string? folderPath, out bool isNetworkDrive)
    {
        bool? checkResult = default;

        try
        {
            // Get the root of the path to determine the drive
            var pathRoot  = Path.GetPathRoot(folderPath);
            // A null or relative path has no usable root and throws here or at the Uri below,
            // which lands in the catch.
            var driveInfo = new DriveInfo(pathRoot!);

            // Perform basic check for drive existence
            checkResult = Directory.Exists(pathRoot);

            // Determine if the drive is a network drive
            isNetworkDrive = new Uri(folderPath).IsUnc || driveInfo.DriveType == DriveType.Network;
        }
        catch (Exception e)
        {
            // The out parameter must be assigned on every path, including the failure path.
            isNetworkDrive = false;

            Logger.LogError(e, "Unable to perform drive checks for folder: {folderPath}", folderPath);
        }

        // checkResult stays null when any step above throws, so a failed check counts as an
        // inaccessible drive rather than an accessible one.
        return checkResult.GetValueOrDefault();
    }

    #region Folder Events

    /// <summary>
    ///     Removes a folder from the monitored list.
    /// </summary>
    /// <param name="request">The request payload containing folder removal parameters.</param>
    /// <returns>Returns a service response indicating success or failure.</returns>
    public async Task<IServiceResponse<bool>> RemoveAsync(IServiceRequest<RemoveFolderRequest> request)
    {
        // Get folder by id
        var folder = await _folderRepo.GetAsync(request.Data.FolderId);

        // If policy folder prevent from deleting
        if (!folder.IsPolicyFolder || request.Data.Persist)
        {
            // Stop monitoring the folder
            _fsMonitor.StopMonitoringFolder(folder);

            // Remove from folder monitoring list
            _monitoredFolders.RemoveAll(f => f.Id.Equals(request.Data.FolderId));

            // Cancel folder cancellation token
            if (_cancellationData.TryRemove(folder.Id, out var tokenSource))
            {
                // The source is taken out of the dictionary before it is cancelled and disposed,
                // so a concurrent caller cannot get the same instance and dispose it twice.
                tokenSource.Cancel();

                tokenSource.Dispose();
            }

            // Delete folder from database
            await _folderManager.DeleteAsync(folder,
                                             request.Data.RemoveFromCloud,
                                             request.CancellationToken);

            Logger.LogDebug("Folder monitoring has been stopped. Folder: {folderPath}", folder.Path);

            return Context.MessageFactory.CreateServiceResponse(this, true);
        }

        // Reached only for a policy folder when Persist is not set.
        Logger.LogDebug("Policy folder cannot be removed by user! Path: {folderPath}", folder.Path);

        return Context.MessageFactory.CreateServiceResponse(this, false);
    }

    #endregion
}
