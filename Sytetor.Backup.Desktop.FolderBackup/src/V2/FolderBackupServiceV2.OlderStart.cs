/*
 * Starts folder backup once an active installation is confirmed. It runs the policy folder sync,
 * loads the top-level internal policy folders that are not deleted, and then queues each non-cloud
 * monitored folder with no status for startup synchronization through a dataflow preparation
 * block. Along the way, file system monitoring is started for any policy folder that matches. A
 * separate entry point turns a synchronization-requested event into a custom synchronization
 * request.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using DbScopeExtensions = Sytetor.Backup.Desktop.Interoperability.Extensions.DbScopeExtensions;
using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Path = System.IO.Path;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        public async override Task<bool> StartAsync()
        {
            // The installation service is resolved from the scope only on the first call and
            // reused afterwards.
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

            IServiceResponse<bool> response =
                await _installationService.VerifyCurrentInstallationAsync(Context.MessageFactory.CreateServiceRequest(this));

            // A failed call and a successful call that reports no installation both return false
            // here, so nothing is synced, monitored or queued.
            if (!response.IsSuccessful || !response.Data)
            {
                Logger.LogDebug("Skipping manual synchronize. No active installation found!");

                return false;
            }

            response.ThrowIfFailedOrNot(true);

            // This is awaited before the repository query, so the query reads folders as they
            // stand after the policy sync.
            await PolicyFolderSync(true);

            IEnumerable<Folder> policyFolders = await _folderRepositoryFactory
                    .ScopeAsync(async repository =>
                        await repository.FindAllAsync(f => f.ManagedType == EntityManagedType.Internal && f.ParentId == null && f.DeletedAt == null));

            // Only folders whose origin is not Cloud and whose Status is null are taken, copied
            // into an array before the loop starts.
            MonitoredFolder[] pathsToMonitor = _monitoredFolders.Where(f => f.Origin != AssetOrigin.Cloud && f.Status == null).ToArray();

            foreach (MonitoredFolder monitoredUserFolder in pathsToMonitor)
            {
                // A folder on a drive that cannot be reached is skipped entirely: it is neither
                // monitored nor queued.
                if (!IsDriveAccessible(monitoredUserFolder.Path, out bool readOnlyDrive))
                {
                    Logger.LogDebug("Skipping processing of folder on inaccessible drive: {folderPath}", monitoredUserFolder.Path);

                    continue;
                }

                // Policy folders are matched by Id. A monitored folder with no matching policy
                // folder is still queued below, but no monitoring is started for it here.
                Folder? policyFolder =
                    policyFolders.FirstOrDefault(item => item.Id == monitoredUserFolder.Id);

                // The check keeps monitoring from being started twice for the same folder.
                if (policyFolder != null && !_fsMonitor.IsMonitoringFolder(policyFolder))
                {
                    _fsMonitor.StartMonitoringFolder(policyFolder);
                }

                monitoredUserFolder.SyncReason = SyncReason.Startup;

                // The task returned by SendAsync is not awaited, so the loop moves on without
                // waiting for the block to accept the folder.
                _userFolderSyncPreparationBlock.SendAsync(monitoredUserFolder);
            }

            // The result reflects the service's running flag, not how many folders were queued.
            return IsRunningInternal;
        }

        public async Task RequestSynchronizationAsync(SynchronizationRequestedEvent @event)
        {
            // The event data is wrapped in a service request and passed to custom synchronization,
            // which is awaited.
            await StartCustomSynchronizationAsync(Context.MessageFactory.CreateServiceRequest(@event.Data));
        }
    }
}
