/*
 * Handles cancelling running folder synchronizations and collecting a folder's child entries.
 * Cancellation goes through tokenSourceDictionary, which is keyed by monitored folder. The
 * rule-level cancel picks either every key or the keys matching one id. It then calls the
 * per-folder cancel for each, which cancels and disposes that folder's token source.
 * CanContinueSynchronization lets a running sync check whether to stop. AddAllExistingChildren
 * loads the folder and file entries under a folder, and SetFolderChildrenEntriesToMonitored
 * reassigns such entries to that folder and reclassifies them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using DataAccessModel = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FileSystemModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using FileSystemExtensions = Sytetor.Backup.Desktop.Interoperability.Extensions.FileSystemExtensions;
using Task = System.Threading.Tasks.Task;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        /// <summary>
        /// Returns top-level monitored folders: type MonitoredFolder, no parent, not under another
        /// monitored folder, and not soft-deleted. ToList runs the query before the result is
        /// returned.
        /// </summary>
        private async Task<IEnumerable<DataAccessModel.Folder>> GetMonitoredUserFolders(IRepository<DataAccessModel.Folder, long> repository)
        {
            return (await repository
                        .QueryLazyAsync(f => f.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredFolder &&
                                             f.ParentId == null && f.MonitoredFolderId == null && f.DeletedAt == null))
                .ToList();
        }
        
        /// <summary>
        /// Filters only on ParentId being null, so it returns every parentless folder whatever its
        /// managed type or deletion mark.
        /// </summary>
        private async Task<IEnumerable<DataAccessModel.Folder>> GetMonitoredRootFolders(IRepository<DataAccessModel.Folder, long> repository)
        {
            return (await repository
                        .QueryLazyAsync(f => f.ParentId == null))
                .ToList();
        }

        /// <summary>
        /// An empty stopReason means the sync may continue; any other value is the reason it must
        /// stop.
        /// </summary>
        private bool CanContinueSynchronization(FolderSyncInputV2 input, CancellationTokenSource? linkedCancellationToken,
                out string stopReason, bool logSynCancel = true)
        {
            stopReason = string.Empty;

            if (input.Folder.Status == null)
            {
                stopReason = "Folder status was reset";
            }

            // A null token source counts as cancelled because of the ?? true. Since this check
            // runs second, its reason overwrites the status reason when both apply.
            if (linkedCancellationToken?.IsCancellationRequested ?? true)
            {
                stopReason = "Cancellation was requested";
            }

            if (stopReason != string.Empty && logSynCancel)
            {
                Logger.LogDebug("Stopping synchronization of monitored folder: {monitoredFolder}, Case: {stopReason}",
                    input?.Folder?.Path, stopReason);
            }

            return stopReason == string.Empty;
        }

        public Task<bool> CancelRunningFolderSynchronization(IServiceRequest<long> request)
        {
            // The dictionary is keyed by folder objects, so the key is found by matching Id first.
            // If no folder matches, nothing is cancelled and true is still returned.
            var monitoredFolder = tokenSourceDictionary.Keys.FirstOrDefault(f => f.Id == request.Data);

            if (monitoredFolder != null && tokenSourceDictionary.TryGetValue(monitoredFolder, out var cancellationTokenSource))
            {
                cancellationTokenSource.SafeCancelAndDispose();
            }
            
            return Task.FromResult(true);
        }

        public Task<bool> CancelRunningRuleSynchronizationsV2(IServiceRequest<SynchronizationRequest> request)
        {
            IEnumerable<MonitoredFolder> monitoredFolders;
            // A null MonitoredFolderId means every tracked folder is cancelled.
            if (request.Data.MonitoredFolderId == null)
            {
                monitoredFolders = tokenSourceDictionary.Keys;
            }
            else
            {
                monitoredFolders = tokenSourceDictionary.Keys.Where(f => f.Id == request.Data.MonitoredFolderId);
            }

            foreach (var monitoredFolder in monitoredFolders)
            {
                CancelRunningFolderSynchronization(new ServiceRequest<long>(monitoredFolder.Id));
            }

            return Task.FromResult(true);
        }

        private void SetFolderChildrenEntriesToMonitored(DataAccessModel.Folder folder, IEnumerable<DataAccessModel.ManagedFileSystemEntry> entries)
        {
            // Selects folders other than the given folder itself, and files already marked Backup
            // or Ignored. Other files keep their current state.
            foreach (var entry in entries.Where(f =>
                         (f.Type == FileSystemModel.FileSystemEntry.FileSystemEntryType.Folder &&
                          f.Id != folder.Id)
                         || (f.Type == FileSystemModel.FileSystemEntry.FileSystemEntryType.File
                             && f.ManagedType is FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup or FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored)))
            {
                entry.MonitoredFolderId = folder.Id;
                // Files are rechecked with IsIgnoredFile, so a Backup file can become Ignored or
                // the other way round. Folders always become MonitoredChild.
                entry.ManagedType = entry.Type == FileSystemModel.FileSystemEntry.FileSystemEntryType.File
                    ? FileSystemExtensions.IsIgnoredFile(entry.Path, false, true, false)
                        ? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored
                        : FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Backup
                    : FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;
                // Ignored entries get ExcludedByConfiguration; Backup files and MonitoredChild
                // folders get Synchronized.
                entry.MonitoringStatus = entry.ManagedType == FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryType.Ignored
                    ? FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                    : FileSystemModel.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Synchronized;
            }
        }
            
        private async Task<IEnumerable<DataAccessModel.ManagedFileSystemEntry>> AddAllExistingChildren(DataAccessModel.Folder folder)
        {
            // The trailing separator keeps sibling paths out of the match. For example, a path of
            // C:\Data gives the pattern C:\Data\%, which matches C:\Data\a.txt but not
            // C:\Data2\b.txt.
            var rootFolderPathAsQueryValue = Path.Join(folder.Path, Path.DirectorySeparatorChar.ToString()) + "%";
            // The folder query also matches entry.Id == folder.Id, so the folder itself is part of
            // the result.
            var folders = await _folderRepositoryFactory.ScopeAsync(async repository => 
                (await repository
                    .QueryLazyAsync(entry => entry.MonitoredFolderId == folder.Id || entry.Id == folder.Id || EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue)))
                .ToList());

            var files = await _fileRepositoryFactory.ScopeAsync(async repository => 
                (await repository
                    .QueryLazyAsync(entry => entry.MonitoredFolderId == folder.Id || EF.Functions.Like(entry.Path, rootFolderPathAsQueryValue)))
                .ToList());

            // Union combines both lists and drops entries that compare equal, so an entry matched
            // by both conditions appears once.
            var result = files.Cast<DataAccessModel.ManagedFileSystemEntry>().Union(folders);

            return result;
        }
    }
}
