/*
 * Builds and refreshes a local index of files and folders by comparing physical filesystem entries
 * with the file and folder records held in repositories. InspectFileSystemEntriesAsync pairs each
 * physical entry with its index record by path, classifies each pair as new, changed, deleted or
 * unchanged, and links each descriptor to its parent descriptor. IndexFileSystemEntriesAsync runs
 * that inspection, copies physical metadata onto the records, marks every ancestor of a changed
 * entry as changed, works out shell marks, and writes new and modified records in batches of 400
 * through ProcessEntriesPartitionedAsync. Between stages a cancelled token makes the indexing
 * methods raise OnProgressInform with "Cancelled." and return null rather than an empty set.
 * GetLastWriteTime supplies modification times and falls back to an extension method when reading
 * fails.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Autofac;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Exceptions;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry;
using ManagedFileSystemEntryModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using FileSystemEntryModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
/// <summary>
/// Each stage of the operations below is wrapped in ExecuteMeasuredTask or ExecuteMeasuredTaskAsync
/// with an activity name, and several stages loop over the shared descriptors with
/// Parallel.ForEach.
/// </summary>
public class FileSystemEntryManager : ComponentBase<IFileSystemContext>, IFileSystemEntryManager
{
    private readonly IFileSystemEntryFilterer _fileSystemEntryFilterer;
    /// <summary>
    /// Each call yields a new repository; the read paths use it through ScopeAsync, while
    /// IndexFileSystemEntriesAsync keeps one for the whole save step and disposes it with await
    /// using.
    /// </summary>
    private readonly Func<IRepository<File, long>> _fileRepositoryFactory;
    private readonly Func<IRepository<Folder, long>> _folderRepositoryFactory;
    private readonly IDataEntityRepository<Folder, long> _folderRepository;
    private readonly IDataEntityRepository<File, long> _fileRepository;

    /// <summary>
    /// Event handler for when progress informations is got needed to communicate to the end-user.
    /// </summary>
    public event EntryManagerProgressInformEventHandler? OnProgressInform;

    public FileSystemEntryManager(ILifetimeScope lifetimeScope,
                                  IFileSystemEntryFilterer fileSystemEntryFilterer,
                                  Func<IRepository<File,long>> fileRepositoryFactory,
                                  Func<IRepository< Folder,long>> folderRepositoryFactory,
                                  IDataEntityRepository<Folder,long> folderRepository,
                                  IDataEntityRepository<File,long> fileRepository) : base(lifetimeScope)
    {
        _fileSystemEntryFilterer = fileSystemEntryFilterer;
        _fileRepositoryFactory = fileRepositoryFactory;
        _folderRepositoryFactory = folderRepositoryFactory;
        _folderRepository = folderRepository;
        _fileRepository = fileRepository;
    }

    #region Operations
    /// <summary>
    /// ET: Creates filesystem entry indices from given set of filesystem entries.
    /// </summary>
    /// <param name="requestData"></param>
    /// <returns></returns>
    public async Task<IEnumerable<ManagedFileSystemEntry>> GetFileSystemEntriesAsync(IFileSystemDiscoveryRequestData requestData)
    {
        // Folder and file records are read and filtered separately with the same request data and
        // then merged into one sequence.
        var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
                                                                    (await _fileSystemEntryFilterer.FilterFileSystemEntriesAsync(await repository.GetAllLazyAsync(), requestData)).Cast<Folder>());

        // The file results are cast to ManagedFileSystemEntry so they can be joined with the
        // folders; Union drops duplicate records and yields the file entries before the folder
        // entries.
        return (await _fileRepositoryFactory.ScopeAsync(async repository =>
                                                        (await _fileSystemEntryFilterer.FilterFileSystemEntriesAsync(await repository.GetAllLazyAsync(), requestData)).Cast<File>())).Cast<ManagedFileSystemEntry>().Union(folders);
    }
    /// <summary>
    /// ET: Determines discovery (synchronization) information of a set of filesystem entries. Process is top-down.
    /// </summary>
    /// <param name="fileSystemEntries"></param>
    /// <param name="indexInquiryHandler">Performs out-of-scope querying for index entries.
    /// Useful in cases where the full set filesystem entries is partially acquired by searching.
    /// Query the rest of index entries and return needed index entries pertinent to the search </param>
    /// <returns></returns>
    public async Task<IEnumerable<FileSystemEntryDescriptor>> InspectFileSystemEntriesAsync(IEnumerable<FileSystemInfo> fileSystemEntries,
                                                                                            Func<Task<IEnumerable<ManagedFileSystemEntry>>> indexInquiryHandler,
                                                                                            CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before and after every stage; on cancel the caller gets null,
        // not an empty sequence, so callers must test the result for null.
        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Create inital entries, by static values that can be obtained by traversing the filesystem
        IDictionary<string, FileSystemEntryDescriptor>? entryDescriptorDictionary = null;
        // Later steps look descriptors up by an index record's Path and by a computed parent path,
        // so the dictionary keys are expected to be full paths.
        this.ExecuteMeasuredTask(() => entryDescriptorDictionary = Context.ObjectFactory.CreateFileSystemEntryDescriptorDictionary(fileSystemEntries), options =>
        {
            options.ActivityName = "Creating inspection dictionary.";
        });
        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Get existing index entries
        List<ManagedFileSystemEntry>? indexedEntries = null;
        await this.ExecuteMeasuredTaskAsync(async () =>
        {
            IEnumerable<ManagedFileSystemEntry> entries;
            // With a handler the caller decides which records take part, for example records found
            // by a search covering only part of the tree; without one, both repositories are
            // queried for records whose Path is among the dictionary keys.
            if (indexInquiryHandler is object)
            {
                entries = await indexInquiryHandler.Invoke();
            }
            else
            {
                // The keys are copied into an array, so the query predicate captures a fixed list
                // rather than the live dictionary.
                var keyArray = entryDescriptorDictionary!.Keys.ToArray();
                var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
                                                                            (await repository.QueryLazyAsync(entry => keyArray.Contains(entry.Path))).Cast<Folder>());
                entries = (await _fileRepositoryFactory.ScopeAsync(async repository =>
                                                                   (await repository.QueryLazyAsync(entry => keyArray.Contains(entry.Path))).Cast<File>())).Cast<ManagedFileSystemEntry>().Union(folders);
            }

            // ToList runs the lazy queries once, so the matching loop below does not re-run them.
            return indexedEntries = entries.ToList();
        }, options =>
        {
            options.ActivityName = "Reading existing index entries.";
        });
        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Create new index entries whom doesn't have one yet, by mapping metadata of existing index entries.
        this.ExecuteMeasuredTask(() =>
        {
            foreach (var indexedEntry in indexedEntries!)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // A record whose path has a physical entry is attached to that descriptor. A
                // record with no physical peer gets a descriptor of its own without a
                // PhysicalEntry, which the classification below may mark Deleted. For duplicate
                // paths the last record read ends up on the descriptor, because after the first
                // TryAdd later ones take the TryGetValue branch.
                if (entryDescriptorDictionary!.TryGetValue(indexedEntry.Path, out var entryDescriptor))
                {
                    entryDescriptor.ManagedEntry = indexedEntry;
                }
                else
                {
                    entryDescriptorDictionary!.TryAdd(indexedEntry.Path, new FileSystemEntryDescriptor()
                    {
                        ManagedEntry = indexedEntry
                    });
                }
            }
        }, options =>
        {
            options.ActivityName = "Matching current physical entries with existing index entries.";
        });
        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Determine the indexing conditions of physical entries"
        this.ExecuteMeasuredTask(() =>
        {
            foreach (var entryDescriptor in entryDescriptorDictionary!.Values)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Caches the physical write time: the ??= uses below read it from the filesystem
                // at most once per descriptor, and only when a branch actually needs it.
                DateTime? lastWriteTime = null;

                // If entry has no index entry yet, or its index entry is "Monitored", physical entry exists
                // and it is marked as deleted or is not synchronized to the cloud yet.
                if ((entryDescriptor.ManagedEntry is null) ||
                    (entryDescriptor.ManagedEntry.MonitoringStatus == ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored && entryDescriptor.PhysicalEntry is object &&
                    (entryDescriptor.ManagedEntry.DeletedAt is not null || entryDescriptor.ManagedEntry.SynchedAt is null || entryDescriptor.ManagedEntry.CloudId is null)))
                {
                    // Example: a monitored record whose physical file exists but whose SynchedAt
                    // is null lands here as New even if the file is unchanged, as does any
                    // physical entry with no record at all.
                    entryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.New;
                }
                // determine if the entry is unchanged with detecting changes in the last backup state, by using ModifiedAt date.
                else if (entryDescriptor.PhysicalEntry is FileInfo physicalFile &&
                         entryDescriptor.ManagedEntry.DeletedAt is null &&
                         entryDescriptor.ManagedEntry.ModifiedAt != FileSystemExtensions.DefaultValueForCorruptLastWriteTime &&
                         (entryDescriptor.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.File || entryDescriptor.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Service_Folder))
                {
                    // Unchanged needs the monitoring status to agree with the ignore check
                    // (monitored and not ignored, or unmonitored and ignored) and, for a file that
                    // is not ignored, ModifiedAt equal to the current write time. Example:
                    // monitored, not ignored, ModifiedAt 10:00 and write time 10:05 gives
                    // HasChanges; a monitored file that has become ignored, or an unmonitored one
                    // that is not ignored, also gives HasChanges.
                    if ((entryDescriptor.ManagedEntry.MonitoringStatus == ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored) == (!physicalFile.IsIgnoredFile()) &&
                        (physicalFile.IsIgnoredFile() || (entryDescriptor.ManagedEntry.ModifiedAt == (lastWriteTime ??= GetLastWriteTime(entryDescriptor.PhysicalEntry)))))
                    {
                        // entry is unchanged.
                        entryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.NoAction;
                    }
                    else
                    {
                        // entry is modified
                        entryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.HasChanges;
                    }
                }
                // if there is an index entry but there is no physical entry
                else if (entryDescriptor.PhysicalEntry is null &&
                         entryDescriptor.ManagedEntry.DeletedAt is null &&
                         (entryDescriptor.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.File || entryDescriptor.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Service_Folder))
                {
                    // check if entry is monitored or has a backup
                    if ((entryDescriptor.ManagedEntry.MonitoringStatus == ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored ||
                         entryDescriptor.ManagedEntry.SynchedAt is not null || entryDescriptor.ManagedEntry.CloudId is not null) &&
                        entryDescriptor.ManagedEntry?.Type != FileSystemEntryModel.FileSystemEntryType.Drive)
                    {
                        // mark file backup as deleted.
                        entryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;

                        // Reaching here needs a record that is not a Drive and is monitored or was
                        // synced before. In maintenance mode the record is stamped deleted at
                        // once, and that DeletedAt then turns the IndexStatus below into Update.
                        if (Context.Runtime.Application.IsInMaintenanceMode &&
                             entryDescriptor.ManagedEntry is object)
                        {
                            entryDescriptor.ManagedEntry.DeletedAt = DateTime.Now;
                        }
                    }
                    else
                    {
                        // no action.
                        entryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.NoAction;
                    }
                }
                else
                {
                    // no action.
                    entryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.NoAction;
                }

                // Create when there is no record. Update when a maintenance-mode record carries
                // DeletedAt, or when a file's stored ModifiedAt, unless it is the corrupt-time
                // marker, is older than the current write time. Otherwise None, so a stored time
                // newer than the file's gives None even though the branch above calls it
                // HasChanges.
                entryDescriptor.IndexStatus = entryDescriptor.ManagedEntry is null ? FileSystemEntryIndexStatus.Create :
                                              ((Context.Runtime.Application.IsInMaintenanceMode && entryDescriptor.ManagedEntry.DeletedAt is not null) ||
                                               (entryDescriptor.PhysicalEntry is FileInfo && entryDescriptor.ManagedEntry.ModifiedAt != FileSystemExtensions.DefaultValueForCorruptLastWriteTime && entryDescriptor.ManagedEntry.ModifiedAt < (lastWriteTime ??= GetLastWriteTime(entryDescriptor.PhysicalEntry))) ? FileSystemEntryIndexStatus.Update :
                                                                                             FileSystemEntryIndexStatus.None);

                // The parent key is the path cut at its last separator, e.g. "C:\Data\a.txt" gives
                // "C:\Data". With no separator, the empty string included, Substring(0, -1) throws
                // and the empty catch keeps the full path; that path finds the descriptor itself,
                // which the != check rejects.
                var parentPath = (entryDescriptor.PhysicalEntry?.FullName ?? entryDescriptor.ManagedEntry?.Path ?? string.Empty);

                try
                {
                    parentPath = parentPath.Substring(0, parentPath.LastIndexOf(Path.DirectorySeparatorChar));
                }
                catch
                {
                }

                // A parent link only forms when the parent folder is itself in the dictionary,
                // having been found physically or among the index records; otherwise Parent is
                // left unchanged.
                if (entryDescriptorDictionary.TryGetValue(parentPath, out var entryDescriptorParent) && entryDescriptorParent != entryDescriptor)
                {
                    entryDescriptor.Parent = entryDescriptorParent;
                }

                if (entryDescriptor.Parent != null && entryDescriptor.ManagedEntry != null)
                {
                    // The record's Parent becomes null when the parent descriptor has no record or
                    // its record is not a Folder.
                    entryDescriptor.ManagedEntry.Parent = entryDescriptor.Parent?.ManagedEntry as Folder;
                }
            }
        }, options =>
        {
            options.ActivityName = "Inspecting indexing and synchronization status for fs entries.";
        });

        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Values are copied before Clear, so the returned array keeps the descriptors while the
        // dictionary is emptied.
        var results = entryDescriptorDictionary.Values.ToArray();
        entryDescriptorDictionary.Clear();

        return results;
    }

    /// <summary>
    /// ET: Flushes the whole filesystem index (bottom-up & top-down) from specified entries from and to the physical filesystem.
    /// </summary>
    /// <param name="fileSystemEntries"></param>
    /// <returns>Synchronized filesystem descriptors.</returns>
    public async Task<IEnumerable<FileSystemEntryDescriptor>> IndexFileSystemEntriesAsync(IEnumerable<ManagedFileSystemEntry> fileSystemEntries,
                                                                                          Action<IEnumerable<ManagedFileSystemEntry>>? indexedItemProcessor = default,
                                                                                          CancellationToken cancellationToken = default)
    {
        // Physical entries are rebuilt from the given records, and any that come back null are
        // dropped. The handler returns those same records, so no repository query runs.
        // blindSaveDiscoveryResults is true, so every matched existing record is saved as
        // modified.
        return await IndexFileSystemEntriesAsync(fileSystemEntries.Select(entry => entry.GetPhysicalFileSystemEntry()).Where(physicalEntry => physicalEntry != null)!, () => Task.FromResult(fileSystemEntries), indexedItemProcessor, true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// ET: Indexes given entries.
    /// </summary>
    /// <param name="fileSystemEntries"></param>
    /// <param name="indexInquiryHandler">Performs out-of-scope querying for index entries.
    /// Useful in cases where the full set filesystem entries is partially acquired by searching.
    /// Query the rest of index entries and return needed index entries pertinent to the search </param>
    /// <param name="itemIndexingProcessor">Performs out-of-scope processing for new items.
    /// Useful in cases where the new entries requires more processing / tracking in more abstraction level layers.
    /// For example when a filesystem entry is informed to be existing, its iconoverlay must be updated. This delegate 
    /// allows for processing of new entries even before personal cloud is synchronized. So user can has more liveliness in 
    /// their experience with the application.</param>
    /// <returns>Synchronized filesystem descriptors for further processing of events.</returns>
    public async Task<IEnumerable<FileSystemEntryDescriptor>> IndexFileSystemEntriesAsync(IEnumerable<FileSystemInfo> fileSystemEntries,
                                                                                          Func<Task<IEnumerable<ManagedFileSystemEntry>>> indexInquiryHandler,
                                                                                          Action<IEnumerable<ManagedFileSystemEntry>>? itemIndexingProcessor,
                                                                                          bool blindSaveDiscoveryResults,
                                                                                          CancellationToken cancellationToken = default)
    {
        // Read from configuration on each call; ToUpper makes the "MFT" match case-insensitive.
        // When true, UpdateFileSystemEntryWithPhysicalMetadata casts each physical entry to
        // ExtensionSearchFileInfo.
        bool isMftBasedDiscovery = IRuntimeInfo.ConfigurationS.PreferredFileSystemSearchProvider.ToUpper().Contains("MFT");

        // A cancelled inspection returns null, so entryDescriptors may be null; the cancellation
        // check below returns before it is used.
        var entryDescriptors = (await InspectFileSystemEntriesAsync(fileSystemEntries, indexInquiryHandler, cancellationToken))?.ToArray();

        // One profile with PendingUpload status is built here and handed to the generation step
        // for all descriptors.
        var filesystemEntryProfile = Context.ObjectFactory.CreateManagedFileSystemEntryProfile(synchStatus: ManagedFileSystemEntryModel.ManagedFileSystemEntrySynchronizationStatus.PendingUpload);

        #region ET
        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Generation runs only when ObjectFactory is an IFileSystemObjectFactory. Any descriptor
        // still without a ManagedEntry afterwards is filtered out below and takes no further part,
        // including in the returned result.
        this.ExecuteMeasuredTask(() =>
        {
            (Context.ObjectFactory as IFileSystemObjectFactory)?.GenerateManagedFileSystemEntries(entryDescriptors, filesystemEntryProfile);
        }, options =>
        {
            options.ActivityName = "Creating non-existing index entries.";
        });

        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        ManagedFileSystemEntry[]? newEntries = null;
        ManagedFileSystemEntry[]? modifiedEntries = null;
        FileSystemEntryDescriptor[]? entryDescriptorsWithManagedEntry = null;
        bool anySyncStatusChangeDetected = false;

        this.ExecuteMeasuredTask(() =>
        {
            // newEntries must be captured here, before the loop below resets every IndexStatus to
            // None, because Create is what marks a record still to be inserted.
            entryDescriptorsWithManagedEntry = entryDescriptors!.Where(descriptor => descriptor.ManagedEntry is object).ToArray();
            newEntries = entryDescriptorsWithManagedEntry.Where(descriptor => descriptor.IndexStatus == FileSystemEntryIndexStatus.Create).Select(descriptor => descriptor.ManagedEntry).ToArray()!;

            Parallel.ForEach(entryDescriptorsWithManagedEntry, fileSystemEntryDescriptor =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Entries with no physical peer, such as deleted ones, keep their stored metadata.
                if (fileSystemEntryDescriptor.PhysicalEntry is not null)
                {
                    UpdateFileSystemEntryWithPhysicalMetadata(fileSystemEntryDescriptor.ManagedEntry!, fileSystemEntryDescriptor.PhysicalEntry, Logger);
                }

                // A folder inherits IsServiceFolder from its parent record. The flag is set again
                // in the relationship step, after Parent may have changed.
                if (fileSystemEntryDescriptor.ManagedEntry is Folder folder && fileSystemEntryDescriptor.ManagedEntry.Parent is object)
                {
                    folder.IsServiceFolder = fileSystemEntryDescriptor.ManagedEntry.Parent.IsServiceFolder;
                }

                fileSystemEntryDescriptor.IndexStatus = FileSystemEntryIndexStatus.None;
            });
        }, options =>
        {
            options.ActivityName = $"Updating index of existing physical entries.{(anySyncStatusChangeDetected ? " Since un-synced changes detected, the whole index tree will be scanned." : string.Empty)}";
            options.SetAsThreaded(ThreadPriority.Lowest, processPriorityClass: ProcessPriorityClass.BelowNormal);
        });

        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        // Marks to be deleted nodes, existing index entries which does not have any physical entry peer.
        this.ExecuteMeasuredTask(() =>
        {
            // The quota filter runs before propagation, so dropped New and HasChanges entries do
            // not mark their ancestors, while Deleted entries still do.
            if (Context.Runtime.QuotaStatus == CloudServiceQuotaStatus.Unavailable)
            {
                Logger.LogDebug("No quota available. Only deleted filesystem entries will be processed.");

                // No quota, so filter everything out except for deleted entries for not to be processed later.
                foreach (var fileSystemEntryDescriptor in entryDescriptorsWithManagedEntry!)
                {
                    if (fileSystemEntryDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.New ||
                        fileSystemEntryDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.HasChanges)
                    {
                        fileSystemEntryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.NoAction;
                    }
                }
            }

            Parallel.ForEach(entryDescriptorsWithManagedEntry, fileSystemEntryDescriptor =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Each entry that needs action walks its whole chain of parent descriptors and
                // turns every NoAction ancestor into HasChanges, leaving New or Deleted ancestors
                // as they are. Example: a New file under Data\Sub, with both folders at NoAction,
                // marks Sub and Data as HasChanges.
                if (fileSystemEntryDescriptor.SynchStatus != FileSystemEntryDiscoveryStatus.NoAction)
                {
                    // Filesystem entry has changes, parent folder that it resides also needs to be synced.
                    var parent = fileSystemEntryDescriptor.Parent;
                    while (parent is not null)
                    {
                        if (parent.SynchStatus == FileSystemEntryDiscoveryStatus.NoAction)
                        {
                            parent.SynchStatus = FileSystemEntryDiscoveryStatus.HasChanges;
                        }

                        parent = parent.Parent;
                    }
                }
            });
        }, options =>
        {
            options.ActivityName = $"Checking folders for modified sub entries (by the new algorithm).";
            options.SetAsThreaded(ThreadPriority.Lowest, processPriorityClass: ProcessPriorityClass.BelowNormal);
        });

        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }
        #endregion

        #region IT
        // The processor receives newEntries before anything is written to the repositories below,
        // so it can react to new entries ahead of the save.
        if (itemIndexingProcessor is not null)
        {
            this.ExecuteMeasuredTask(() =>
            {
                itemIndexingProcessor?.Invoke(newEntries!);
            }, options =>
            {
                options.ActivityName = $"Invoking external index processor on new entries.";
            });
        }
        #endregion

        this.ExecuteMeasuredTask(() =>
        {
            return Parallel.ForEach(entryDescriptorsWithManagedEntry, descriptor =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Files, and folders that have a MonitoredFolderId, that lack a Parent or a
                // ParentId are re-linked to the parent descriptor's Folder record. They are marked
                // Create when Id is 0 and Update otherwise.
                if ((descriptor.ManagedEntry is File || (descriptor.ManagedEntry is Folder && descriptor.ManagedEntry.MonitoredFolderId is not null)) &&
                    (descriptor.ManagedEntry.Parent is null || descriptor.ManagedEntry.ParentId is null))
                {
                    // re-calculate parent relationships, create those who doesn't exists yet
                    descriptor.ManagedEntry.Parent = descriptor.Parent?.ManagedEntry as Folder;
                    descriptor.IndexStatus = descriptor.ManagedEntry.Id == 0 ? FileSystemEntryIndexStatus.Create : FileSystemEntryIndexStatus.Update;
                }

                // ParentId is cleared on every record after the check above, so the Parent
                // reference is the link handed to the save below.
                descriptor.ManagedEntry.ParentId = null;

                if (descriptor.ManagedEntry is Folder folder && descriptor.ManagedEntry.Parent is object)
                {
                    folder.IsServiceFolder = descriptor.ManagedEntry.Parent.IsServiceFolder;
                }
            });
        }, options =>
        {
            options.ActivityName = $"Setting up the index entries relationships.";
            options.SetAsThreaded(ThreadPriority.Lowest, processPriorityClass: ProcessPriorityClass.BelowNormal);
        });

        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        #region IT
        this.ExecuteMeasuredTask(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // In blind mode every existing record is saved as modified, that is, all matched
            // records minus newEntries. Otherwise only records marked Update are saved, and
            // because every IndexStatus was reset to None earlier, Update here comes only from the
            // relationship step.
            modifiedEntries = blindSaveDiscoveryResults ? entryDescriptorsWithManagedEntry.Select(descriptor => descriptor.ManagedEntry).Except(newEntries).ToArray()! : entryDescriptorsWithManagedEntry.Where(descriptor => descriptor.IndexStatus == FileSystemEntryIndexStatus.Update).Select(descriptor => descriptor.ManagedEntry).ToArray()!;
            anySyncStatusChangeDetected = entryDescriptorsWithManagedEntry.Any(descriptor => descriptor.SynchStatus != FileSystemEntryDiscoveryStatus.NoAction);
        }, options =>
        {
            options.ActivityName = "Preparing entries to process.";
        });
        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }
        #endregion

        this.ExecuteMeasuredTask(() =>
        {
            foreach (var entryDescriptor in entryDescriptorsWithManagedEntry)
            {
                // Service folders always show Service, and entries needing any action show
                // MonitoringPending. NoAction entries take their mark from MonitoringStatus:
                // Pinned and Locked map to Service, and unlisted statuses map to Undetermined.
                entryDescriptor.SynchStatusInstant = entryDescriptor.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Service_Folder ? FilesystemEntryInstantSyncStatus.Service :
                                                            (entryDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.NoAction ? (entryDescriptor.ManagedEntry.MonitoringStatus switch
                                                            {
                                                                ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored => FilesystemEntryInstantSyncStatus.MonitoredNonSynced,
                                                                ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Unmonitored => FilesystemEntryInstantSyncStatus.UnmonitoredSynced,
                                                                ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Pinned => FilesystemEntryInstantSyncStatus.Service,
                                                                ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Locked => FilesystemEntryInstantSyncStatus.Service,
                                                                _ => FilesystemEntryInstantSyncStatus.Undetermined
                                                            }) : FilesystemEntryInstantSyncStatus.MonitoringPending);
            }
        }, options =>
        {
            options.ActivityName = $"Determining shell marks.";
        });

        await this.ExecuteMeasuredTaskAsync(async () =>
        {
            // Both repositories live for the whole save and are disposed when the lambda ends.
            await using var dbFileRepository = _fileRepositoryFactory();
            await using var dbFolderRepository = _folderRepositoryFactory();

            // Folders are created before files, so a new file's parent Folder has already been
            // handed to the repository when the file is inserted. Each call writes its set in
            // batches of 400.
            await ProcessEntriesPartitionedAsync(newEntries!.Where(entry => entry is Folder).Cast<Folder>(), async partition => await dbFolderRepository.CreateRangeAsync(partition), cancellationToken);
            await ProcessEntriesPartitionedAsync(modifiedEntries!.Where(entry => entry is Folder).Cast<Folder>(), async partition => await dbFolderRepository.UpdateRangeAsync(partition), cancellationToken);
            await ProcessEntriesPartitionedAsync(modifiedEntries!.Where(entry => entry is File).Cast<File>(), async partition => await dbFileRepository.UpdateRangeAsync(partition), cancellationToken);
            await ProcessEntriesPartitionedAsync(newEntries!.Where(entry => entry is File).Cast<File>(), async partition => await dbFileRepository.CreateRangeAsync(partition), cancellationToken);

            return Task.CompletedTask;
        }, options =>
        {
            options.ActivityName = $"Saving index changes.";
        });

        if (cancellationToken.IsCancellationRequested)
        {
            OnProgressInform?.Invoke(this, "Cancelled.");
            return null!;
        }

        return entryDescriptorsWithManagedEntry;

        // Updates the index entry with the metadata of its physical peer.
        void UpdateFileSystemEntryWithPhysicalMetadata(ManagedFileSystemEntry indexedEntry, FileSystemInfo physicalEntry, ILogger logger)
        {
            // Only File and Folder records are updated; records of other types, such as drives,
            // keep their stored metadata.
            if (indexedEntry.Type != FileSystemEntryModel.FileSystemEntryType.File && indexedEntry.Type != FileSystemEntryModel.FileSystemEntryType.Folder)
            {
                return;
            }

            if (isMftBasedDiscovery)
            {
                // In MFT mode any FileSystemInfo other than ExtensionSearchFileInfo makes this
                // cast throw. This branch ends after CreatedAt and skips the try/catch guards used
                // below.
                var searchFileInfo = (ExtensionSearchFileInfo)physicalEntry;
                indexedEntry.Name = searchFileInfo.Name;
                indexedEntry.Path = searchFileInfo.FullName;
                indexedEntry.Extension = searchFileInfo.Extension;
                indexedEntry.Length = (long)searchFileInfo.Length;
                indexedEntry.Type = physicalEntry is FileInfo ? FileSystemEntryModel.FileSystemEntryType.File : FileSystemEntryModel.FileSystemEntryType.Folder;

                // The Directory attribute decides the final Type, overriding the FileInfo check
                // just above.
                if ((searchFileInfo.Attributes & FileAttributes.Directory) != 0)
                {
                    indexedEntry.Type = FileSystemEntryModel.FileSystemEntryType.Folder;
                }
                else
                {
                    indexedEntry.Type = FileSystemEntryModel.FileSystemEntryType.File;
                }

                indexedEntry.CreatedAt = searchFileInfo.CreationTime;
                return;
            }

            indexedEntry.Name = physicalEntry.Name;
            indexedEntry.Path = physicalEntry.FullName;
            indexedEntry.Extension = physicalEntry.Extension;

            try
            {
                // Folders get length 0, and so does a file whose Length cannot be read, e.g. one
                // removed since discovery.
                indexedEntry.Length = physicalEntry is FileInfo physicalFile ? physicalFile.Length : 0L;
            }
            catch
            {
                indexedEntry.Length = 0L;
            }

            indexedEntry.Type = physicalEntry is FileInfo ? FileSystemEntryModel.FileSystemEntryType.File : FileSystemEntryModel.FileSystemEntryType.Folder;

            try
            {
                // If CreationTime throws, the error is logged and the GetCreationTime extension
                // supplies the fallback value.
                indexedEntry.CreatedAt = physicalEntry.CreationTime;
            }
            catch (Exception exc)
            {
                logger.LogError(exc, $"Unable to get creation date from filesystem entry: '{physicalEntry.FullName}'!");
                indexedEntry.CreatedAt = physicalEntry.GetCreationTime();
            }
        }
    }


    #endregion

    #region Transformation
    /// <summary>
    /// ET: Processes (creates or updates) entries partialwise. Because of possible memory & performance issues when full bulk processed.
    /// </summary>
    /// <typeparam name="TManagedFileSystemEntry"></typeparam>
    /// <param name="fullSet"></param>
    /// <param name="processingAction"></param>
    /// <param name="cancellationToken"></param>
    private static async Task ProcessEntriesPartitionedAsync<TManagedFileSystemEntry>(IEnumerable<TManagedFileSystemEntry> fullSet,
                                                                                      Func<IEnumerable<TManagedFileSystemEntry>, Task> processingAction, CancellationToken cancellationToken = default) where TManagedFileSystemEntry : ManagedFileSystemEntry
    {
        // An array input is used as it is; any other sequence is enumerated once into an array.
        var fullSetInternal = fullSet as TManagedFileSystemEntry[] ?? fullSet.ToArray();

        int total = fullSetInternal.Length;
        int counter = 0;

        while (counter < total)
        {
            // Cancellation stops between batches without throwing, and batches already passed to
            // processingAction are not undone.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Batches hold at most 400 entries, e.g. 1000 entries give calls of 400, 400 and 200.
            // An empty set makes no call at all.
            int takeAmount = Math.Min(400, total - counter);

            // Each batch is copied into its own list before it is handed to processingAction.
            var partition = fullSetInternal.Skip(counter).Take(takeAmount).ToList();
            await processingAction.Invoke(partition);

            counter += takeAmount;
        }
    }

    #endregion

    #region Utility methods
    /// <summary>
    /// Gets last write time from given filesystem entry. Upon exception, the fallback value of the filesystem extensions is returned.
    /// </summary>
    /// <param name="fileSystemInfo"></param>
    /// <returns></returns>
    public DateTime GetLastWriteTime(FileSystemInfo fileSystemInfo)
    {
        try
        {
            // Here the MFT choice comes from Context.IsMftEnabled(), not from the configuration
            // string read by IndexFileSystemEntriesAsync. In MFT mode the entry is cast to
            // ExtensionSearchFileInfo, and a failed cast is caught like any other read error.
            if (Context.IsMftEnabled())
            {
                return ((ExtensionSearchFileInfo)fileSystemInfo).LastWriteTime;
            }
            else
            {
                return fileSystemInfo.LastWriteTime;
            }
        }
        catch (Exception exc)
        {
            Logger.LogError(exc, $"Unable to get modification date from filesystem entry: '{fileSystemInfo.FullName}'!");
        }

        // Reached only after an exception has been logged; the GetLastWriteTime extension then
        // supplies the fallback value.
        return fileSystemInfo.GetLastWriteTime();
    }
    #endregion
}
