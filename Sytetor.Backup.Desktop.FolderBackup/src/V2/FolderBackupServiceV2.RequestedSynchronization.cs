/*
 * Starts a requested synchronization for one monitored folder or for all of them. The method
 * returns false without acting when no quota status is set, or when the requested folder already
 * has an entry in _folderRepairHistory. Otherwise it records that folder, verifies the
 * installation and runs PolicyFolderSync. For each matching folder it can cancel a running sync
 * through the token source kept in _cancellationData and wait for the status to clear. Idle
 * folders take the request's reason and are posted to one of two dataflow preparation blocks,
 * chosen by origin.
 */
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    [CallerMustAwaitIfContextDoesNotChange(typeof(RequestContext<>))]
    [CalledAfterCompletionEvent(typeof(FolderBackupService), nameof(SetMonitoredFolderEvent))]
    [Initializer(typeof(FolderBackupService), nameof(AddMonitoredFolderEvent), Order = 0, ReadOnly = true)]
    public virtual async Task<bool> PolicyFolderAsync(IServiceRequest<SynchronizationRequest> request)
    {
        // This return happens before any history entry is written, so a later request for the same
        // folder can still proceed.
        if (Context.Runtime.QuotaStatus == CloudServiceQuotaStatus.NotSet)
        {
            Logger.LogDebug("No service quota available! Ignoring requested custom synchronization.");

            return false;
        }

        if (request.Data.MonitoredFolderId != null)
        {
            // Only the key matters and every stored value is null. Once an id is recorded, each
            // later request for that folder returns false here. That includes the case where a
            // step below throws after the entry was added.
            if (_folderRepairHistory.TryGetValue((long)request.Data.MonitoredFolderId, out _))
            {
                return false;
            }

            _folderRepairHistory.AddOrUpdate(
                (long)request.Data.MonitoredFolderId,
                id => null,
                static (_, _) => null);
        }

        // The installation service is resolved from the scope on first use and then kept in the
        // field.
        _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

        (await _installationService.VerifyCurrentInstallationAsync(
            Context.MessageFactory.CreateServiceRequest(this))).ThrowIfFailedOrNot(true);

        await PolicyFolderSync(true);

        // For example, SyncReason.RepairFiles yields "Repair Files Synchronization". An unlisted
        // reason throws before any folder is touched.
        var synchronizationDescription = $"{request.Data.Reason switch
        {
            SyncReason.Initial => "Initial",
            SyncReason.Archive => "Archive",
            SyncReason.Regular => "Regular",
            SyncReason.RepairFolders => "Repair Folders",
            SyncReason.RepairFiles => "Repair Files",
            SyncReason.Diagnostic => "Service Diagnostics",
            SyncReason.RepairFolderAndFiles => "Repair Folders and Files",
            _ => throw new ArgumentOutOfRangeException(),
        }} Synchronization";

        // A null id keeps every monitored folder, and a set id keeps only folders with that Id. An
        // empty result throws below.
        var monitoredFolders = _monitoredFolders
            .Where(f => request.Data.MonitoredFolderId == null || f.Id == request.Data.MonitoredFolderId)
            .ToList();
        if (!monitoredFolders.Any())
        {
            throw Context.MessageFactory.CreateComponentException(this, "No monitored folder(s) found!");
        }

        foreach (var monitoredFolder in monitoredFolders)
        {
            // Cancellation is tried only when the folder is busy and the request asks for it.
            if (monitoredFolder.Status != null && request.Data.CancelCurrentSync)
            {
                if (_cancellationData
                    .TryRemove(monitoredFolder.Id, out var cancellationTokenSource))
                {
                    // The source has already been removed from _cancellationData, so it is
                    // cancelled and disposed exactly once here. WaitFor(true) blocks until Status
                    // becomes null, which lets the check below start the new sync.
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();

                    monitoredFolder.Watch(subject => subject.Status == null)
                        .WaitFor(true);

                    Logger.LogDebug(
                        "Current folder sync cancelled in order to execute '{synchronizationDescription}'. " +
                        "Folder: {monitoredFolderPath}",
                        synchronizationDescription,
                        monitoredFolder.Path);
                }
                else
                {
                    // With no token source the folder stays busy, so the else branch below also
                    // logs that it is already syncing.
                    Logger.LogError(
                        "Unable to start '{synchronizationDescription}'. " +
                        "Cancellation of current synchronization for folder failed. " +
                        "Folder: {monitoredFolderPath}",
                        synchronizationDescription,
                        monitoredFolder.Path);
                }
            }

            if (monitoredFolder.Status == null)
            {
                // The reason must be set before posting, since the preparation blocks receive the
                // folder object itself.
                monitoredFolder.SyncReason = (SyncReason)request.Data.Reason;

                if (monitoredFolder.Origin != AssetOrigin.LocalService)
                {
                    // SendAsync is not awaited, so this method can return before either block
                    // accepts or processes the folder. Only LocalService-origin folders go to the
                    // service block.
                    _userFolderSyncPreparationBlock
                        .SendAsync(monitoredFolder);
                }
                else
                {
                    _serviceFolderSyncPreparationBlock
                        .SendAsync(monitoredFolder);
                }

                Logger.LogDebug(
                    "'{synchronizationDescription}' started. " +
                    "Folder: {monitoredFolderPath}",
                    synchronizationDescription,
                    monitoredFolder.Path);
            }
            else
            {
                Logger.LogError(
                    "Unable to start '{synchronizationDescription}'. " +
                    "Folder is already in a sync process. " +
                    "Folder: {monitoredFolderPath}",
                    synchronizationDescription,
                    monitoredFolder.Path);
            }
        }

        // True is returned even when every matching folder was skipped as busy.
        return true;
    }
}
