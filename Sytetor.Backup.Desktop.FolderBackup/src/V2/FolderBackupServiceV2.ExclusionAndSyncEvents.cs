/*
 * Handles manual folder exclusion, backup-time garbage collection and synchronization events for
 * the folder backup service, working against the folder and file repositories and the in-memory
 * `_monitoredFolders` list. Re-including an excluded folder flips it and every excluded descendant
 * back to Monitored by path prefix, saves them, then calls the cloud unfollow client. Successful
 * synchronization events add to the matching monitored folder's file count and byte totals. A
 * user-folder synchronization runs only when the installation check passes. It then starts
 * file-system monitoring where needed and queues each eligible monitored folder to
 * `_userFolderSyncPreparationBlock`.
 */
#region Using Directives

using Autofac;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

using System.Threading.Tasks.Dataflow;

using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

#endregion

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    #region Public Methods

    public async Task<IServiceResponse<bool>> RemoveFolderFromExclusion(IServiceRequest<long> request)
    {
        var id = request.Data;

        var res = false;
        var folder = await _folderRepo.GetAsync(id);

        // Only a folder that is itself ManuallyExcluded can be re-included; a missing id or any
        // other status leaves res false.
        if (folder != null && folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded)
        {
            // A null ParentId becomes -1 here. If no parent is returned, the null-conditional
            // check below yields null, which is not ManuallyExcluded, so the folder is
            // re-included.
            var parentFolder = await _folderRepo.GetAsync(folder.ParentId ?? -1);

            if (parentFolder?.MonitoringStatus != ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded)
            {
                // The trailing separator limits the prefix match to descendants: for folder
                // C:\Docs the prefix C:\Docs\ matches C:\Docs\A\b.txt but not C:\Docs2. The folder
                // itself is updated separately below.
                var path = $"{folder.Path}{Path.DirectorySeparatorChar}";

                // Only entries still ManuallyExcluded are switched. Entries under the folder with
                // any other status keep it.
                await ChangeFoldersStatus(path, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored);
                await ChangeFilesStatus(path, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored);

                folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
                await _folderRepo.UpdateAsync(folder);

                res = true;
            }

            // res stays false here only when the parent is itself excluded, so the child cannot be
            // re-included on its own.
            if (!res)
            {
                Logger.LogDebug("You have to include parent folder first for path  : {folderPath}", folder.Path);
            }
            else
            {
                Logger.LogDebug("Deleting {folderName} is synching to Cloud...", folder.Name);
                // GetValueOrDefault passes 0 when the folder has no CloudId.
                await _unfollowFolderApiClient.DeleteAsync(folder.CloudId.GetValueOrDefault());

                Logger.LogDebug("Deleting {folderName} synched to Cloud...", folder.Name);
            }
        }

        return Context.MessageFactory.CreateServiceResponse(this, res);
    }

    private async Task ChangeFoldersStatus(string prefix, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus current, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus next)
    {
        // Matching folders are read in a repository scope from the factory, then written back
        // through `_folderRepo`.
        var res =
            await _folderRepositoryFactory.ScopeAsync((re) => re.QueryAsync((s) => s.Path.StartsWith(prefix) && s.MonitoringStatus == current));

        foreach (var r in res)
        {
            r.MonitoringStatus = next;
        }

        await _folderRepo.UpdateRangeAsync(res);
    }

    private async Task ChangeFilesStatus(string prefix, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus current, ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus next)
    {
        var res = await _fileRepositoryFactory.ScopeAsync((rf) => rf.QueryAsync((s) => s.Path.StartsWith(prefix) && s.MonitoringStatus == current));

        foreach (var r in res)
        {
            r.MonitoringStatus = next;
        }

        await _fileRepo.UpdateRangeAsync(res);
    }
    #endregion

    #region Methods

    private async Task ClearOutdatedFilesAndFolders(bool logic)
    {
        try
        {
            // Two durations are logged. The folder cleanup time is measured from the end of the
            // file cleanup, so the two do not overlap.
            var clearingOutdatedFilesStartTime = DateTime.Now;

            await _fileManager.ClearOutdatedFilesAsync();

            var clearingOutdatedFilesEndTime = DateTime.Now;
            Logger.LogInformation("Outdated files cleanup time: {log}", clearingOutdatedFilesEndTime - clearingOutdatedFilesStartTime);

            await _folderManager.ClearOutdatedFolderAsync();

            Logger.LogInformation("Outdated folders cleanup time: {log}", DateTime.Now - clearingOutdatedFilesEndTime);
        }
        catch (Exception e)
        {
            // Failures from either cleanup are logged and swallowed. If the file cleanup throws,
            // the folder cleanup is skipped for that run.
            Logger.LogError(e, "An error occurred while deleting outdated files and folders!");
        }
    }


    public async Task<IServiceResponse<IEnumerable<MonitoredFolder>>> GetExcludedFoldersAsync(IServiceRequest request)
    {
        var monitoredFolders = new List<MonitoredFolder>();

        // Returns excluded folders that are roots (no parent) or whose parent id belongs to a
        // currently monitored folder. Deeper excluded descendants are left out.
        var foldersExcluded = await _folderRepositoryFactory.ScopeAsync(
            rs => rs.QueryAsync(
                m => m.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded &&
                     (m.ParentId == null || _monitoredFolders.Select(x => x.Id).Contains(m.ParentId ?? -1))));
        foreach (var item in foldersExcluded)
        {
            var monitoredUserFolder = Context.ObjectFactory.CreateMonitoredFolder(item);
            monitoredFolders.Add(monitoredUserFolder);
        }

        return Context.MessageFactory.CreateServiceResponse(this, (IEnumerable<MonitoredFolder>)monitoredFolders);
    }

    public async Task<IServiceResponse<bool>> SyncMonitoredFolderLastModifyDates(IServiceRequest request)
    {

        return await TryServiceResponseAsync(async () =>
        {
            // The loop walks a snapshot copy of `_monitoredFolders` taken here, not the live list.
            var c = _monitoredFolders.ToList();
            foreach (var item in c)
            {
                await SyncMonitoredFolderLastModifyDate(item);
            }

            return true;

        });
    }
    #endregion

    #region Event Handlers

    private void CollectGarbageOnFolderBackupStart(int numberOfItemsProcessed)
    {
        // numberOfItemsProcessed > MinItemCountSubjectToForcedGc is passed as the flag, so it is
        // false only for negative counts.
        Context.Runtime.CollectGarbage(numberOfItemsProcessed > MinItemCountSubjectToForcedGc);
    }

    private void CollectGarbageOnFolderBackupEnd(int numberOfItemsProcessed)
    {
        Context.Runtime.CollectGarbage(numberOfItemsProcessed > MinItemCountSubjectToForcedGc);
    }

    private async Task HandleSynchronizationStarted(SynchronizationEvent se)
    {
        // Only Backup and MonitoredChild entries affect folder statistics; other managed types are
        // ignored.
        if (se.File.ManagedType is ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup or ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild)
        {
            var mf = _monitoredFolders.FirstOrDefault(f => f.Id == se.File.MonitoredFolderId);

            // When VerifyUpload is false, the short-circuit skips the verification call entirely.
            // A file whose monitored folder is not in the list changes nothing.
            if (se.IsSucceded && (!VerifyUpload || await VerifyUploadAsync(se)) && mf != null)
            {

                // Version 0 counts as a new file: the count rises by one and the full Length is
                // added. For example, a 2048-byte first upload adds 1 file and 2048 bytes.
                if (se.File.VersionNumber == 0)
                {
                    mf.MonitoredFileCount++;
                    mf.MonitoredLength += se.File.Length;
                }
                else
                {
                    // For later versions, the value returned by UpdateLength is added to both
                    // MonitoredLength and TotalLength. The file is saved first, without updating
                    // its referenced entities.
                    var reportedBytes = se.File.UpdateLength();
                    await _fileRepositoryFactory.ScopeAsync(repository => repository.UpdateAsync(se.File, options => options.UpdateReferencedEntities = false));
                    mf.MonitoredLength += reportedBytes;
                    mf.TotalLength += reportedBytes;
                }
            }
        }
    }

    private async Task OnSynchronizationRequested(SynchronizationRequestedEvent @event)
    {
        await StartCustomSynchronizationAsync(
            Context.MessageFactory
            .CreateServiceRequest(this, @event.Data));
    }
    #endregion

    #region Event Driven Methods

    private async Task<bool> StartUserFoldersSynchronizationAsync()
    {
        // The installation service is resolved from the service scope on first use and cached in
        // the field.
        _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();
        var installationStateResponse = await _installationService.VerifyCurrentInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));
        // Returns false without touching any folder when the verification call fails or reports no
        // active installation.
        if (!installationStateResponse.IsSuccessful || !installationStateResponse.Data)
        {
            Logger.LogDebug("Skipping manual synchronize. No active installation found!");
            return false;
        }

        installationStateResponse.ThrowIfFailedOrNot(true, "Invalid response!");

        // Policy folders are handled before the user folders are loaded and queued.
        await HandlePolicyFolders();

        // Non-service folders are loaded once and matched by Id in the loop, so the repository is
        // not queried per folder.
        var userFolders = await _folderRepositoryFactory.ScopeAsync((re) => re.QueryAsync((s) => !s.IsServiceFolder));

        // Folders from LocalService or with a non-null Status are not synchronized here.
        foreach (var monitoredUserFolder in _monitoredFolders.Where(f => f.Origin != AssetOrigin.LocalService && f.Status == null))
        {
            if (!IsDriveAccessible(monitoredUserFolder.Path, out _))
            {
                Logger.LogDebug("Skipping processing of folder on inaccessible drive: {folderPath}",
                    monitoredUserFolder.Path);
                continue;
            }

            var userFolder = userFolders.FirstOrDefault(item => item.Id == monitoredUserFolder.Id);
            // Monitoring starts only for folders found in the repository that the monitor is not
            // already watching, so repeated runs do not register a folder twice.
            if (userFolder != null && !_fsMonitor.IsMonitoringFolder(userFolder))
            {
                _fsMonitor.StartMonitoringFolder(userFolder);
            }

            monitoredUserFolder.SyncReason = SyncReason.Add;

            // The task returned by SendAsync is not awaited, so the loop moves on without waiting
            // for the preparation block to accept the folder.
            _userFolderSyncPreparationBlock.SendAsync(monitoredUserFolder);
        }

        // The result is the service's running state, not whether any folder was queued.
        return IsRunningInternal;
    }
    #endregion

}
