/*
 * Keeps a local database index of backed-up folders in step with their cloud folders and with file
 * system events. HandleChangeAsync routes events: renames rewrite stored paths, creates go through
 * HandleFolderCreateAsync into AddAsync, moves are queued to a single-worker dataflow block
 * running MoveAsync, and the All change type deletes the folder. AddAsync runs a folder through
 * EnsureFolderAsync, then creates, updates or reactivates its cloud folder through the folder API
 * client and persists it. Deletes call the cloud first and then queue a bulk SQL local delete on a
 * ten-worker block; the folder ids of running deletes and their cancellation sources live in
 * _cancellationData. _foldersBeingProcessed holds previously deleted folders that AddAsync is
 * reviving, so concurrent adds of the same folder or of its descendants wait for them.
 */
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Directory = System.IO.Directory;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using Path = System.IO.Path;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    /// <summary>
    /// Component base supplies Context, Logger and IsRunning used throughout; the class also serves
    /// as the activity exception processor for folders through ProcessActivityExceptionAsync.
    /// </summary>
    public class FolderManagerV2 : ComponentBase<IFolderBackupContext>, IFolderManagerV2, IExceptionProcessor<Folder>
    {
        /// <summary>
        /// Cloud error code that ProcessActivityExceptionAsync treats specially: it waits 60
        /// seconds and hands the folder back.
        /// </summary>
        private const long FolderEarlyReactivationErrorCode = 40360L;
        /// <summary>
        /// Error code raised by EnsureFolderAsync when a folder has a CloudId but its parent has
        /// none; ProcessActivityExceptionAsync has no case for it and returns the folder unchanged.
        /// </summary>
        private const long FolderParentCloudIdNotFoundErrorCode = -40402L;

        /// <summary>
        /// Bulk local delete for a monitored root, where {MONITORED_FOLDER_ID} is the root's own
        /// Id. Files with no CloudId or no SynchedAt are removed, the remaining undeleted files
        /// with MonitoringStatus 1 are stamped, folders without a CloudId and without child files
        /// are detached, detached folders without a CloudId (the root included) are removed, and
        /// every surviving undeleted row is stamped. The detach runs before the folder delete
        /// because that delete requires ParentId to be null.
        /// </summary>
        private const string RootFolderLocalDeleteQuery = @"
delete from File 
where MonitoredFolderId = {MONITORED_FOLDER_ID}
    and (CloudId is null or SynchedAt is null);

update File set 
    DeletedAt = '{DELETE_DATE_TIME}'
where MonitoredFolderId = {MONITORED_FOLDER_ID}
    and DeletedAt is null
    and MonitoringStatus = 1;

update Folder set
    ParentId = null
where MonitoredFolderId = {MONITORED_FOLDER_ID}
    and CloudId is null
    and (select count(Id) from File where File.ParentId = Folder.Id) == 0;

delete from Folder 
where (Id = {MONITORED_FOLDER_ID} or MonitoredFolderId = {MONITORED_FOLDER_ID})
    and CloudId is null
    and ParentId is null;

update Folder set
    DeletedAt = '{DELETE_DATE_TIME}'
    --,ManagedType = {MANAGED_TYPE_CODE}
    --,MonitoringStatus = {MONITORING_STATUS_CODE}
where (Id = {MONITORED_FOLDER_ID} or MonitoredFolderId = {MONITORED_FOLDER_ID})
    and DeletedAt is null;
";

        /// <summary>
        /// Same five steps as the root query, but scoped by path: {FOLDER_PATH} plus the separator
        /// and the LIKE wildcard matches descendants only, and the folder itself is matched by
        /// {FOLDER_ID}. The last update stamps the folder even when it is already deleted, but
        /// stamps descendants only when they are not. Example: for C:\Data the pattern matches
        /// C:\Data\a.txt and C:\Data\x\y, but not C:\Data2\b.txt.
        /// </summary>
        private const string SubFolderLocalDeleteQuery = @"
delete from File 
where Path like '{FOLDER_PATH}{DIRECTORY_SEPARATOR}%'
    and (CloudId is null or SynchedAt is null);

update File set 
    DeletedAt = '{DELETE_DATE_TIME}'
where Path like '{FOLDER_PATH}{DIRECTORY_SEPARATOR}%'
    and DeletedAt is null
    and MonitoringStatus = 1;

update Folder set
    ParentId = null
where Path like '{FOLDER_PATH}{DIRECTORY_SEPARATOR}%'
    and CloudId is null
    and (select count(Id) from File where File.ParentId = Folder.Id) == 0;

delete from Folder 
where (Id = {FOLDER_ID} or Path like '{FOLDER_PATH}{DIRECTORY_SEPARATOR}%')
    and CloudId is null
    and ParentId is null;

update Folder set
    DeletedAt = '{DELETE_DATE_TIME}'
    --,ManagedType = {MANAGED_TYPE_CODE}
    --,MonitoringStatus = {MONITORING_STATUS_CODE}
where Id = {FOLDER_ID} or (Path like '{FOLDER_PATH}{DIRECTORY_SEPARATOR}%'
    and DeletedAt is null);
";

        /// <summary>
        /// Folder ids with a local delete running in DeleteFromLocalWithChildrenAsync, each mapped
        /// to the source whose token goes to that SQL command;
        /// GetRelationToOngoingLocalDeleteTasksAsync reads the keys to place a folder relative to
        /// running deletes.
        /// </summary>
        private readonly ConcurrentDictionary<long, CancellationTokenSource> _cancellationData = new();
        /// <summary>
        /// Runs DeleteFromLocalWithChildrenAsync for up to ten folders at once;
        /// DeleteFromLocalAsync only posts to it, so its callers do not wait for the SQL.
        /// </summary>
        private readonly ActionBlock<Folder> _deleteFromLocalWithChildrenBlock;
        /// <summary>
        /// Runs MoveAsync for one folder at a time, so moves posted by HandleChangeAsync are
        /// applied in arrival order and never overlap.
        /// </summary>
        private readonly ActionBlock<Folder> _moveBlock;
        /// <summary>
        /// Previously deleted folders that AddAsync is currently reviving, keyed by Id; other
        /// AddAsync calls poll it to wait for the same folder or for an ancestor path.
        /// </summary>
        private readonly ConcurrentDictionary<long, Folder> _foldersBeingProcessed = new();
        private readonly IFileManager _fileManager;
        /// <summary>
        /// Repository factories used with ScopeAsync for the sub-item and listing queries, apart
        /// from the injected _fileRepo and _folderRepo instances.
        /// </summary>
        private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
        private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
        private readonly IDataEntityRepository<Folder, long> _folderRepo;
        private readonly IDataEntityRepository<File, long> _fileRepo;
        private readonly IDataEntityRepository<KnownUserProfile, long> _knownUserProfileRepository;
        private readonly IFolderApiClient _folderApi;
        private readonly ISynchronizationHelper _synchronizationHelper;

        public FolderManagerV2(
            ILifetimeScope lifetimeScope,
            IFileManager fileManager,
            Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
            Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
            IDataEntityRepository<Folder, long> folderRepo,
            IDataEntityRepository<File, long> fileRepo,
            IDataEntityRepository<KnownUserProfile, long> knownUserProfileRepository,
            IFolderApiClient folderApi,
            ISynchronizationHelper synchronizationHelper) : base(lifetimeScope)
        {
            _fileManager = fileManager;
            _folderRepo = folderRepo;
            _fileRepo = fileRepo;
            _knownUserProfileRepository = knownUserProfileRepository;
            _folderApi = folderApi;
            _synchronizationHelper = synchronizationHelper;

            _fileRepositoryFactory = fileRepositoryFactory;
            _folderRepositoryFactory = folderRepositoryFactory;

            // Local deletes of different folders run concurrently; two deletes of the same Id at
            // once share one token source, because DeleteFromLocalWithChildrenAsync registers it
            // with GetOrAdd.
            _deleteFromLocalWithChildrenBlock = new ActionBlock<Folder>(
                DeleteFromLocalWithChildrenAsync,
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = 10
                });
            
            // With a degree of one, MoveAsync's read of sub-items and its later path updates are
            // not interleaved with another move.
            _moveBlock = new ActionBlock<Folder>(
                MoveAsync,
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = 1
                });
        }

        /// <summary>
        /// Brings a folder into the monitored, cloud-backed state and persists it, returning the
        /// stored instance. A folder whose loaded Parent has no CloudId is returned untouched and
        /// nothing is stored. For a folder stored as deleted whose change did not come from a
        /// create event, a deleted parent is revived first and in-flight adds of the same folder or
        /// an ancestor are awaited. Failures are logged, not thrown, so the caller gets the folder
        /// as far as it got.
        /// </summary>
        public async Task<Folder> AddAsync(Folder folder, CancellationToken ct = default)
        {
            var parentFolder = folder.Parent;
            if (parentFolder != null && parentFolder.CloudId == null)
            {
                return folder;
            }

            // True only when the change source is not a create event and the stored row has
            // DeletedAt set. Example: a move event for a folder whose row is stamped deleted gives
            // true; a folder with no stored row or an active row gives false and skips the waiting
            // and the parent revival.
            var folderVerificationNeeded = folder.ChangeDetectedBy != FilesystemChangeDetectionSource.FilesystemCreateEvent &&
                                           await _folderRepo.GetAsync(folder.Id) is { DeletedAt: not null };

            Folder parentFolderBeingProcessed;
            if (folderVerificationNeeded)
            {
                if (folder.ParentId.HasValue)
                {
                    // The parent is reloaded from the repository instead of using the navigation
                    // value, so its current DeletedAt is tested.
                    parentFolder = await _folderRepo.GetAsync(folder.ParentId.Value);
                }
                else
                {
                    parentFolder = null;
                }

                if (parentFolder != null && parentFolder.DeletedAt != null)
                {
                    //Reactivate parent in case it is deleted
                    parentFolder.ChangeDetectedBy = folder.ChangeDetectedBy;
                    // The recursive call treats the parent's own deleted parent the same way, so
                    // deleted ancestors are re-added from the top down before this folder.
                    parentFolder = await AddAsync(parentFolder, ct);
                }

                // Path prefix checks ignore case on Windows, where file names are
                // case-insensitive, and are exact on other platforms.
                var stringComparison = Context.Runtime.CurrentPlatform == Platform.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                // The same folder is already being added. This call waits until that finishes and
                // returns without doing the work again. The returned value is the record that
                // other call stored.
                if (_foldersBeingProcessed.TryGetValue(folder.Id, out var folderBeingProcessed))
                {
                    Logger.LogDebug("Waiting for the completion of already in-progress Add request for the folder: {folder}", folder);
                    // Polls every 200 ms until the other call removes its entry in its finally
                    // block; a cancelled ct ends the wait with the exception from Task.Delay,
                    // which is outside the try below and reaches the caller.
                    while (_foldersBeingProcessed.TryGetValue(folder.Id, out folderBeingProcessed))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(200), ct);
                    }

                    return await _folderRepo.GetAsync(folder.Id);
                }

                // Looks for an in-flight add whose path is a strict ancestor; appending the
                // separator makes C:\Data match C:\Data\x but not C:\Data2\x.
                parentFolderBeingProcessed = _foldersBeingProcessed
                                             .Values
                                             .FirstOrDefault(item => folder.Path.StartsWith($"{item.Path}{Path.DirectorySeparatorChar}", stringComparison));

                if (parentFolderBeingProcessed != null)
                {
                    Logger.LogDebug("Waiting for the completion of in-progress Add request for parent of the folder: {folder}, Parent folder being processed: {parentFolderBeingProcessed}", folder, parentFolderBeingProcessed);
                    // After a first 200 ms pause the loop rescans every 400 ms until no ancestor
                    // add remains, logging again when a different ancestor shows up, for example a
                    // grandparent add that starts after the parent's finishes.
                    await Task.Delay(TimeSpan.FromMilliseconds(200), ct);
                    while (true)
                    {
                        var foundFolderBeingProcessed = _foldersBeingProcessed
                                                .Values
                                                .FirstOrDefault(item => folder.Path.StartsWith($"{item.Path}{Path.DirectorySeparatorChar}", stringComparison));

                        if(foundFolderBeingProcessed == null)
                            break;

                        if (foundFolderBeingProcessed != parentFolderBeingProcessed)
                        {
                            parentFolderBeingProcessed = foundFolderBeingProcessed;
                            Logger.LogDebug($"Waiting for the completion of in-progress Add request for parent of the folder: {folder}, Parent folder being processed: {parentFolderBeingProcessed}", folder, parentFolderBeingProcessed);
                        }

                        await Task.Delay(TimeSpan.FromMilliseconds(400), ct);
                    }
                }
            }

            // Label for logs only: a folder without ParentId is reported as a root.
            var folderType = folder.ParentId == null ? "Root" : "Sub";

            try
            {
                if (folderVerificationNeeded)
                {
                    // Registration happens inside the try so the finally block removes it even
                    // when a later step throws; TryAdd fails only if another call registered the
                    // same Id after the waits above.
                    var folderRuntimeDataAdded = _foldersBeingProcessed.TryAdd(folder.Id, folder);
                    if (!folderRuntimeDataAdded)
                    {
                        throw Context.MessageFactory.CreateComponentException(this, "Failed to create folder processing runtime data!");
                    }
                }

                // EnsureFolderAsync returns the persisted instance with CloudFolder, Parent and
                // IsEnsured set, and the rest of the method works on that instance.
                folder = await EnsureFolderAsync(folder);
                // A folder for which Exists() is false is only stamped deleted, keeping any
                // earlier DeletedAt, and persisted below; no cloud call is made.
                if (!folder!.Exists())
                {
                    if (folder.DeletedAt == null)
                    {
                        folder.DeletedAt = folder.DeletedAt ?? DateTime.Now;
                    }
                }
                else
                {
                    // A new cloud folder is created when there is no cloud metadata, the cloud
                    // copy has the deleted status, or the cloud path differs from the local one
                    // after lowercasing and trimming trailing Path.PathSeparator characters;
                    // BindFolderToNewCloudFolder then records the new CloudId and metadata.
                    if (
                        folder.CloudFolder == null ||
                        folder.CloudFolder.Status.ToEnumeration<CloudStatus>() == CloudStatus.deleted ||
                        folder.CloudFolder.Path.ToLowerInvariant().TrimEnd(Path.PathSeparator) !=
                        folder.Path.ToLowerInvariant().TrimEnd(Path.PathSeparator))
                    {
                        Logger.LogDebug(
                            "Creating {folderType} folder: '{folderPath}'", folderType.ToLowerInvariant(),
                            folder.Path);

                        var mFolder = await _folderApi.CreateFolderAsync(folder);
                        BindFolderToNewCloudFolder(folder, mFolder);

                        Logger.LogDebug("{folderType} folder created: '{folder}', Parent Id: {parent}",
                            folderType, folder, folder.ParentId?.ToString() ?? "null");
                    }
                    else 
                    {
                        // Otherwise the cloud folder is updated when a monitored child's cloud
                        // copy has no ParentId or the names differ by an ordinal, case-sensitive
                        // compare; the local name is copied onto CloudFolder before
                        // UpdateFolderAsync sends it. Example: local Docs against cloud docs
                        // triggers the update and the rename log.
                        if ((folder.ManagedType == ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild && folder.CloudFolder.ParentId == null) ||
                            !folder.Name.Equals(folder.CloudFolder.Name))
                        {
                            var cloudFolderCurrentName = folder.CloudFolder.Name;
                            var cloudFolderRenameNeeded = folder.Name != folder.CloudFolder.Name;
                            folder.CloudFolder.Name = folder.Name;
                            await _folderApi.UpdateFolderAsync(folder);

                            if (cloudFolderRenameNeeded)
                            {
                                Logger.LogDebug(
                                    "Cloud folder renamed. Old name: '{cloudFolderCurrentName}', New name: {folderName}",
                                    cloudFolderCurrentName,
                                    folder.Name);
                            }

                            Logger.LogDebug("{folderType} folder fixed: '{folder}', Parent Id: {parentId}",
                                folderType,
                                folder,
                                folder.ParentId ?? -1);
                        }

                        // A monitored folder whose cloud copy is disabled is reactivated without
                        // walking its parents; ReactivateAsync also saves the folder.
                        if (folder!.Exists() &&
                            folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored &&
                            folder.CloudFolder.Status.ToEnumeration<CloudStatus>() == CloudStatus.disabled)
                        {
                            Logger.LogDebug("Reactivating {folderType} folder: '{folder}'",
                                folderType.ToLowerInvariant(),
                                folder);

                            var reactivationSucceeded = await ReactivateAsync(folder, false, ct);
                            if (reactivationSucceeded == null)
                            {
                                throw Context.MessageFactory.CreateComponentException(this,
                                    $"Failed to reactivate cloud-side folder! '{folder}'");
                            }

                            // If reactivation left no cloud metadata on the folder, it is fetched
                            // again by CloudId and bound.
                            if (folder.CloudFolder == null)
                            {
                                parentFolderBeingProcessed = folder;
                                var folderCloudInfo = await _folderApi.GetCloudFolderAsync(folder, folder.CloudId.Value);
                                BindFolderToNewCloudFolder(parentFolderBeingProcessed, folderCloudInfo);
                            }
                        }
                        else
                        {
                            Logger.LogDebug(
                                "No cloud-side changes needed for {folderType} folder: '{folder}', Parent Id: {parentId}",
                                folderType.ToLowerInvariant(),
                                folder,
                                folder!.ParentId ?? -1);
                        }
                    }

                    // Every existing folder reaching this point is marked active and monitored;
                    // root versus child is decided here by MonitoredFolderId, whereas
                    // EnsureFolderAsync decides it by ParentId.
                    folder!.DeletedAt = null;
                    folder!.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
                    folder!.ManagedType = folder.MonitoredFolderId == null ? ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot : ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;
                }

                Folder persistedFolder;
                if (folder!.Id == 0)
                {
                    persistedFolder = await _folderRepo.CreateAsync(folder);
                }
                else
                {
                    persistedFolder = await _folderRepo.UpdateAsync(folder, options => options.UpdateReferencedEntities = false);
                }
                // The repository result may be a different instance; only its Id is copied back,
                // so the returned folder keeps the CloudFolder and other values set above, and a
                // newly created folder carries its new Id.
                folder!.Id = persistedFolder.Id;
            }
            catch (Exception e)
            {
                // Errors from any step are logged and swallowed; the caller still receives the
                // folder, possibly without a CloudId or a stored Id.
                Logger.LogError(
                    e,
                    "Add {BackupFolderType} folder failed: '{BackupFolderPath}', Parent Id: {ParentId}, CloudId: {FolderCloudId}",
                    folderType.ToLowerInvariant(),
                    folder.Path,
                    folder.ParentId ?? -1,
                    folder.CloudId ?? -1);
            }
            finally
            {
                if (folderVerificationNeeded)
                {
                    // Removing the entry releases any AddAsync calls waiting on this folder or on
                    // a descendant path.
                    var folderRuntimeDataRemoved = _foldersBeingProcessed.TryRemove(folder.Id, out _);
                    if (!folderRuntimeDataRemoved)
                    {
                        Logger.LogError($"Failed to remove folder processing runtime data: {folder}");
                    }
                }
            }

            return folder!;
        }

        /// <summary>
        /// Reactivates a folder's cloud copy, and with verifyParents also its deleted ancestors,
        /// then saves the folder. Folders are keyed in a SortedList: the folder at 100 and each
        /// deleted ancestor found while walking up one lower, so ascending order runs the topmost
        /// deleted ancestor first and the folder last. Example: folder 100, deleted parent 99,
        /// deleted grandparent 98 run as 98, 99, 100; ancestors that are not deleted are passed
        /// over but the walk continues above them. Each attempt goes through the cloud activity
        /// executor with a failure handler.
        /// </summary>
        public async Task<Folder> ReactivateAsync(Folder folder, bool verifyParents, CancellationToken ct = default)
        {
            var foldersToReactivate = new SortedList<int, Folder> { { 100, folder } };
            if (verifyParents)
            {
                var parent = folder.ParentId != null ? await _folderRepo.GetAsync(folder.ParentId!.Value) : null;
                var parentFolderIndex = 100;
                while (parent != null)
                {
                    if (parent.DeletedAt != null)
                    {
                        foldersToReactivate.Add(--parentFolderIndex, parent);
                    }

                    parent = parent.ParentId != null ? await _folderRepo.GetAsync(parent.ParentId!.Value) : null;
                }
            }

            // Each folder in the list gets its own attempt; the loop continues with the next
            // folder whatever the outcome of the previous one.
            foreach (var folderToReactivate in foldersToReactivate.Values)
            {
                await _synchronizationHelper.CloudActivityExecutor.TryActivityAsync(
                    async cancellationToken => await ReactivateFolderAsyncInternal(folderToReactivate, cancellationToken),
                    $"Reactivate {(folderToReactivate == folder ? "" : "parent ")}folder: '{folderToReactivate}'",
                    exceptionHandler: async exception => await ProcessReactivationFailureAsync(folderToReactivate, exception),
                    ct: ct);
            }

            // The folder is saved and returned even when its own reactivation was aborted, so
            // callers receive a non-null result.
            await _folderRepo.UpdateAsync(folder);
            return folder;

            // Waits 60 seconds when the folder was deleted within the last minute, ensures it if
            // needed, marks it monitored and active, then acts on the cloud status: deleted means
            // create a new cloud folder and bind its CloudId, disabled means call activate and set
            // the returned metadata to active, and any other status is left alone. Example:
            // DeletedAt 20 seconds ago triggers the full 60-second wait before any cloud call.
            async Task<bool> ReactivateFolderAsyncInternal(Folder folderInternal, CancellationToken cancellationToken)
            {
                var date = DateTime.Now;
                var safetySpan = TimeSpan.FromSeconds(60);
                // A null DeletedAt makes the lifted comparison false, so a folder that is not
                // deleted never waits.
                if (folderInternal.DeletedAt >= date.Subtract(safetySpan))
                {
                    Logger.LogDebug("An early reactivation attempt of a folder was detected. Current process is paused to comply with cloud rules. Folder: '{folderInternal}', Standby time: {folderRestoreDelay}", folderInternal, safetySpan);
                    await Task.Delay(safetySpan, ct);
                }

                if (!folderInternal.IsEnsured)
                {
                    // EnsureFolderAsync sets this folder's cloud metadata in place; a returned
                    // folder means it succeeded.
                    folderInternal.IsEnsured = await EnsureFolderAsync(folderInternal) != null;
                }

                folderInternal.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
                folderInternal.DeletedAt = null;

                // CloudFolder must be set by this point, either already or by EnsureFolderAsync
                // above; its status string is converted to CloudStatus for the switch.
                var cloudStatus = folderInternal.CloudFolder.Status.ToEnumeration<CloudStatus>();
                switch (cloudStatus)
                {
                    case CloudStatus.deleted:
                        {
                            var mFolder = await _folderApi.CreateFolderAsync(folderInternal);
                            BindFolderToNewCloudFolder(folderInternal, mFolder);

                            Logger.LogDebug(
                                "Cloud folder is re-created instead of reactivation as it was deleted! Folder: '{folderInternal}'",
                                folderInternal);

                            break;
                        }
                    case CloudStatus.disabled:
                        {
                            // CloudId must be present here; the activation response replaces
                            // CloudFolder and its status fields are then set to active locally.
                            var mFolder = await _folderApi.ActivateFolderAsync(folderInternal, folderInternal.CloudId!.Value);
                            folderInternal.CloudFolder = mFolder;
                            folderInternal.CloudFolder!.Status = "active";
                            folderInternal.CloudFolder.StatusId = 2;

                            Logger.LogDebug("Folder reactivated: '{folderInternal}'", folderInternal);
                            break;
                        }
                    default:
                        Logger.LogDebug(
                            "Cloud folder reactivation not performed as has status of {folderCloudStatus}, folder: '{folderInternal}'", cloudStatus, folderInternal);
                        break;
                }

                // Returns true whenever no exception was thrown; failures reach the executor as
                // exceptions passed to ProcessReactivationFailureAsync.
                return true;
            }

            // Logs the failure and, for activity exceptions, lets ProcessActivityExceptionAsync
            // handle the error code, which waits 60 seconds for the early-reactivation code. A
            // folder coming back leads to a Retry directive, a null one to Abort.
            async Task<ActivityDirective> ProcessReactivationFailureAsync(Folder folderInternal, Exception exception)
            {
                Logger.LogError(exception, "Update folder at cloud side failed: '{BackupFolder}', Parent Id: {Id}", folderInternal, folderInternal.ParentId ?? -1);

                if (exception is ActivityException activityException)
                {
                    folderInternal = await ProcessActivityExceptionAsync(activityException.AttachSubject<Folder>(folderInternal));
                }

                return folderInternal != null
                    ? new ActivityDirective { SuggestedFlow = ActivityFlow.Retry, Comments = "A solution is applied. Retry..." }
                    : new ActivityDirective { SuggestedFlow = ActivityFlow.Abort, Comments = "No solution is applied! No retry needed!" };
            }
        }

        /// <summary>
        /// Renames a folder in the local index, then in the cloud. The folder row is saved first,
        /// then one SQL command rewrites the path prefix of every stored file and folder under the
        /// old path, and finally the cloud folder is updated when the folder has a CloudId. Errors
        /// are logged and the folder is returned as it stood.
        /// </summary>
        public async Task<Folder> RenameAsync(Folder folder, string newPath, CancellationToken ct = default)
        {
            try
            {
                var oldPath = folder.Path;
                var oldName = folder.Name;

                folder.Name = Path.GetFileName(newPath);
                folder.Path = newPath;
                folder = await _folderRepo.UpdateAsync(folder, options => { options.DefaultPropertyIgnoranceEnabled = false; });

                // Both prefixes are trimmed of trailing separators of either kind and given
                // exactly one primary separator, so only true descendants match. Example: old
                // C:\A, new C:\B turns C:\A\x.txt into C:\B\x.txt while C:\AB\y keeps its path;
                // the renamed folder's own row does not match and is saved through the repository
                // above.
                var oldPathAsQueryValue = $"{oldPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
                var newPathAsQueryValue = $"{newPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
                var startDateTime = DateTime.Now;
                // Only rows whose path starts with the old prefix are updated, and only that
                // prefix is replaced. Single quotes are doubled below so the path literals stay
                // valid SQL.
                var query = @"
                update File set Path = '{NEW_PATH}' || substr(Path, length('{OLD_PATH}') + 1) where substr(Path, 1, length('{OLD_PATH}')) = '{OLD_PATH}'; 
                update Folder set Path = '{NEW_PATH}' || substr(Path, length('{OLD_PATH}') + 1) where substr(Path, 1, length('{OLD_PATH}')) = '{OLD_PATH}'; 
            ";
                query = query
                    .Replace("{OLD_PATH}", oldPathAsQueryValue.Replace("'", "''"))
                    .Replace("{NEW_PATH}", newPathAsQueryValue.Replace("'", "''"))
                    ;
                // The command is run through the file repository but updates both the File and the
                // Folder table.
                await _fileRepo.ExecuteSqlCommandAsync(query, ct);

                // A folder without a CloudId has no cloud counterpart, so only the local index
                // changes.
                if (folder.CloudId.HasValue)
                {
                    await _folderApi.UpdateFolderAsync(folder);
                }

                Logger.LogDebug("The folder has been renamed. Took {timeSpan}. Cloud Id: {folderCloudId}, Old Path: {oldPath}, Old Name: {oldName}, New Path: {newPath}, New Name: {folderName}",
                    DateTime.Now - startDateTime,
                    folder.CloudId,
                    oldPath,
                    oldName,
                    newPath,
                    folder.Name);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Folder local rename failed! Folder: '{BackupFolder}'", folder);
            }

            return folder;
        }

        /// <summary>
        /// Marks the folder active and monitored, sends the trim request by CloudId and saves the
        /// folder; CloudId must be set, and a null API result throws before anything is saved.
        /// </summary>
        public async Task<Folder> TrimAsync(Folder folder, CancellationToken token = default)
        {
            folder.DeletedAt = null;
            folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;

            var mFolder = await _folderApi.TrimFolderAsync(folder, folder.CloudId!.Value);
            if (mFolder == null)
            {
                throw new Exception("Folder trim at cloud side failed");
            }

            return await _folderRepo.UpdateAsync(folder);
        }

        /// <summary>
        /// Sends an expand request with the folder's CloudId and the CloudIds of its parent and
        /// monitored root. Without its own CloudId, ParentId or MonitoredFolderId, or when the
        /// parent or root row has no CloudId, the folder comes back unsaved; in the second case it
        /// already carries the cleared DeletedAt and Monitored status in memory only.
        /// </summary>
        public async Task<Folder> ExpandAsync(Folder folder, CancellationToken token = default)
        {
            if (!folder.CloudId.HasValue ||
                !folder.ParentId.HasValue ||
                !folder.MonitoredFolderId.HasValue)
            {
                return folder;
            }

            folder.DeletedAt = null;
            folder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;

            var parent = await _folderRepo.GetAsync(folder.ParentId.Value);
            long? parentCloudId = parent?.CloudId;

            var monitoredFolderCloudId = (await _folderRepo.GetAsync(folder.MonitoredFolderId.Value))?.CloudId;

            if (!parentCloudId.HasValue || !monitoredFolderCloudId.HasValue)
            {
                return folder;
            }

            var mFolder = await _folderApi.ExpandFolderAsync(folder, folder.CloudId!.Value, monitoredFolderCloudId.Value, parentCloudId.Value);
            if (mFolder == null)
            {
                throw new Exception("Folder expand at cloud side failed");
            }

            return await _folderRepo.UpdateAsync(folder);
        }

        /// <summary>
        /// Applies a queued move from folder.Path to folder.NewPath. It resolves the target row at
        /// the new path and the new parent, adds both to the cloud when needed, moves the cloud
        /// folder, rewrites the paths of every file and subfolder under the old path after clearing
        /// rows already at the destination, and saves. When a separate target row existed, the
        /// moved folder's row is then deleted or stamped deleted. Errors are logged and null is
        /// returned.
        /// </summary>
        public async Task<Folder> MoveAsync(Folder folder)
        {
            try
            {
                // Existence is tested on a clone whose Path is NewPath, leaving folder.Path at the
                // old location; when nothing is at the new path the folder goes back through
                // AddAsync and the move ends.
                if (!folder.CloneAndAlter(clone => clone.Path = folder.NewPath).Exists())
                {
                    await AddAsync(folder);
                    Logger.LogDebug("Ignoring folder move: {folderToMove} >>> {newPath}, Case: Moved folder doesn't exist anymore..", folder, folder.NewPath);
                    return folder;
                }
                // A row already stored at the new path becomes the target and keeps its identity;
                // otherwise the moved folder's own row is the target.
                var targetFolder = await _folderRepo.FirstOrDefaultAsync(item => item.Path == folder.NewPath, "Parent") ?? folder;

                // Fills folder.Parent when it is not loaded, by ParentId or else by the directory
                // of the old path; the old parent is only used in the log below.
                var oldParent = folder.Parent ??=
                                (folder.ParentId is { } v ? await _folderRepo.GetAsync(v) : await _folderRepo.FirstOrDefaultAsync(item => item.Path == Path.GetDirectoryName(folder.Path), "Parent"));
                // When no row exists at the new parent path, HandleFolderCreateAsync indexes it;
                // that method returns null when the directory is gone or its own parent is not
                // indexed.
                var newParent = await _folderRepo.FirstOrDefaultAsync(item => item.Path == Path.GetDirectoryName(folder.NewPath), "Parent") ??
                                await HandleFolderCreateAsync(Path.GetDirectoryName(folder.NewPath), FilesystemChangeDetectionSource.FilesystemMoveEvent);

                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Target: {targetFolder}{newLine}Old Parent: {oldParent}{newLine}New Parent: {newPArent}",
                    folder,
                    folder.NewPath,
                    Environment.NewLine,
                    targetFolder != folder ? targetFolder : "Doesn't exist",
                    Environment.NewLine,
                    oldParent,
                    Environment.NewLine,
                    newParent);

                // The parent is added before the target because AddAsync returns a folder
                // untouched when its loaded Parent has no CloudId.
                if (newParent.DeletedAt != null || newParent.CloudId == null)
                {
                    Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Processing new parent: {newParent}",
                        folder,
                        folder.NewPath,
                        Environment.NewLine,
                        newParent);

                    await AddAsync(newParent);
                }
                if (targetFolder.DeletedAt != null || targetFolder.CloudId == null)
                {
                    Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Processing target: {targetFolder}",
                        folder,
                        folder.NewPath,
                        Environment.NewLine,
                        targetFolder);

                    targetFolder = await AddAsync(targetFolder);
                }

                var movedFolderOldPath = folder.Path;
                var movedFolderNewPath = folder.NewPath;
                // Path.Join adds a separator only when one is missing, and the trailing % turns it
                // into a LIKE pattern for descendants. Example: C:\Data becomes C:\Data\%.
                var movedFolderOldPathAsQueryValue = Path.Join(movedFolderOldPath, Path.DirectorySeparatorChar.ToString()) + "%";
                var movedFolderNewPathAsQueryValue = Path.Join(movedFolderNewPath, Path.DirectorySeparatorChar.ToString()) + "%";

                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Getting sub items..", folder, folder.NewPath, Environment.NewLine);

                // Four snapshots are taken before anything changes: subfolders and files under the
                // old path and under the new path, all limited to the same monitored root, with
                // the moved folder's own row left out of the folder lists. Each query runs in its
                // own repository scope.
                var subFoldersOfOldPath = (await _folderRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(entry => entry.MonitoredFolderId == folder.MonitoredFolderId &&
                                                                     entry.Id != folder.Id &&
                                                                     EF.Functions.Like(entry.Path, movedFolderOldPathAsQueryValue))).ToList();
                })) as List<Folder>;

                var subFilesOfOldPath = (await _fileRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(entry => entry.MonitoredFolderId == folder.MonitoredFolderId &&
                                                                     EF.Functions.Like(entry.Path, movedFolderOldPathAsQueryValue))).ToList();
                })) as List<File>;

                var subFoldersOfNewPath = (await _folderRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(entry => entry.MonitoredFolderId == folder.MonitoredFolderId &&
                                                                     entry.Id != folder.Id &&
                                                                     EF.Functions.Like(entry.Path, movedFolderNewPathAsQueryValue))).ToList();
                })) as List<Folder>;

                var subFilesOfNewPath = (await _fileRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(entry => entry.MonitoredFolderId == folder.MonitoredFolderId &&
                                                                     EF.Functions.Like(entry.Path, movedFolderNewPathAsQueryValue))).ToList();
                })) as List<File>;

                // The target takes the new path and parent in memory; UpdateFolderAsync sends that
                // to the cloud before any local row is saved.
                targetFolder.Path = folder.NewPath;
                targetFolder.Parent = newParent;
                targetFolder.ParentId = newParent.Id;

                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Updating cloud folder..", folder, folder.NewPath, Environment.NewLine);
                await _folderApi.UpdateFolderAsync(targetFolder);

                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Processing sub folders: {numberOfSubfolders} folders..", folder, folder.NewPath, Environment.NewLine, subFoldersOfOldPath.Count);
                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Processing sub files: {numberOfSubfolders} files..", folder, folder.NewPath, Environment.NewLine, subFilesOfOldPath.Count);

                // Each file under the old path gets the old prefix replaced by the new one, and a
                // file directly inside the moved folder is re-parented to the target. A file
                // already indexed at that new path is removed: fully through the file manager when
                // its CloudId is set and differs, otherwise from the local index only. Matched
                // entries are then dropped from subFilesOfNewPath.
                foreach (var subFile in subFilesOfOldPath)
                {
                    Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Processing sub file: {subFile}", folder, folder.NewPath, Environment.NewLine, subFile);
                    subFile.Path = subFile.Path.Replace(movedFolderOldPath, movedFolderNewPath);
                    if (Path.GetDirectoryName(subFile.Path) == targetFolder.Path)
                    {
                        subFile.ParentId = targetFolder.Id;
                    }

                    var pathMates = subFilesOfNewPath.Where(item => item.Path == subFile.Path);
                    foreach (var pathMate in pathMates)
                    {
                        if (pathMate.CloudId != null && pathMate.CloudId != subFile.CloudId)
                        {
                            Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Fully deleting sub file: {subFile}", folder, folder.NewPath, Environment.NewLine, subFile);
                            await _fileManager.DeleteAsync(pathMate);
                        }
                        else
                        {
                            Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Locally deleting sub file: {subFile}", folder, folder.NewPath, Environment.NewLine, subFile);
                            await _fileManager.DeleteFromLocalAsync(pathMate);
                        }
                    }

                    subFilesOfNewPath.RemoveAll(item => pathMates.Contains(item));
                }

                // Subfolders follow the same rewrite; a folder already at the new path is deleted
                // in the cloud when its CloudId is set and differs, and its local row is always
                // removed with raw SQL after its child folders are detached by setting their
                // ParentId to null.
                foreach (var subFolder in subFoldersOfOldPath)
                {
                    Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Processing sub folder: {subFolder}", folder, folder.NewPath, Environment.NewLine, subFolder);
                    subFolder.Path = subFolder.Path.Replace(movedFolderOldPath, movedFolderNewPath);
                    if (Path.GetDirectoryName(subFolder.Path) == targetFolder.Path)
                    {
                        subFolder.ParentId = targetFolder.Id;
                    }

                    var pathMates = subFoldersOfNewPath.Where(item => item.Path == subFolder.Path);
                    foreach (var pathMate in pathMates)
                    {
                        if (pathMate.CloudId != null && pathMate.CloudId != subFolder.CloudId)
                        {
                            Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Deleting cloud sub folder: {subFolderCloudId}", folder, folder.NewPath, Environment.NewLine, pathMate.CloudId);
                            await _folderApi.DeleteFolderAsync(pathMate, pathMate.CloudId.Value);
                        }

                        Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Deleting local sub folder: {subFolder}", folder, folder.NewPath, Environment.NewLine, subFolder);
                        var query = $"update Folder set parentId = null where ParentId = {pathMate.Id};" +
                                    $"delete from Folder where Id = {pathMate.Id}";
                        await _folderRepo.ExecuteSqlCommandAsync(query);
                    }

                    subFoldersOfNewPath.RemoveAll(item => pathMates.Contains(item));
                }

                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Updating local index..", folder, folder.NewPath, Environment.NewLine);

                // Rewritten paths and parents are saved only after the clashing rows at the
                // destination have been removed.
                await _fileRepo.UpdateRangeAsync(subFilesOfOldPath, options => { options.DefaultPropertyIgnoranceEnabled = false; });
                await _folderRepo.UpdateRangeAsync(subFoldersOfOldPath, options => { options.DefaultPropertyIgnoranceEnabled = false; });

                // When the move landed on a separate target row, the moved folder's row is
                // retired: a CloudId that is set and differs from the target's means a full
                // DeleteAsync, cloud and local subtree; otherwise (no CloudId, or the target's
                // own) it is only stamped deleted.
                if (folder != targetFolder)
                {
                    if (folder.CloudId != null && folder.CloudId != targetFolder.CloudId)
                    {
                        Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Deleting folder at previous location: {folderToMove}..", folder, folder.NewPath, Environment.NewLine, folder);
                        await DeleteAsync(folder);
                    }
                    else
                    {
                        Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Marking folder at previous location as deleted: {folderToMove}..", folder, folder.NewPath, Environment.NewLine, folder);
                        folder.DeletedAt = DateTime.Now;
                        folder = await _folderRepo.UpdateAsync(folder);
                    }
                }

                return await _folderRepo.UpdateAsync(targetFolder, options => { options.DefaultPropertyIgnoranceEnabled = false; });
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Folder move failed!");
            }
            finally
            {
                // This log runs on success and failure alike; a null return tells the caller the
                // move failed.
                Logger.LogDebug("Folder move: {folderToMove} >>> {newPath}{newLine}Completed..", folder, folder.NewPath, Environment.NewLine);
            }

            return null;
        }

        /// <summary>
        /// Sums Length over non-deleted files whose MonitoredFolderId equals folderId, so folderId
        /// is expected to be a monitored root's Id.
        /// </summary>
        public async Task<long> CalculateTotalLengthAsync(long folderId, CancellationToken ct = default)
        {
            return await _fileRepo.SumAsync(f => f.Length, f => f.MonitoredFolderId == folderId && f.DeletedAt == null);
        }

        /// <summary>
        /// Same sum limited to files that also have SynchedAt set.
        /// </summary>
        public async Task<long> CalculateVersionedLengthAsync(long folderId, CancellationToken ct = default)
        {
            return await _fileRepo.SumAsync(f => f.Length,
                f => f.MonitoredFolderId == folderId &&
                     f.DeletedAt == null &&
                     f.SynchedAt != null);
        }

        /// <summary>
        /// Deletes the cloud folder when asked, when the folder has a CloudId and when the cloud
        /// service is online, then stamps the local row and queues the local subtree delete.
        /// Example: deleteFromCloud true, CloudId set, service offline: the &amp;&amp; chain stops
        /// before the API call, the flag is false, and only the log line is written while the local
        /// row stays as it is.
        /// </summary>
        public async Task DeleteAsync(Folder folder, bool deleteFromCloud = true, CancellationToken ct = default)
        {
            var deletionFromCloudSucceeded =
                    deleteFromCloud && folder.CloudId.HasValue
                    && Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online
                    && await _folderApi.DeleteFolderAsync(folder, folder.CloudId.Value)
                ;

            if (!deleteFromCloud || !folder.CloudId.HasValue || !deletionFromCloudSucceeded)
            {
                Logger.LogDebug(
                    "Cloud folder not deleted. {desc}  Folder: '{folderId}-{folderPath}'",
                    !deleteFromCloud
                        ? "Delete not requested"
                        : !folder.CloudId.HasValue
                            ? "Doesn't have a CloudId"
                            : Context.Runtime.CloudServiceStatus != CloudServiceStatus.Online
                                ? "Cloud service is unavailable"
                                : "Delete request failed!",
                    folder.Id,
                    folder.Path);
            }

            // The local record and subtree are marked deleted when no cloud delete was asked for or
            // possible (no CloudId), or after a successful cloud delete.
            if (!deleteFromCloud || !folder.CloudId.HasValue || deletionFromCloudSucceeded)
            {
                if (deleteFromCloud)
                {
                    if (folder.CloudId.HasValue)
                    {
                        Logger.LogDebug("Cloud folder deleted. Folder: '{folderId}-{folderPath}'", folder.Id, folder.Path);
                    }
                }

                // An earlier DeletedAt is kept; the row is saved before the queued delete, which
                // reuses this same DeletedAt for its SQL timestamps.
                folder.DeletedAt = folder.DeletedAt ?? DateTime.Now;
                await _folderRepo.UpdateAsync(folder);
                await DeleteFromLocalAsync(folder, ct);
            }
        }

        /// <summary>
        /// Only enqueues the folder: the task completes once the block accepts it, not when the SQL
        /// finishes. Errors raised while posting are logged here, errors during the delete by
        /// DeleteFromLocalWithChildrenAsync.
        /// </summary>
        public async Task DeleteFromLocalAsync(Folder folder, CancellationToken ct = default)
        {
            try
            {
                await _deleteFromLocalWithChildrenBlock.SendAsync(folder, ct);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Folder deleted from local index failed! Folder: {Id}-{BackupFolderPath}", folder.Id, folder.Path);
            }
        }

        public async Task<RelationResultType> GetRelationToOngoingLocalDeleteTasksAsync(long folderId)
        {
            var folder = await _folderRepo.GetAsync(folderId);
            return await GetRelationToOngoingLocalDeleteTasksAsync(folder);
        }

        /// <summary>
        /// Places a folder relative to deletes currently running: its own Id running gives
        /// SelfInScope, a running folder whose path starts with this folder's path gives
        /// ChildInScope, and one whose path is contained in this folder's path gives ParentInScope,
        /// checked in that order. Example: for C:\Data, a running C:\Data\x gives ChildInScope and
        /// a running C:\ gives ParentInScope.
        /// </summary>
        public async Task<RelationResultType> GetRelationToOngoingLocalDeleteTasksAsync(Folder folder)
        {
            // Keys are copied once, so both count queries test against the same set while deletes
            // keep finishing.
            var folderIds = _cancellationData.Keys.ToHashSet();

            if (folderIds.Contains(folder.Id))
            {
                return RelationResultType.SelfInScope;
            }

            if (await _folderRepo.CountAsync(item => folderIds.Contains(item.Id) && item.Path.StartsWith(folder.Path)) > 0)
            {
                return RelationResultType.ChildInScope;
            }

            else if (await _folderRepo.CountAsync(item => folderIds.Contains(item.Id) && folder.Path.Contains(item.Path)) > 0)
            {
                return RelationResultType.ParentInScope;
            }

            return RelationResultType.NotInScope;
        }

        public async Task<FolderInfo> GetCloudFolderAsync(Folder folder)
        {
            return await GetCloudFolderByCloudIdAsync(folder);
        }

        public async Task<FolderInfo> GetCloudFolderByLocalIdAsync(long folderId)
        {
            var folder = await _folderRepo.GetAsync(folderId);
            return await GetCloudFolderByCloudIdAsync(folder);
        }

        /// <summary>
        /// Returns null without calling the API when the folder has no CloudId.
        /// </summary>
        public async Task<FolderInfo> GetCloudFolderByCloudIdAsync(Folder folder)
        {
            FolderInfo folderCloudInfo = folder.CloudId.HasValue
                ? await _folderApi.GetCloudFolderAsync(folder, folder.CloudId.Value)
                : null;
            
            return folderCloudInfo;
        }

        /// <summary>
        /// Loads the folder's parent and cloud metadata, derives its monitoring status and managed
        /// type, saves it and marks it ensured; a null or already ensured folder comes back
        /// unchanged. A folder with a CloudId under a parent without one raises the parent-CloudId
        /// activity exception, which goes through ProcessActivityExceptionAsync, and a null result
        /// from that makes this method return null. A folder without a CloudId ends with
        /// CloudFolder set to null.
        /// </summary>
        public async Task<Folder> EnsureFolderAsync(Folder folder)
        {
            if (folder == null || folder.IsEnsured)
            {
                return folder;
            }
            Folder persistedFolder = folder;

            var parent = folder.Parent ?? (folder.ParentId != null ? await _folderRepo.GetAsync(folder.ParentId.Value) : null);
            FolderInfo cloudFolder = null;

            try
            {
                if (folder.CloudId.HasValue)
                {
                    if (parent != null && parent.CloudId == null)
                    {
                        throw Context.MessageFactory.CreateActivityException(
                            this,
                            ActivityOrigin.LocalService,
                            ActivityDomain.FolderBackup,
                            ActivityCharacteristics.Execute,
                            ActivityExceptionType.Error,
                            FolderParentCloudIdNotFoundErrorCode,
                            "",
                            "Parent folder's CloudId is null!",
                            null);
                    }

                    // Loaded CloudFolder metadata is reused; the API is called only when none is
                    // present.
                    var folderMetadataFromCloud = folder.CloudFolder ?? (folder.CloudId.HasValue ? await _folderApi.GetCloudFolderAsync(folder, folder.CloudId.Value) : null);
                    cloudFolder = folderMetadataFromCloud;
                }
            }
            catch (ActivityException e)
            {
                folder = await ProcessActivityExceptionAsync(e.AttachSubject<Folder>(folder));
            }

            if (folder == null)
            {
                return null;
            }

            folder.CloudFolder = cloudFolder;
            // A Monitored folder takes its parent's status when a parent is known; any other
            // status is kept. Example: a Monitored folder under a parent with a different status
            // takes that status, while a folder not Monitored keeps its own.
            folder.MonitoringStatus = folder.MonitoringStatus == ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored ?
                                                    parent?.MonitoringStatus ?? folder.MonitoringStatus :
                                                    folder.MonitoringStatus;
            folder.ManagedType = folder.ParentId == null ? ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredRoot : ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;

            if (folder.Id == 0)
            {
                folder = await _folderRepo.CreateAsync(folder);
            }
            else
            {
                folder = await _folderRepo.UpdateAsync(folder);
            }

            // The saved instance may differ from the one passed in, so the values not stored by
            // the repository (change source, cloud metadata, parent and the ensured flag) are
            // copied onto it from the captured originals.
            folder.ChangeDetectedBy = persistedFolder.ChangeDetectedBy;
            folder.CloudFolder = cloudFolder;
            folder.Parent = parent;
            folder.IsEnsured = true;
            return folder;
        }

        /// <summary>
        /// Runs on the delete block: registers a cancellation source under the folder Id, fills in
        /// the root or sub-folder query template and runs it as one command, then always
        /// unregisters and disposes the source. The root template is chosen when ParentId is null
        /// and is keyed by the folder Id as MonitoredFolderId; the sub template is keyed by path
        /// prefix and Id.
        /// </summary>
        private async Task DeleteFromLocalWithChildrenAsync(Folder parentFolder)
        {
            var cancellationTokenSource = _cancellationData.GetOrAdd(parentFolder.Id, _ => new CancellationTokenSource());
            try
            {
                var startDateTime = DateTime.Now;
                // A DeletedAt already set, as DeleteAsync saves it, wins, so the SQL timestamps
                // match the stored row; it is written as text with milliseconds for the SQL
                // literals.
                parentFolder.DeletedAt = parentFolder.DeletedAt ?? startDateTime;

                var query = parentFolder.ParentId == null ? RootFolderLocalDeleteQuery : SubFolderLocalDeleteQuery;
                // Replace does nothing for placeholders a template lacks, so one chain serves both
                // templates; single quotes in the path are doubled so the literal stays valid SQL.
                query = query
                    .Replace("{MONITORED_FOLDER_ID}", parentFolder.Id.ToString())
                    .Replace("{DELETE_DATE_TIME}", parentFolder.DeletedAt.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                    .Replace("{MANAGED_TYPE_CODE}", 256.ToString())
                    .Replace("{MONITORING_STATUS_CODE}", 2.ToString())
                    .Replace("{FOLDER_PATH}", parentFolder.Path.Replace("'", "''"))
                    .Replace("{DIRECTORY_SEPARATOR}", Path.DirectorySeparatorChar.ToString())
                    .Replace("{FOLDER_ID}", parentFolder.Id.ToString());
                await _fileRepo.ExecuteSqlCommandAsync(query, cancellationTokenSource.Token);

                Logger.LogInformation("Folder local delete completed. Folder: {parentFolderId}-{parentFolderPath}, Took: {timeSpan}",
                    parentFolder.Id,
                    parentFolder.Path,
                    DateTime.Now - startDateTime);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Folder local delete failed! Folder: {Id}-{BackupFolderPath}", parentFolder.Id, parentFolder.Path);
            }
            finally
            {
                // Removal in finally keeps _cancellationData limited to deletes still running,
                // which GetRelationToOngoingLocalDeleteTasksAsync depends on.
                if (_cancellationData.TryRemove(parentFolder.Id, out var removedTokenSource))
                {
                    removedTokenSource.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the non-deleted files whose ParentId is folderId, meaning direct children only,
        /// as a materialised list.
        /// </summary>
        public async Task<IEnumerable<File>> GetFilesAsync(long folderId, bool recursive = false, CancellationToken ct = default)
        {
            return await _fileRepositoryFactory.ScopeAsync(async repository =>
            {
                return (await repository.QueryLazyAsync(f => f.ParentId == folderId && f.DeletedAt == null)).ToList();
            });
        }

        /// <summary>
        /// Loads either every non-deleted file under the folder's path, by a LIKE on the path plus
        /// separator, or only its direct children, then filters in memory by search word and by
        /// sync state or size, counts, and pages. Paging applies only when Page and PerPage are
        /// both positive, and pages are 1-based. Example: Page 3, PerPage 20 skips 40 and takes 20,
        /// while totalItems counts every match.
        /// </summary>
        public async Task<PaginationResponse<File>> GetFilteredFilesAsync(FilterRequest request, CancellationToken ct = default)
        {
            IEnumerable<File> files;

            if (request.Recursive)
            {
                var folder = await _folderRepo.GetAsync(request.FolderId);
                var path = $"{folder.Path}{Path.DirectorySeparatorChar}";
                files = await _fileRepositoryFactory.ScopeAsync(async repository =>
                    await (await repository.QueryLazyAsync(f => EF.Functions.Like(f.Path, $"{path}%") && f.DeletedAt == null)).ToListAsync(ct));
            }
            else
            {
                files = await _fileRepositoryFactory.ScopeAsync(async repository =>
                    await (await repository.QueryLazyAsync(f => f.ParentId == request.FolderId && f.DeletedAt == null)).ToListAsync(ct));
            }

            if (!string.IsNullOrEmpty(request.SearchWord))
            {
                // The search is an ordinal, case-sensitive substring test on the full path.
                files = files.Where(f => f.Path.Contains(request.SearchWord));
            }

            switch (request.Type)
            {
                case FilterType.Synced:
                    files = files.Where(f => f.SynchedAt != null);
                    break;
                case FilterType.NotSynced:
                    files = files.Where(f => f.SynchedAt == null);
                    break;
                case FilterType.BigFiles:
                    // Big files are those strictly longer than 2147483648 bytes; a file of exactly
                    // that length is excluded.
                    files = files.Where(f => f.Length > 2147483648L);
                    break;
            }

            // The count is taken before paging so the pagination information reports every match;
            // the deferred filters run again when the page itself is enumerated.
            var totalItems = files.Count();

            if (request.PaginationRequest.Page > 0 && request.PaginationRequest.PerPage > 0)
            {
                files = files.Skip((request.PaginationRequest.Page - 1) * request.PaginationRequest.PerPage).Take(request.PaginationRequest.PerPage);
            }

            var information = Context.ObjectFactory.CreatePaginationInformation(request.PaginationRequest.Page, request.PaginationRequest.PerPage, totalItems);
            return Context.ObjectFactory.CreateFilesPageResponse(files, information);
        }


        /// <summary>
        /// Returns the direct child folders of folderId, including deleted ones, since no DeletedAt
        /// filter is applied.
        /// </summary>
        public async Task<IEnumerable<Folder>> GetFoldersAsync(long folderId, bool recursive = false, CancellationToken ct = default)
        {
            return await _folderRepositoryFactory.ScopeAsync(async repository =>
            {
                return (await repository.QueryLazyAsync(f => f.ParentId == folderId)).ToList();
            });
        }

        /// <summary>
        /// Builds the policy folder list from configuration. With the new method each known-folder
        /// entry expands into one folder per actual path resolved from the non-deleted known user
        /// profiles, each flagged as known and keeping the configured path, while other entries
        /// pass through as they are. The older method clones each entry, resolves known folders
        /// against the current OS user, and drops entries whose path equals the text of
        /// KnownFolder.Unknown.
        /// </summary>
        public async Task<IEnumerable<Folder>> GetPolicyFolders(bool useNewMethodology)
        {
            if (useNewMethodology)
            {
                var localKnownFolderPathDefinitions = await _knownUserProfileRepository.QueryAsync(item => item.DeletedAt == null);
                return Context.Configuration.PolicyFolders.List
                            .CloneAsMutableCollection()
                            .SelectMany(item => item.IsKnownFolder
                                ? item.ResolveActualPath(localKnownFolderPathDefinitions)
                                        .Select(path =>
                                        {
                                            var folder = Context.ObjectFactory.CreateFolder(path);
                                            folder.IsKnownFolder = true;
                                            folder.KnownFolderPath = item.Path;
                                            return folder;
                                        })
                                : new[] { item }
                            )
                            .ToList();
            }

            var listClone = Context.Configuration.PolicyFolders.List
                .Select(folder => folder.Clone())
                .ToList();

            foreach (var folder in listClone)
            {
                if (folder.IsKnownFolder)
                {
                    folder.Path = folder.ResolveActualPath(Context.Runtime.CurrentOsUser);
                }
            }

            return listClone.Where(f => f.Path != ManagedFileSystemEntry.KnownFolder.Unknown.ToString());
        }

        /// <summary>
        /// Entry point for folder events from the file system. Renamed and All events are handled
        /// even when cancellation is requested or the component is not running; other change types
        /// are dropped with a warning in either case. Moved events are queued to the move block, so
        /// this call returns before the move is applied.
        /// </summary>
        public async Task HandleChangeAsync(FileSystemChangeEvent arg, CancellationToken ct = default)
        {
            // Used for the All change type: the folder stored at the path, if any, gets a full
            // cloud and local delete.
            async Task HandleChangeExceptionAsync(string path, CancellationToken cancellationToken)
            {
                var folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == path);
                if (folder != null)
                {
                    await DeleteAsync(folder, true, cancellationToken);
                }
            }

           if (arg.ChangeType != FileSystemChangeTypes.Renamed && arg.ChangeType != FileSystemChangeTypes.All && ct.IsCancellationRequested)
            {
                Logger.LogWarning("Folder change ignored. Cancellation requested: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }

            if (arg.ChangeType != FileSystemChangeTypes.Renamed && arg.ChangeType != FileSystemChangeTypes.All && !IsRunning())
            {
                Logger.LogWarning("Folder change ignored. Component is not running: {argPath} {argChangeType}", arg.Path, arg.ChangeType);
                return;
            }

            switch (arg.ChangeType)
            {
                case FileSystemChangeTypes.Renamed:
                {
                    // The folder is loaded with its Parent and renamed locally and in the cloud;
                    // ChangeDetectedBy is set on the returned instance after the rename and is not
                    // saved here.
                    var folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == arg.OldPath, "Parent");
                    if (folder != null)
                    {
                        await RenameAsync(folder, arg.Path, ct);
                        folder.ChangeDetectedBy = FilesystemChangeDetectionSource.FilesystemRenameEvent;
                    }
                    break;
                }
                case FileSystemChangeTypes.Created:
                {
                    await HandleFolderCreateAsync(arg.Path, FilesystemChangeDetectionSource.FilesystemCreateEvent, ct);
                    break;
                }
                case FileSystemChangeTypes.All:
                {
                    await HandleChangeExceptionAsync(arg.Path, ct);
                    break;
                }
                case FileSystemChangeTypes.Moved:
                {
                    var newFolder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == arg.OldPath);
                    if (newFolder == null)
                    {
                        // An unindexed source path means there is nothing to move, so the
                        // destination is indexed as a new folder instead.
                        await HandleFolderCreateAsync(arg.Path, FilesystemChangeDetectionSource.FilesystemMoveEvent, ct);
                        break;
                    }

                    newFolder.NewPath = arg.Path;
                    newFolder.ChangeDetectedBy = FilesystemChangeDetectionSource.FilesystemMoveEvent;
                    // The block has no bounded capacity, so SendAsync completes as soon as the
                    // folder is accepted; MoveAsync runs later on the block's single worker.
                    await _moveBlock.SendAsync(newFolder);
                    break;
                }
            }
        }

        /// <summary>
        /// Purges folder rows whose DeletedAt is at least 60 days old; rows with no DeletedAt never
        /// match. Their files, matched by ParentId, are removed by raw SQL first, then the folders
        /// are deleted as a range, ordered by ParentId and then Id, both descending. Example: a
        /// folder deleted 61 days ago is purged, one deleted 59 days ago stays. Errors are logged
        /// and swallowed.
        /// </summary>
        public async Task ClearOutdatedFolderAsync()
        {
            try
            {
                var dateLimit = DateTime.Now - TimeSpan.FromDays(60);
                var outdatedFolders = (await _folderRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(folder => folder.DeletedAt <= dateLimit))
                        .OrderByDescending(item => item.ParentId)
                        .ThenByDescending(item => item.Id)
                        .ToList();
                })).ToList();

                if (outdatedFolders.Any())
                {
                    // The distinct numeric Ids are joined by commas into the IN list, for example
                    // (12,7,3), so the SQL text needs no quoting.
                    var folders = outdatedFolders
                        .Select(folder => folder.Id)
                        .Distinct()
                        .ToArray();
                    var query = $"delete from file where parentId in ({string.Join(',', folders)})";
                    await _fileRepo.ExecuteSqlCommandAsync(query);
                    Logger.LogInformation(
                        "Cleaning up {outdatedFoldersCount} outdated folders. Folders;\n{desc}",
                        outdatedFolders.Count,
                        string.Join("\n", outdatedFolders.Select(folder => $"Cloud Id: {folder.CloudId} Deleted At: {folder.DeletedAt} Path: {folder.Path}"))
                        );
                    await _folderRepo.DeleteRangeAsync(outdatedFolders);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Error clearing outdated folders!");
            }
        }

        /// <summary>
        /// Handles folder activity errors by code: the early-reactivation code pauses 60 seconds
        /// and returns the folder, and every other code returns the folder at once.
        /// ReactivateAsync's failure handler turns the returned folder into a Retry directive.
        /// </summary>
        public async Task<Folder> ProcessActivityExceptionAsync(ActivityException<Folder> exception)
        {
            var folder = exception.Subject;
            var safetySpan = TimeSpan.FromSeconds(60);

            switch (exception.ErrorCode)
            {
                case FolderEarlyReactivationErrorCode:
                    Logger.LogDebug("An early reactivation attempt of a folder was detected. Current process is paused to comply with cloud rules. Folder: '{folderId}-{folderPath}', Standby time: {folderRestoreDelay}", folder.Id, folder.Path, safetySpan);
                    await Task.Delay(safetySpan);
                    return folder;
                default:
                    return folder;
            }
        }

        /// <summary>
        /// Records a cloud folder's Id and metadata on the local folder; a null response raises a
        /// component exception instead of leaving CloudId unset.
        /// </summary>
        private void BindFolderToNewCloudFolder(Folder folder, FolderInfo newCloudFolder)
        {
            if (newCloudFolder == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, $"New cloud folder is null! Local folder: '{folder}'");
            }

            folder.CloudId = newCloudFolder.Id;
            folder.CloudFolder = newCloudFolder;
        }

        /// <summary>
        /// Turns a directory that appeared on disk into an indexed folder and adds it. A vanished
        /// directory, or one whose parent path is not indexed, is ignored and null is returned. A
        /// stored row that has a CloudId and is deleted goes straight back through AddAsync;
        /// otherwise the stored or a newly created folder is attached to its parent and monitored
        /// root and then added.
        /// </summary>
        private async Task<Folder> HandleFolderCreateAsync(string path, FilesystemChangeDetectionSource moveDetectedBy, CancellationToken ct = default)
        {
            if (!Directory.Exists(path))
            {
                Logger.LogWarning("Folder create ignored. Doesn't exist anymore: {argPath}", path);
                return null;
            }

            var folder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == path);
            // A revived row keeps its stored ParentId and MonitoredFolderId; only its managed type
            // and change source are set before AddAsync.
            if (folder is { CloudId: not null, DeletedAt: not null })
            {
                folder.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;
                folder.ChangeDetectedBy = moveDetectedBy;
                return await AddAsync(folder, ct);
            }

            var createdFolder = folder ?? Context.ObjectFactory.CreateFolder(path);
            createdFolder.ManagedType = ManagedFileSystemEntry.ManagedFileSystemEntryType.MonitoredChild;
            createdFolder.MonitoringStatus = ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.Monitored;
            var parentPath = Path.GetDirectoryName(path);
            var parentFolder = await _folderRepo.FirstOrDefaultAsync(f => f.Path == parentPath);
            if (parentFolder == null)
            {
                Logger.LogWarning("Folder create ignored. Considered as an orphan folder: {argPath}", path);
                return null;
            }

            createdFolder.ParentId = parentFolder.Id;
            // The new folder belongs to the parent's monitored root; a direct child of a root belongs
            // to the root itself.
            createdFolder.MonitoredFolderId = parentFolder.MonitoredFolderId ?? parentFolder.Id;
            // The parent is loaded onto the folder so AddAsync can test its CloudId; under a
            // parent without one, AddAsync returns the folder without storing it.
            createdFolder.Parent = await _folderRepo.GetAsync(createdFolder.ParentId.Value);

            createdFolder.ChangeDetectedBy = moveDetectedBy;
            return await AddAsync(createdFolder, ct);
        }
    }
}
