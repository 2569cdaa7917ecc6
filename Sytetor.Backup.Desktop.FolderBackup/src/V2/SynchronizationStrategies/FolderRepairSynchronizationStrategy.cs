/*
 * Repairs the local folder records of one backed-up root folder by walking its tree of entry
 * descriptors depth first. SynchronizeAsync finds the descriptor whose managed id equals the root
 * folder id and passes it to SynchronizeFolderAsync. For each folder, that method reloads the row,
 * merges rows that share its path, derives monitoring fields from the parent, then deletes,
 * expands or re-adds the folder through the folder manager before recursing into sub-folder
 * descriptors. Duplicate rows are ranked by their cloud counterparts, and the losers are folded
 * into the winner with raw SQL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using FileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType;
using FilesystemEntryRelationship = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship;
using ManagedFileSystemEntryMonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using ManagedFileSystemEntryType = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryType;

namespace Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies
{
    public class FolderRepairSynchronizationStrategy :

        ComponentBase<IFolderBackupContext>,
        IFolderRepairSynchronizationStrategy
    {
        /// <summary>
        /// Cloud status ids compared against CloudFolder.StatusId. The active id decides whether a
        /// locally missing folder is deleted and ranks duplicates first; the deleted id is the next
        /// rank in duplicate resolution.
        /// </summary>
        private const int ActiveCloudStatusId = 2;
        private const int DeletedCloudStatusId = 5;

        /// <summary>
        /// Each call yields a new repository. Every method that calls it disposes its own instance,
        /// so repositories are never shared between visits.
        /// </summary>
        private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
        private readonly IFolderManagerV2 _folderManager;
        /// <summary>
        /// Maps a surviving folder id to the ids merged into it by FixParentIds. A later merge into
        /// the same survivor replaces the earlier array rather than appending to it.
        /// </summary>
        private readonly ConcurrentDictionary<long, long[]> _localDataFixDictionary = new ConcurrentDictionary<long, long[]>();

        /// <summary>
        /// Creates a new instance of <see cref="FolderRepairSynchronizationStrategy"/>
        /// </summary>
        /// <param name="lifetimeScope">Structure that handles scoped component dependencies from service scope</param>
        /// <param name="folderRepositoryFactory">Repository factory responsible from folders</param>
        /// <param name="folderManager">Folder management service</param>
        public FolderRepairSynchronizationStrategy(ILifetimeScope lifetimeScope,
            Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
            IFolderManagerV2 folderManager) : base(lifetimeScope)
        {
            _folderRepositoryFactory = folderRepositoryFactory;
            _folderManager = folderManager;
        }

        /// <summary>
        /// The strategy applies only to the two repair sync reasons; the answer is computed
        /// synchronously and wrapped in a completed task.
        /// </summary>
        public Task<bool> IsSynchronizationNeededAsync(FolderSyncInputV2 subject)
        {
            return Task.FromResult(subject.Folder.SyncReason == SyncReason.RepairFolders ||
                                   subject.Folder.SyncReason == SyncReason.RepairFoldersAndFiles);
        }

        /// <summary>
        /// Returns true whenever the walk finishes, including after cancellation or a stop, which
        /// are only logged as warnings; false comes only from an exception escaping the walk. If no
        /// entry matches the root folder id, the descriptor is null, and the resulting exception
        /// also yields false.
        /// </summary>
        public async Task<bool> SynchronizeAsync(FolderSyncInputV2 subject)
        {
            var folderDescriptor = subject.Entries.FirstOrDefault(entry => entry.ManagedEntryId == subject.Folder.Id);

            // Resets the progress counter before the walk starts.
            subject.Folder.Status.CurrentFile = 0;
            try
            {
                // Cleared per run so the map only holds merges made during this synchronization.
                _localDataFixDictionary.Clear();
                await SynchronizeFolderAsync(subject, folderDescriptor);

                if (subject.CancellationToken.IsCancellationRequested)
                {
                    Logger.LogWarning("Folder synchronization cancelled. Cancellation requested. Folder: {folderName}",
                        subject.Folder.Name);
                }
                else if (IsStopped())
                {
                    Logger.LogWarning("Folder synchronization cancelled. App is stopped. Folder: {folderName}",
                        subject.Folder.Name);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Folder synchronization cancelled. Exception occurred. Folder: {BackupFolderName}",
                    subject.Folder.Name);
                return false;
            }
        }

        private async Task SynchronizeFolderAsync(FolderSyncInputV2 subject,
            FileSystemEntryDescriptor folderDescriptor)
        {
            // Runs at the start of every visit, including each recursive call for a sub-folder.
            Context.Runtime.CollectGarbage(true, true);

            // A descriptor with no physical entry, no managed entry, a type that is neither file
            // nor folder and a default id gives nothing to look up, so it is trimmed and skipped.
            if (folderDescriptor.PhysicalEntry == null &&
                folderDescriptor.ManagedEntry == null &&
                folderDescriptor.ManagedEntryType != FileSystemEntryType.File &&
                folderDescriptor.ManagedEntryType != FileSystemEntryType.Folder &&
                folderDescriptor.ManagedEntryId == default)
            {
                Logger.LogWarning("Corrupted folder descriptor! Path: {path}",
                    folderDescriptor.EntryPath ?? string.Empty);
                folderDescriptor.Trim();
                return;
            }

            var cancellationToken = subject.CancellationToken;
            if (cancellationToken.IsCancellationRequested || IsStopped()) return;

            // Disposed when this visit returns, which is after all its sub-folders have been
            // visited, so one repository stays open for each level of the current path.
            await using var folderRepository = _folderRepositoryFactory();

            var folder = await folderRepository.GetAsync(folderDescriptor.ManagedEntryId);
            // The physical entry is replaced with a directory for the stored path regardless of
            // what the descriptor held before.
            folderDescriptor.PhysicalEntry = new DirectoryInfo(folder.Path);

            // May return a different row, namely the survivor of a duplicate merge, or null when
            // no survivor could be chosen.
            folder = await CheckAndRepairLocalDataAsync(folder, subject.CancellationToken);

            // Its Exists value is used by the restore check below, with Directory.Exists as the
            // fallback when it is null.
            var folderFileSystemEntry = folderDescriptor.PhysicalEntry ??
                                        folder.GetPhysicalFileSystemEntry();

            // Waits until the context lets work proceed, honouring the token. The same wait is
            // repeated after the folder is processed and again before its children are walked.
            await WaitForProceedSignalAsync($"{subject.Folder.SyncReason} synchronization. Current folder: {folder}",
                subject.CancellationToken);

            // Only non-root folders take their monitoring and ownership fields from the parent.
            // The parent comes from the descriptor when its managed entry is a Folder; otherwise
            // it is loaded by id, with -1 used when there is no parent descriptor.
            if (folder.Id != subject.Folder.Id) // root folder
            {
                var parent = (folderDescriptor.Parent?.ManagedEntry as Folder) ??
                             await folderRepository.GetAsync(folderDescriptor.Parent?.ManagedEntryId ?? -1L);

                // A folder not marked NotMonitored inherits the parent's status, while an excluded
                // folder keeps its exclusion even under a monitored parent.
                if (folder.MonitoringStatus != ManagedFileSystemEntryMonitoringStatus.NotMonitored &&
                    folder.MonitoringStatus != ManagedFileSystemEntryMonitoringStatus.NotMonitored &&
                    parent != null)
                {
                    folder.MonitoringStatus = parent.MonitoringStatus;
                }

                // Monitored maps to MonitoredChild and every other status maps to Ignored, and the
                // row is tied to the root folder being repaired.
                folder.ManagedType = folder.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored
                    ? ManagedFileSystemEntryType.MonitoredChild
                    : ManagedFileSystemEntryType.Ignored;
                folder.MonitoredFolderId = subject.Folder.Id;
                folder.ParentId = parent?.Id;
            }

            // A monitored child whose directory exists on disk but whose row carries a deletion
            // time is treated as New. This sends it to the expand-or-add branch below instead of
            // the delete branch.
            if (folder.MonitoringStatus == ManagedFileSystemEntryMonitoringStatus.Monitored &&
                folder.ManagedType == ManagedFileSystemEntryType.MonitoredChild &&
                (folderFileSystemEntry?.Exists ?? Directory.Exists(folder.Path)) &&
                folder.DeletedAt != null)
            {
                folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.New;
            }
            else if (!string.IsNullOrWhiteSpace(Context.Runtime.OrganizationWorkspacePath) &&
                     folder.Path.HasRelationTo(Context.Runtime.OrganizationWorkspacePath,
                         out var folderRelationship))
            {
                // A folder that is the organization workspace directory, or lies inside it, is
                // forced to Ignored and NotMonitored. Rows that are deleted, or that were never
                // synchronized and have no cloud id, are only logged. Others are marked Deleted on
                // the descriptor, but the NotMonitored check below still skips them, so the mark
                // only shows in that log entry.
                if (folderRelationship == FilesystemEntryRelationship.Self ||
                    folderRelationship == FilesystemEntryRelationship.Child ||
                    folderRelationship == FilesystemEntryRelationship.Child)
                {
                    folder.ManagedType = ManagedFileSystemEntryType.Ignored;
                    folder.MonitoringStatus =
                        ManagedFileSystemEntryMonitoringStatus.NotMonitored;

                    if (folder.DeletedAt != null || (folder.SynchedAt == null && folder.CloudId == null))
                    {
                        Logger.LogDebug(
                            folderRelationship == FilesystemEntryRelationship.Self
                                ? "Ignoring folder: '{folder}', Case: It is the root workspace directory of {organizationName} apps!"
                                : "Ignoring folder: '{folder}', Case: Located in the root workspace directory of {organizationName} apps!",
                            folder,
                            Context.Runtime.Configuration.OrganizationName);
                    }
                    else
                    {
                        folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
                        Logger.LogDebug(
                            folderRelationship == FilesystemEntryRelationship.Self
                                ? "Delete suggested folder: '{folder}', Case: It is the root workspace directory of {organizationName} apps!"
                                : "Delete suggested folder: '{folder}', Case: Located in the root workspace directory of {organizationName} apps!",
                            folder,
                            Context.Runtime.Configuration.OrganizationName);
                    }
                }
            }

            // Ending the visit here also means none of this folder's sub-folders are visited.
            if (folder.MonitoringStatus != ManagedFileSystemEntryMonitoringStatus.Monitored)
            {
                Logger.LogDebug(
                    "Skipping not monitored folder: '{BackupFolder}'. Considered as: {folderDescriptorSynchStatus}",
                    folder, folderDescriptor.SynchStatus);
                folderDescriptor.Trim();
                return;
            }
            else if (folderDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Deleted)
            {
                Logger.LogDebug("Deleting folder: '{folder}'", folder);
                // The flag is true unless the parent descriptor was itself marked Deleted. The
                // property pattern is also true when Parent is null, as it is for the root.
                await _folderManager.DeleteAsync(
                    folder,
                    folderDescriptor.Parent is not { SynchStatus: FileSystemEntryDiscoveryStatus.Deleted },
                    subject.CancellationToken);
                folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
                folderDescriptor.Trim();
                return;
            }
            else
            {
                // Kept for the log message, because EnsureFolderAsync below may return null.
                var originalFolder = folder;

                // A folder missing on disk whose cloud counterpart has the active status is
                // deleted through the folder manager instead of being re-added. EnsureFolderAsync
                // is called here and again below for such folders.
                if (!folder.Exists())
                {
                    var cloudFolder = (await _folderManager.EnsureFolderAsync(folder))?.CloudFolder;
                    if (cloudFolder?.StatusId == ActiveCloudStatusId)
                    {
                        Logger.LogDebug(
                            "Deleting locally non-existing but remotely active folder: '{folder}'.", folder);
                        await _folderManager.DeleteAsync(
                            folder,
                            folderDescriptor.Parent is not
                                { SynchStatus: FileSystemEntryDiscoveryStatus.Deleted },
                            subject.CancellationToken);
                        folderDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;
                        folderDescriptor.Trim();
                        return;
                    }
                }

                folder = await _folderManager.EnsureFolderAsync(folder);
                if (folder == null)
                {
                    Logger.LogDebug("Skipping ensure-failed folder: '{originalFolder}'.", originalFolder);
                    folderDescriptor.Trim();
                    return;
                }

                // A New folder is expanded when a deleted, top-level row with the same path
                // exists, meaning it has neither a parent nor a monitored folder. Every other case
                // is re-added with Discovery recorded as the change source.
                if (folderDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.New && await folderRepository
                        .FirstOrDefaultAsync(
                            item => item.Path == folder.Path &&
                                    item.DeletedAt != null &&
                                    item.ParentId == null &&
                                    item.MonitoredFolderId == null) != null)
                {
                    Logger.LogDebug("Expanding folder: '{folder}'", folder);
                    folder = await _folderManager.ExpandAsync(folder);
                }
                else
                {
                    folder.ChangeDetectedBy = FilesystemChangeDetectionSource.Discovery;
                    folder = await _folderManager.AddAsync(folder, subject.CancellationToken);
                }
            }

            await WaitForProceedSignalAsync($"{subject.Folder.SyncReason} synchronization. Current folder: {folder}",
                subject.CancellationToken);

            // Checked again after the manager calls, which may take long enough for a stop or
            // cancellation to arrive.
            if (cancellationToken.IsCancellationRequested || IsStopped()) return;

            // Children are only walked once the folder has a cloud id, since they are attached
            // beneath it. Only sub-folders are walked: a file's id names no folder row, so a file
            // looked up as a folder stopped the repair.
            if (folder?.CloudId != null)
            {
                await WaitForProceedSignalAsync(
                    $"{subject.Folder.SyncReason} synchronization. Current folder: {folder}",
                    subject.CancellationToken);

                if (cancellationToken.IsCancellationRequested || IsStopped()) return;

                // The filter is lazy and rescans all of subject.Entries once per visited folder.
                // Recursion depth equals the depth of the folder tree.
                var children = subject.Entries.Where(e => e.Parent == folderDescriptor &&
                                                          e.ManagedEntryType == FileSystemEntryType.Folder);

                foreach (var child in children)
                {
                    cancellationToken = subject.CancellationToken;
                    // Stops walking siblings as soon as cancellation or a stop is seen; deeper
                    // visits return at their own checks.
                    if (cancellationToken.IsCancellationRequested || IsStopped()) break;
                    await SynchronizeFolderAsync(subject, child);
                }
            }

            Logger.LogDebug("Processing of folder completed: '{folder}'", folder);
            folderDescriptor.Trim();
        }

        /// <summary>
        /// Loads every row with the same path as the given folder. With zero or one row the input
        /// is returned unchanged. With more, each row is paired with its cloud folder, the pairs
        /// are reduced to one winner, and the other rows are merged into it through FixParentIds.
        /// The method returns null when no winner emerges.
        /// </summary>
        private async Task<Folder?> CheckAndRepairLocalDataAsync(Folder folder,
            CancellationToken cancellationToken = default)
        {
            var theCorrectFolder = folder;

            var folderRepository = _folderRepositoryFactory();
            try
            {
                // The rows are materialized so they can be enumerated again later when picking the
                // rows to merge away.
                var folders = (await _folderRepositoryFactory.ScopeAsync(async repository =>
                    (await folderRepository.QueryLazyAsync(item => item.Path == folder.Path)).ToList())).ToList();

                if (folders.Count <= 1)
                {
                    return theCorrectFolder;
                }

                Logger.LogWarning("Duplication detected for local folder: {folderPath}", folder.Path);

                // Fetches each row's cloud folder by blocking on the async call and caches it on
                // the row. A failed fetch yields details with a null cloud folder and the
                // exception kept, so one failing row does not abort resolution. Because Select is
                // lazy, fetches happen as Aggregate pulls each item.
                IEnumerable<FolderDetails> FetchFolderDetails(IEnumerable<Folder> folders)
                {
                    return folders.Select(item =>
                    {
                        try
                        {
                            var _ = item.CloudFolder ??= _folderManager
                                .GetCloudFolderAsync(item).ConfigureAwait(false).GetAwaiter().GetResult();
                            return new FolderDetails { Folder = item, CloudFolder = item.CloudFolder };
                        }
                        catch (Exception e)
                        {
                            return new FolderDetails { Folder = item, CloudFolder = null, CloudFolderException = e };
                        }
                    });
                }

                // Ranks two candidates by rules applied in order: only one cloud path equals the
                // local path, only one is active, only one has the deleted status, newer
                // UpdatedAt, then newer CreatedAt. Comparisons involving a null value are false,
                // so a missing date never wins. Returns null when all rules tie. Example: first
                // active and second deleted gives first by the second rule.
                FolderDetails ResolveFolderDetails(FolderDetails first, FolderDetails second)
                {
                    if (first.CloudFolder?.Path == folder.Path)
                    {
                        if (second.CloudFolder?.Path != folder.Path) return first;
                    }
                    if (second.CloudFolder?.Path == folder.Path)
                    {
                        if (first.CloudFolder?.Path != folder.Path) return second;
                    }
                    
                    if (first.CloudFolder?.StatusId == ActiveCloudStatusId &&
                        second.CloudFolder?.StatusId != ActiveCloudStatusId)
                    {
                        return first;
                    }
                    
                    if (second.CloudFolder?.StatusId == ActiveCloudStatusId &&
                        first.CloudFolder?.StatusId != ActiveCloudStatusId)
                    {
                        return second;
                    }
                    
                    if (first.CloudFolder?.StatusId == DeletedCloudStatusId &&
                        second.CloudFolder?.StatusId != DeletedCloudStatusId)
                    {
                        return first;
                    }
                    
                    if (second.CloudFolder?.StatusId == DeletedCloudStatusId &&
                        first.CloudFolder?.StatusId != DeletedCloudStatusId)
                    {
                        return second;
                    }
                    
                    if (first.CloudFolder?.UpdatedAt > second.CloudFolder?.UpdatedAt) return first;
                    if (second.CloudFolder?.UpdatedAt > first.CloudFolder?.UpdatedAt) return second;
                    
                    if (first.CloudFolder?.CreatedAt > second.CloudFolder?.CreatedAt) return first;
                    if (second.CloudFolder?.CreatedAt > first.CloudFolder?.CreatedAt) return second;

                    return null;
                }

                // Folds from the left, so for rows A, B and C it settles A against B and then the
                // winner against C. Equal cloud ids, including two null ones, go straight to
                // FavorFolderDetails; otherwise the ranking above decides, falling back to
                // FavorFolderDetails on a tie. There are at least two rows here, so Aggregate has
                // a seed.
                var resolution = FetchFolderDetails(folders)
                    .Aggregate((first, second) =>
                    {
                        if (first == null || second == null) return first ?? second;
                        if (first.Folder.Id == second.Folder.Id) return first;
        
                        //if id is known by cloud, then favored by default
                        if (first.Folder.CloudId == second.Folder.CloudId) return FavorFolderDetails(first, second);
                        return ResolveFolderDetails(first, second) ?? FavorFolderDetails(first, second);
                    });

                theCorrectFolder = resolution?.Folder;

                if (theCorrectFolder != null)
                {
                    Logger.LogWarning("Duplication resolution determined for folder: {folder.Path}", folder.Path);

                    // Every row other than the winner is folded into it, whatever its cloud state.
                    var faultyFolders = folders.Where(item => item.Id != theCorrectFolder.Id).ToList();
                    var (numberOfUpdatedFiles, numberOfUpdatedFolders, numberOfDeletedFolders) = await FixParentIds(
                        theCorrectFolder.Id,
                        faultyFolders.Select(item => item.Id).ToArray(),
                        cancellationToken);

                    Logger.LogWarning(
                        "Folder duplication resolved. \nResolution comments: {resolutionFavoringComments} \nFavored folder: \n\t{theCorrectFolder}\nRemoved folders: \n\t{faultyFolders}\nUpdate details: \n\tNumber of updated files: {numberOfUpdatedFiles} \n\tNumber of updated folders: {numberOfUpdatedFolders} \n\tNumber of deleted folders: {numberOfDeletedFolders}",
                        resolution.FavoringComments, theCorrectFolder, string.Join("\n\t", faultyFolders),
                        numberOfUpdatedFiles, numberOfUpdatedFolders, numberOfDeletedFolders);
                }
                else
                {
                    Logger.LogError(
                        "Unable to determine a resolution for folder duplication. Path: " +
                        folder.Path);
                    // Returning null passes the unresolved case to the caller instead of the
                    // original row.
                    return null;
                }

                return theCorrectFolder;
            }
            finally
            {
                // The factory-made repository is released even when a cloud fetch or SQL command
                // throws.
                if (folderRepository != null)
                    await folderRepository.DisposeAsync();
            }
        }
        
        /// <summary>
        /// Moves files and folders from the obsolete parents to the final parent, then deletes the
        /// obsolete folder rows, and returns the three affected-row counts. Re-parenting runs
        /// first; deleting first would leave children holding ids of removed rows. Example: final 7
        /// with obsolete [3, 9] gives statements ending in ParentId in (3,9) and Id in (3,9).
        /// </summary>
        private async Task<(int updatedFilesCount, int updatedFoldersCount, int deletedFoldersCount)>
            FixParentIds(long finalParentId, long[] obsoleteParentIds, CancellationToken cancellationToken = default)
        {
            var folderRepository = _folderRepositoryFactory();
            try
            {
                // Splitting on semicolons gives four parts, the last being trailing whitespace.
                // Only the first three are executed.
                var localUpdateCommands = @"
        update File set 
            ParentId = {FINAL_PARENT_ID}
        where ParentId in ({OBSOLETE_PARENT_IDS});

        update Folder set
            ParentId = {FINAL_PARENT_ID}
        where ParentId in ({OBSOLETE_PARENT_IDS});

        delete from Folder 
        where Id in ({OBSOLETE_PARENT_IDS});
"
                    .Replace("{FINAL_PARENT_ID}", finalParentId.ToString())
                    .Replace("{OBSOLETE_PARENT_IDS}", String.Join<long>(',', obsoleteParentIds))
                    .Split(";");

                var updatedFilesCount =
                    await folderRepository.ExecuteSqlCommandAsync(localUpdateCommands[0], cancellationToken);
                var updatedFoldersCount =
                    await folderRepository.ExecuteSqlCommandAsync(localUpdateCommands[1], cancellationToken);
                var deletedFoldersCount =
                    await folderRepository.ExecuteSqlCommandAsync(localUpdateCommands[2], cancellationToken);

                // Records the merge only after all three commands succeed.
                _localDataFixDictionary.AddOrUpdate(finalParentId, key => obsoleteParentIds,
                    (key, existingValue) => obsoleteParentIds);
                return (updatedFilesCount, updatedFoldersCount, deletedFoldersCount);
            }
            finally
            {
                if (folderRepository != null)
                    await folderRepository.DisposeAsync();
            }
        }

        /// <summary>
        /// Tie-breaker between two candidates. A null side yields the other, and an identical id
        /// yields first. After that, a row with a cloud id wins, then a row whose cloud folder was
        /// fetched, and otherwise the higher local id. Example: ids 4 and 11 both with cloud ids
        /// and cloud folders give 11.
        /// </summary>
        private static FolderDetails FavorFolderDetails(FolderDetails first, FolderDetails second)
        {
            if (first == null || second == null) return first ?? second;
            if (first.Folder.Id == second.Folder.Id) return first;

            if (first.Folder.CloudId != null && second.Folder.CloudId == null) return first;
            if (second.Folder.CloudId != null && first.Folder.CloudId == null) return second;

            if (first.CloudFolder != null && second.CloudFolder == null) return first;
            if (second.CloudFolder != null && first.CloudFolder == null) return second;

            return first.Folder.Id <= second.Folder.Id ? second : first;
        }
        
        /// <summary>
        /// Pairs a local row with its fetched cloud folder, or with the exception raised while
        /// fetching it.
        /// </summary>
        private class FolderDetails
        {
            public Folder Folder { get; set; }
            public FolderInfo CloudFolder { get; set; }
            public Exception CloudFolderException { get; set; }
            public string FavoringComments { get; set; }
        }
    }
}
