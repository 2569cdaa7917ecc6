/*
 * Handles synchronization requests for the folder backup service. An event's data is wrapped in a
 * service request and passed to custom synchronization. At start-up the current installation is
 * verified and the policy folder sync runs. Then each locally originated monitored folder with no
 * status is matched by id to an active monitored root from the repository. Folders on reachable
 * drives that exist both in the repository and on disk get monitoring ensured and are queued for
 * preparation; the rest are skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using Autofac;

using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;
public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService {
	/// <summary>
	/// Forwards the event's data unchanged as the payload of a new service request created for this
	/// service.
	/// </summary>
	public async Task OnSynchronizationRequested(SynchronizationRequestedEvent @event) {
		await this.StartCustomSynchronizationAsync(
			this.Context.MessageFactory.CreateServiceRequest(this, @event.Data));
	}
	
	public async Task<bool> OnStartUpSynchronizationRequested() {
		// Resolved from the service scope on the first start-up request and reused on later calls.
		this._installationService ??=
			this.Context.Services.ServiceScope.Resolve<IInstallationService>();
		
		var installationResponse =
			await this._installationService.VerifyCurrentInstallationAsync(
				this.Context.MessageFactory.CreateServiceRequest(this));
		
		// A failed check and a false result both mean no active installation, so the method
		// returns false without syncing anything.
		if (installationResponse.IsSuccessful is false 
			|| installationResponse.Data is false) 
		{
			this.Logger.LogDebug(
				"Skipping manual synchronize. " +
				"No active installation found!");
			return false;
		}
		
		installationResponse.ThrowIfFailedOrNot(true, 
			"Invalid response!");
		
		await this.PolicyFolderSync(true);
		
		// ToList materializes the lazy query, so each lookup in the loop searches an in-memory
		// list.
		var folders = await this._folderRepositoryFactory.ScopeAsync(
        async repository => (await repository.QueryLazyAsync(
                        FolderPredicates.IsActiveMonitoredRoot)).ToList());
		
		foreach (var monitoredUserFolder in this._monitoredFolders.Where(f => 
					f.Origin is not AssetOrigin.Cloud 
					&& f.Status is null)) {
			var folder = folders.FirstOrDefault(item => item.Id == monitoredUserFolder.Id);
			// A folder on an unreachable drive has its watcher stopped, if one is active, and is
			// not queued.
			if (this.IsDriveAccessible(monitoredUserFolder.Path, out var exception) is false) {
				if (folder != null && this._fsMonitor.IsWatched(folder)) {
					this._fsMonitor.StopMonitoringFolder(folder);
				}

				this.Logger.LogDebug(
				   "Skipping processing of folder on inaccessible drive: {folderPath}",
				   monitoredUserFolder.Path);
				
				continue;
			}
			
			if (folder != null && Directory.Exists(folder.Path)) {
				if (this._fsMonitor.IsMonitoringFolder(folder) is not true)
					this._fsMonitor.StartMonitoringFolder(folder);

				monitoredUserFolder.SyncReason = SyncReason.Normal;
				// SendAsync is not awaited, so the method can return while queued folders still
				// wait to be accepted and synchronized.
				this._userFolderSyncPreparationBlock.SendAsync(monitoredUserFolder);
				continue;
			}
			
			// NOTE: consider removing it from the monitoring list
			this.Logger.LogDebug(
				"Skipping processing of non-existing folder: {folderPath}. " +
				"Consider removing it from the monitoring list!",
				monitoredUserFolder.Path);
		}
		
		// as a convenient-facing symbiotic relationship(condition),
		// return running status immediately (before synchronization)
		return this.IsRunningInternal;
	}
}
