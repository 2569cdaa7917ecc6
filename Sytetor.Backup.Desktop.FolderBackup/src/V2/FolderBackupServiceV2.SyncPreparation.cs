using System.Collections.Concurrent;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

/// <summary>
/// Provides default implementation of folder backup service.
/// There can be one instance of this on consuming application.
/// It is responsibility of the consuming application to flow injected instances to required components.
/// </summary>
public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
	/// <summary>
	/// Returns null whenever the folder is skipped, cancellation is requested or preparation fails.
	/// Otherwise it returns an input holding the discovered entries and a linked token.
	/// </summary>
	private async Task<FolderSyncInputV2?> PrepareForSynchronizationAsync(MonitoredFolder monitoredFolder)
	{
        // A stopped service still prepares the folder while the application is terminating.
        if(monitoredFolder is null 
			|| CancellationTokenSource.IsCancellationRequested
			|| IsStopped() && Context.Runtime.Application.Status != ApplicationStatus.Terminating)
            return null;

        if(monitoredFolder.Status != null)
		{
            // Skip sync if folder is in error state - requires manual retry via retry method
            if (monitoredFolder.Status.SyncStatus == "Cloud Processing Error")
            {
                Logger.LogWarning("Skipping sync for folder in cloud processing error state. FolderId: {FolderId}, Path: {Path}. Use retry method to clear error.", 
                    monitoredFolder.Id, monitoredFolder.Path);
                return null;
            }
            {
                Logger.LogDebug("Skipping already inprogress backup of folder: {monitoredFolderName}", monitoredFolder.Name);
                return null;
            }
		}

		// The folder we are about to sync is both a monitoring root and currently missing on disk.
		// In this case discovery evaluates root.ManagedEntryType as Directory, the "entry exists as a link" check fails,
		// and effectiveEntryTypeInInput returns Directory, whose eval branch calls Delete on a folder that is actually a
		// monitoring root - cascading into a deletion of every tracked child. Skip this synchronization cycle.
		if (!Directory.Exists(monitoredFolder.Path))
		{
			Logger.LogWarning("Skipping synchronization of monitored root this cycle: the root folder is not accessible. Deletion cascade suppressed. Folder: {monitoredFolderName}-{monitoredFolderPath}",
				monitoredFolder.Name, monitoredFolder.Path);
			return null;
		}

        var applicationCancellationTokenSource = _cancellationData.GetOrAdd(monitoredFolder.Id, new CancellationTokenSource());

		// A cancelled service-level source is replaced so a new cycle never starts already
		// cancelled.
		if (CancellationTokenSource == null || CancellationTokenSource.IsCancellationRequested || CancellationTokenSource.Token.IsCancellationRequested)
		{
			CancellationTokenSource?.Dispose();
			CancellationTokenSource = new CancellationTokenSource();
		}

		// The token is cancelled when either the service-wide source or this folder's source is
		// cancelled. The input owns the linked source, so disposing the input releases its hold on
		// both.
		var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token, applicationCancellationTokenSource.Token);

		var input = new FolderSyncInputV2()
		{
			Folder = monitoredFolder,
			CancellationToken = linkedCancellationToken.Token,
			CancellationTokenSource = linkedCancellationToken
		};

        try
		{
            _folderRepairHistory.TryRemove(input.Folder.Id, out _);

            // A non-null Status makes later calls skip this folder at the status check above. This
            // is why the catch block and the cancelled returns reset it to null. It is set before
            // the proceed signal, so a folder still waiting there is already marked in progress.
            input.Folder.Status = new FolderSynchronizationStatusInfo()
			{
				SyncStatus = "Discovering"
			};

            await WaitForProceedSignalAsync($"Preparation of regular synchronization of folder: {monitoredFolder.Path}", input.CancellationToken);

			Logger.LogDebug("Preparing folder for synchronization: {folderPath}", input.Folder.Path);

            var folder = await _folderRepo.GetAsync(input.Folder.Id);

            var requestDataForScan = _fileSystemDiscoveryService.Context.MessageFactory.CreateDiscoveryRequestData(
                location: folder,
                entryType: null,
                managedEntryType: null,
                nameFilter: null,
                fileExtensionFilter: null,
                sizeFilter: null,
                pathFilter: null,
                monitoringStatus: null,
                synchronizationStatus: null,
                persistencyStatus: null,
                includeSubEntries: true,
                discoverySource: FileSystemEntryDiscoverySource.Physical,
                retrieveDiscoveryResultsAs: IndexAccessType.ByInstance);

            requestDataForScan.DiscoveryResultProcessor = (items) =>
			{
            };

			var request = Context.MessageFactory.CreateServiceRequest(this, requestDataForScan, linkedCancellationToken.Token);

			var newDiscoveryStartDate = DateTime.Now;

			var response = await _fileSystemDiscoveryService.DiscoverFileSystemEntriesAsync(request);

			var newDiscoveryEndDate = DateTime.Now;
			// A null response is treated as an empty folder.
			input.Entries = (response.Data ?? Array.Empty<FileSystemEntryDescriptor>()).ToList();
            input.Folder.SetEntries(input.Entries);

			Logger.LogDebug("Discovery of folder '{folderPath}' took {timeSpan} ", folder.Path, newDiscoveryEndDate - newDiscoveryStartDate);

			if (CancellationTokenSource.IsCancellationRequested)
			{
				input.Folder.Status = null;
				linkedCancellationToken.Dispose();
				return null;
			}

			// The folder count covers only existing files, while the status count also adds
			// new files. For example, 5 existing and 3 new files give 5 and 8.
			input.Folder.TotalFileCount = input.Entries.Count(entry => entry.ManagedEntryType == FileSystemEntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.Existing);
			input.Folder.Status.TotalFileCount = input.Folder.TotalFileCount + input.Entries.Count(entry => entry.ManagedEntryType == FileSystemEntryType.File && entry.SynchStatus == FileSystemEntryDiscoveryStatus.New);

			if (CancellationTokenSource.IsCancellationRequested)
			{
				input.Folder.Status = null;
				linkedCancellationToken.Dispose();
				return null;
			}

			input.Folder.Status.SyncStatus = "Waiting For Sync";

			await CalculateMonitoredFolderPropertiesAsync(input.Folder, input.CancellationToken);

			if (CancellationTokenSource.IsCancellationRequested)
			{
				input.Folder.Status = null;
				linkedCancellationToken.Dispose();
				return null;
			}

			Context.Runtime.CollectGarbage(input.Entries.Count() > -1, true);

            return input;
        }
		catch (Exception e)
		{
			if (input.Folder.SyncReason is SyncReason.RepairFolders or SyncReason.RepairFoldersAndFiles)
				_folderRepairHistory.TryRemove(input.Folder.Id, out _);

			// Every field set during preparation is cleared, so a failed attempt does not leave
			// the folder looking in progress.
			input.Folder.Status = null;

            input.Folder.SyncReason = null;

            input.Folder.ClearEntries();
            input.Entries = null;
            input.CancellationToken = default;

			await input.DisposeAsync();

            Logger.LogError(e, "Error during preparation!");
			return null;
        }
    }

    #region Utility
    private async Task SyncMonitoredFolderLastModifyDate(MonitoredFolder monitoredFolder)
    {
        var folder = await _folderRepo.GetAsync(monitoredFolder.Id);

        var directoryInfo = new DirectoryInfo(monitoredFolder.Path);
        var currentAccessTime = directoryInfo.LastWriteTime;
        // The later of the stored time and the on-disk write time wins. The repository value takes
        // precedence over the in-memory one. For example, a stored 10:00 against a disk time of
        // 09:00 keeps 10:00.
        var lastAccessTime = (folder?.LastModifiedAt ?? monitoredFolder.LastModifiedAt ?? DateTime.MinValue) > currentAccessTime
                                    ? (folder?.LastModifiedAt ?? monitoredFolder.LastModifiedAt)!.Value
                                    : currentAccessTime;

        // The in-memory value only ever moves forward.
        if (monitoredFolder.LastModifiedAt == null || monitoredFolder.LastModifiedAt < lastAccessTime)
                monitoredFolder.LastModifiedAt = lastAccessTime;

        // A folder the repository no longer holds keeps only the in-memory value.
        if (folder is null) return;

        folder.LastModifiedAt = monitoredFolder.LastModifiedAt;

        await _folderRepo.UpdateAsync(folder);
    }
    #endregion
}
