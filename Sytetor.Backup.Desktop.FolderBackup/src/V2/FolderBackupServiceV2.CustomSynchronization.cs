/*
 * Starts an on-demand synchronization for one monitored folder, or for all of them when no folder
 * id is given. It first checks the quota, then verifies the installation and handles policy
 * folders. Next it builds a label from the sync reason and picks the folders. Each idle folder, or
 * one whose running sync could be cancelled, is posted to a dataflow preparation block chosen by
 * the folder's origin. The method does not wait for processing and returns true once all folders
 * have been dispatched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Comparers;
using static Sytetor.Backup.Desktop.Interoperability.Extensions.ObjectExtensions;
using DatabaseBackupTask = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask;
using IMessage = Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message.IMessage;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    private async Task<bool> ExecuteCustomSynchronizationAsync(IServiceRequest<SynchronizationRequest> request)
    {
        // With no quota, it returns before any state changes, so nothing is recorded in the repair
        // history.
        if (Context.Runtime.QuotaStatus == CloudServiceQuotaStatus.NoQuota)
        {
            Logger.LogDebug("No service quota available! Ignoring requested custom synchronization.");
            return false;
        }

        if (request.Data.MonitoredFolderId != null)
        {
            // A folder id that is already in _folderRepairHistory makes the request return false.
            // The stored value is always null, so only the presence of the key matters.
            if (_folderRepairHistory.TryGetValue(request.Data.MonitoredFolderId.Value, out _)) return false;

            _folderRepairHistory.AddOrUpdate(request.Data.MonitoredFolderId.Value,
                id => null,
                (id, oldDate) => null);
        }

        // The installation service is resolved from the service scope only on first use and then
        // cached in the field.
        _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

        var installationVerificationResponse = await _installationService
            .VerifyCurrentInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));

        // The response is checked before any folder is touched, so a failed verification throws
        // out of the method.
        installationVerificationResponse.ThrowIfFailedOrNot(true, "Invalid response!");

        await HandlePolicyFolders();

        // A null reason or an unlisted value throws ArgumentOutOfRangeException. For example,
        // RepairFiles yields "Repair Files Synchronization", which is used only in log messages.
        var synchronizationDescription = (request.Data.Reason ?? throw new ArgumentOutOfRangeException()) switch
        {
            SyncReason.Add => "Initial",
            SyncReason.Regular => "Regular",
            SyncReason.Archive => "Archive",
            SyncReason.RepairFolders => "Repair Folders",
            SyncReason.RepairFiles => "Repair Files",
            SyncReason.RepairFoldersAndFiles => "Repair Folders and Files",
            SyncReason.ServiceDiagnostics => "Service Diagnostics",
            _ => throw new ArgumentOutOfRangeException()
        } + " Synchronization";

        // With no folder id, every monitored folder is selected. With an id, only the folder whose
        // Id matches is kept, giving zero or one entries.
        var folders = _monitoredFolders
            .Where(f => request.Data.MonitoredFolderId is not { } || f.Id == request.Data.MonitoredFolderId).ToList();

        if (!folders.Any())
            throw Context.MessageFactory.CreateComponentException(this,
                "No monitored folder(s) found!");

        foreach (var monitoredFolder in folders)
        {
            //cancel if requested to cancel sync
            if (monitoredFolder.Status != null && request.Data.CancelCurrentSync)
            {
                // Removing the source from _cancellationData before cancelling means a second
                // cancel request for the same folder finds nothing and takes the error branch.
                if (_cancellationData.TryRemove(monitoredFolder.Id, out var cts))
                {
#pragma warning disable CA1849
                    cts.Cancel();

                    //if sync closure is called then cancellation source must be already removed.
                    //therefore, dispose shouldn't affect processing.
                    cts.Dispose();
#pragma warning restore CA1849

                    // This blocks until the running sync resets Status to null, so the check below
                    // sees the folder as idle and a new sync can start.
                    monitoredFolder.Watch(subject => subject.Status == null).WaitFor(true);

                    Logger.LogDebug(
                        "Current folder sync cancelled in order to execute '{synchronizationDescription}'. Folder: {monitoredFolderPath}",
                        synchronizationDescription,
                        monitoredFolder.Path);
                }
                else
                {
                    // With no cancellation source, Status stays non-null, so the "already in a
                    // sync process" error is logged as well.
                    Logger.LogError(
                        "Unable to start '{synchronizationDescription}'. Cancellation of current synchronization for folder failed. Folder: {monitoredFolderPath}",
                        synchronizationDescription,
                        monitoredFolder.Path);
                }
            }

            if (monitoredFolder.Status == null)
            {
                monitoredFolder.SyncReason = request.Data.Reason ?? throw new ArgumentOutOfRangeException();

                // Folders not of cloud origin go through the user preparation block, and cloud
                // folders go through the service block. The SendAsync task is discarded, so the
                // method doesn't wait for the block to accept the folder.
                if (monitoredFolder.Origin != AssetOrigin.Cloud)
                {
                    _ = _userFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                }
                else
                {
                    _ = _serviceFolderSyncPreparationBlock.SendAsync(monitoredFolder);
                }

                Logger.LogDebug("'{synchronizationDescription}' started. Folder: {monitoredFolderPath}",
                    synchronizationDescription,
                    monitoredFolder.Path);
            }
            else
            {
                Logger.LogError(
                    "Unable to start '{synchronizationDescription}'. Folder is already in a sync process. Folder: {monitoredFolderPath}",
                    synchronizationDescription,
                    monitoredFolder.Path);
            }
        }

        // True is returned even when every selected folder was skipped because it was busy.
        return true;
    }
}
