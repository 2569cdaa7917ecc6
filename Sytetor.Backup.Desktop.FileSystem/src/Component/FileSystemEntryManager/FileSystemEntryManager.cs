using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Autofac;
using Domains = Sytetor.Backup.Desktop.Interoperability.Domains;
using ManagedFileSystemEntry = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.ManagedFileSystemEntry;
using ManagedFileSystemEntryModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;
using FileSystemEntryModel = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager
{
    /// <summary>
    ///	 File System Entry Manager
    /// </summary>
    public class FileSystemEntryManager : ComponentBase<IFileSystemContext>, IFileSystemEntryManager
    {
        #region Events

        /// <summary>
        ///	 By using this event other components can subscribe to current component's progress and activity data
        /// </summary>
        public event EntryManagerProgressInformEventHandler? OnProgressInform;

        #endregion //Events

        #region Data Members

        /// <summary>
        ///	 Component with ability to filter filesystem entries concerning user's file patterns subscriptions and exceptions, 
        ///		user configured ignoring rules, extension and predefined exceptional patterns
        /// </summary>
        private readonly IFileSystemEntryFilterer _fileSystemEntryFilterer;

        #endregion //Data Members

        #region Factories

        /// <summary>
        ///	 File repository factory to to obtain file entry repositories
        /// </summary>
        private readonly Func<IRepository<Domains.DataAccess.Model.File, long>> _fileRepositoryFactory;

        /// <summary>
        ///	 Folder repository factory to to obtain folder entry repositories
        /// </summary>
        private readonly Func<IRepository<Domains.DataAccess.Model.Folder, long>> _folderRepositoryFactory;

        #endregion //Factories

        #region Repository Services

        /// <summary>
        ///	 Repository to access filesystem folder entries
        /// </summary>
        private readonly IDataEntityRepository<Domains.DataAccess.Model.Folder, long> _folderRepository;
        
        /// <summary>
        ///	 Repository to access filesystem file entries
        /// </summary>
        private readonly IDataEntityRepository<Domains.DataAccess.Model.File, long> _fileRepository;

        #endregion

        #region Construction

        /// <summary>
        ///	 Initializes new instance of the <see cref="FileSystemEntryManager"/> class.
        /// </summary>
        /// <param name="lifetimeScope">Current lifetime scope of this component</param>
        /// <param name="fileSystemEntryFilterer">Component to filter file system entries</param>
        /// <param name="fileRepositoryFactory">Factory to main data access file repository</param>
        /// <param name="folderRepositoryFactory">Factory to main data access folder repository</param>
        /// <param name="folderRepository">Repository service to access folder entry records</param>
        /// <param name="fileRepository">Repository service to access file entry records</param>
        public FileSystemEntryManager(ILifetimeScope lifetimeScope,
                                      IFileSystemEntryFilterer fileSystemEntryFilterer,
                                      Func<IRepository<Domains.DataAccess.Model.File, long>> fileRepositoryFactory,
                                      Func<IRepository<Domains.DataAccess.Model.Folder, long>> folderRepositoryFactory,
                                      IDataEntityRepository<Domains.DataAccess.Model.Folder, long> folderRepository,
                                      IDataEntityRepository<Domains.DataAccess.Model.File, long> fileRepository) : base(lifetimeScope)
        {
            _fileSystemEntryFilterer = fileSystemEntryFilterer;
            _fileRepositoryFactory = fileRepositoryFactory;
            _folderRepositoryFactory = folderRepositoryFactory;
            _folderRepository = folderRepository;
            _fileRepository = fileRepository;
        }

        #endregion //Construction

        #region Methods

        /// <summary>
        ///	 Fetches file system entries with the specified request data from the discovery index
        /// </summary>
        /// <param name="requestData">
        ///		Request data to filter file system entries from 
        ///		the discovery index by their name, extension, last modfied date, full path etc
        /// </param>
        /// <returns>List of file system entries in the scope of supplied request data</returns>
        public async Task<IEnumerable<Domains.DataAccess.Model.ManagedFileSystemEntry>> GetFileSystemEntriesAsync(IFileSystemDiscoveryRequestData requestData)
        {
            var folders = await _folderRepositoryFactory.ScopeAsync(async repository => 
            {
                // Both repositories are filtered by the same request data.
                return (await _fileSystemEntryFilterer.FilterFileSystemEntriesAsync(await repository.GetAllLazyAsync(), requestData)).Cast<Domains.DataAccess.Model.Folder>();
            });

            // File results come first and folders are appended. Union drops records that compare
            // equal.
            return (await _fileRepositoryFactory.ScopeAsync(async repository =>
            {
                return (await _fileSystemEntryFilterer.FilterFileSystemEntriesAsync(await repository.GetAllLazyAsync(), requestData)).Cast<Domains.DataAccess.Model.File>();
            })).Cast<ManagedFileSystemEntry>().Union(folders);
        }

        /// <summary>
        ///	 Matches file system entries with the entries located in the discovery index
        ///		and infers current indexing and synchronization status for each filesystem
        /// </summary>
        /// <param name="fileSystemEntries">File system entries to inspect</param>
        /// <param name="indexInquiryHandler">Delegate method to perform index inquiry</param>
        /// <param name="cancellationToken">Token to cancel operation</param>
        /// <returns>List of indexing descriptors for each file system entry part of parameters</returns>
        public async Task<IEnumerable<FileSystemEntryDescriptor>?> InspectFileSystemEntriesAsync(
            IEnumerable<FileSystemInfo> fileSystemEntries,
            Func<Task<IEnumerable<ManagedFileSystemEntry>>>? indexInquiryHandler,
            CancellationToken cancellationToken = default)
        {
            /*
             *  Raw filesystem entries matched with the managed entries. 
             *  Record of such matching recognized as FileSystemEntryDescriptor
             */

            IDictionary<string, FileSystemEntryDescriptor>? entryDescriptorDictionary = null;
            //  Informs subscribers about cancellation and returns an empty result
            IEnumerable<FileSystemEntryDescriptor>? Cancel()
            {
                // Callers receive null, not an empty sequence, on cancellation.
                OnProgressInform?.Invoke(this, "Cancelled.");
                return null;
            }

            //  Reads index entries whose paths are part of the inspection dictionary
            async Task<IEnumerable<ManagedFileSystemEntry>> ReadIndexedEntriesAsync()
            {
                // Only paths seen on disk are queried. Index records under other paths are not
                // loaded and so are never reported as missing.
                var keyArray = entryDescriptorDictionary!.Keys.ToArray();

                var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(entry => keyArray.Contains(entry.Path))).Cast<Domains.DataAccess.Model.Folder>();
                });

                return (await _fileRepositoryFactory.ScopeAsync(async repository =>
                {
                    return (await repository.QueryLazyAsync(entry => keyArray.Contains(entry.Path))).Cast<Domains.DataAccess.Model.File>();
                })).Cast<ManagedFileSystemEntry>().Union(folders);
            }

            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //By creating folder and file DTOs from filesystem entries and adding then to list to process
            // Matching below is an exact key lookup. Stored index paths must therefore have the
            // same form as FileSystemInfo.FullName, under whatever comparer the factory gives the
            // dictionary.
            ExecuteMeasuredTask<IDictionary<string, FileSystemEntryDescriptor>?>(() =>
            {
                return entryDescriptorDictionary = Context.ObjectFactory.CreateFileSystemEntryDescriptorDictionary(fileSystemEntries);
            },
            options => options.ActivityName = "Creating inspection dictionary.");
            //if other required data informed by the caller, use it as indexed entries. Otherwise, use repository data
            //Retrieve existing entries in the index for the inspected filesystem entries
            
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            List<ManagedFileSystemEntry>? indexedEntries = null;
            // A supplied handler replaces the repository read entirely. ToList materialises the
            // result once so the merge loop does not enumerate it again.
            await ExecuteMeasuredTaskAsync(async () => indexedEntries = (indexInquiryHandler is not null ?
                await indexInquiryHandler() : await ReadIndexedEntriesAsync())
                .ToList(),
            options => options.ActivityName = "Reading existing index entries.");
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Merge discovered and managed entries
            ExecuteMeasuredTask(() =>
            {
                foreach (var indexedEntry in indexedEntries!)
                {
                    // Returning only leaves the measured task. The check after it turns a
                    // cancellation into the Cancel result.
                    if (cancellationToken.IsCancellationRequested) return;

                    // Index records with no matching disk path are added as descriptors without a
                    // physical entry, which is how missing files are detected. When two records
                    // share a path, the later one replaces the earlier one's ManagedEntry.
                    if (entryDescriptorDictionary!.TryGetValue(indexedEntry.Path, out FileSystemEntryDescriptor? fileSystemEntryDescriptor))
                        fileSystemEntryDescriptor.ManagedEntry = indexedEntry;
                    else
                        entryDescriptorDictionary.TryAdd(indexedEntry.Path,new FileSystemEntryDescriptor { ManagedEntry = indexedEntry });
                }
            },
            options => options.ActivityName = "Matching current physical entries with existing index entries.");
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Determine sync status off all entries
            ExecuteMeasuredTask(() =>
            {
                foreach (var value in entryDescriptorDictionary!.Values)
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    // Read at most once per entry through ??=. The Modified test and the index
                    // status decision share it, so a slow or failing read happens only once.
                    DateTime? lastWriteTime = null;
                    bool isIgnored;

                    // && binds tighter than ||. An entry is New when it has no index record, or
                    // when it is monitored, still exists on disk, and is not fully synced. Fully
                    // synced means not deleted, with both SynchedAt and CloudId set.
                    if (value.ManagedEntry is null || value.ManagedEntry.MonitoringStatus == ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored && value.PhysicalEntry is not null &&
                        !(value.ManagedEntry.DeletedAt == null && value.ManagedEntry.SynchedAt != null && value.ManagedEntry.CloudId != null))
                    {
                        value.SynchStatus = FileSystemEntryDiscoveryStatus.New;
                    }
                    else if (value.PhysicalEntry is FileInfo fileInfo && value.ManagedEntry!.DeletedAt == null && value.ManagedEntry.ModifiedAt != FileSystemExtensions.DefaultValueForCorruptLastWriteTime && 
                        (value.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.MonitoredChild ||
                        value.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Ignored) &&
                        ((value.ManagedEntry.MonitoringStatus == ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored) == (isIgnored = fileInfo.IsIgnoredFile(true, true)) ||
                        !isIgnored && (value.ManagedEntry.ModifiedAt != (lastWriteTime ??= GetLastWriteTime(value.PhysicalEntry)) ||
                        value.ManagedEntry.Length != fileInfo.Length)))
                    {
                        // Only files and excluded entries that exist on disk, are not deleted and
                        // do not carry the corrupt-timestamp placeholder qualify. They count as
                        // Modified when the monitored flag equals the ignore state, i.e. a
                        // monitored file is now ignored or an unmonitored one no longer is. They
                        // also count when a non-ignored file differs in write time or length.
                        // isIgnored is always assigned before it is read, because the equality
                        // operand is evaluated first.
                        value.SynchStatus = FileSystemEntryDiscoveryStatus.Modified;
                    }
                    else if (value.PhysicalEntry is null && value.ManagedEntry!.DeletedAt == null &&
                        (value.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.MonitoredChild ||
                        value.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Ignored) &&
                        (value.ManagedEntry.MonitoringStatus == ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored || value.ManagedEntry.SynchedAt != null || value.ManagedEntry.CloudId != null) &&
                        value.ManagedEntry.Type != FileSystemEntryModel.FileSystemEntryType.Virtual)
                    {
                        // Reached only for index records with no file on disk that are not
                        // deleted, are files or excluded entries, are not drives, and are
                        // monitored or were synced or uploaded before.
                        value.SynchStatus = FileSystemEntryDiscoveryStatus.Deleted;

                        // In maintenance mode the record is not stamped deleted. Only records that
                        // already had DeletedAt set then get the Updating index status.
                        if (!Context.Runtime.Application.IsInMaintenanceMode)
                            value.ManagedEntry.DeletedAt = DateTime.Now;
                    }
                    else
                        value.SynchStatus = FileSystemEntryDiscoveryStatus.Existing;

                    //By adding 'New Filesystem' type to decide further index status
                    value.IndexStatus = value.ManagedEntry is not null ? 
                        (Context.Runtime.Application.IsInMaintenanceMode && value.ManagedEntry.DeletedAt is not null) ||
                        (value.PhysicalEntry is FileInfo && value.ManagedEntry.ModifiedAt != FileSystemExtensions.DefaultValueForCorruptLastWriteTime &&
                         value.ManagedEntry.ModifiedAt < (lastWriteTime ??= GetLastWriteTime(value.PhysicalEntry))) ?
                        FileSystemEntryIndexStatus.Modified :
                        FileSystemEntryIndexStatus.Existing :
                        FileSystemEntryIndexStatus.New;

                    var key = value.PhysicalEntry?.FullName ?? value.ManagedEntry?.Path ?? string.Empty;

                    try
                    {
                        // Cuts the last path segment to get the parent key, e.g. "C:\Data\a.txt"
                        // becomes "C:\Data". With no separator (or an empty key) LastIndexOf gives
                        // -1, the range throws, and the swallowed exception leaves the key as the
                        // entry's own full path.
                        key = key[..key.LastIndexOf(Path.DirectorySeparatorChar)];
                    }
                    catch { }

                    // When the key was not shortened, the lookup finds the descriptor itself. This
                    // identity check stops an entry from becoming its own parent, which would make
                    // the ancestor walk in IndexFileSystemEntriesAsync loop forever.
                    if (entryDescriptorDictionary!.TryGetValue(key, out FileSystemEntryDescriptor? parent) && value != parent)
                        value.Parent = parent;
                    
                    // If the parent descriptor holds a file record or none, the cast yields null
                    // and the index record's Parent is cleared.
                    if (value.Parent is not null && value.ManagedEntry is not null)
                        value.ManagedEntry.Parent = value.Parent?.ManagedEntry as Domains.DataAccess.Model.Folder;
                }
            },
            options => options.ActivityName = "Inspecting indexing and synchronization status for fs entries.");
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Cleanup dictionary before returning value
            var descriptors = entryDescriptorDictionary!.Values.ToArray();
            // The array is taken first, so clearing the dictionary does not empty the returned
            // descriptors.
            entryDescriptorDictionary.Clear();

            return descriptors;
        }
        
        /// <summary>
        ///	 Creates or updates provided filesystem entries in the discovery index 
        ///		with the new or chanced state derived from intended file system objects
        /// </summary>
        /// <param name="fileSystemEntries">File system entries to process</param>
        /// <param name="indexedItemProcessor">Action to get notified when new item index created</param>
        /// <param name="cancellationToken">Token to cancel operation</param>
        /// <returns>List of result indexing descriptors for the processed filesystem entries</returns>
        public async Task<IEnumerable<FileSystemEntryDescriptor>?> IndexFileSystemEntriesAsync(
            IEnumerable<ManagedFileSystemEntry> fileSystemEntries,
            Action<IEnumerable<ManagedFileSystemEntry>>? indexedItemProcessor = default, 
            CancellationToken cancellationToken = default)
        {
            // Index records with no reachable file on disk are dropped from the physical list. The
            // handler hands back the given records instead of querying the repositories, and blind
            // save is on.
            return await IndexFileSystemEntriesAsync(fileSystemEntries.Select(entry => entry.GetPhysicalFileSystemEntry())
                                                                      .Where(physicalEntry => physicalEntry != null)!,
                                                     () => Task.FromResult(fileSystemEntries),
                                                     indexedItemProcessor, 
                                                     true,
                                                     cancellationToken);
        }

        /// <summary>
        ///	 Creates or updates filesystem entries in the discovery index with provided filesystem entries
        /// </summary>
        /// <param name="fileSystemEntries">File system entries to process</param>
        /// <param name="indexInquiryHandler">Delegate to handle index inquiry</param>
        /// <param name="itemIndexingProcessor">Action to get notified when new item index created</param>
        /// <param name="blindSaveDiscoveryResults">Indicates whether blind save mode is on often initial system run</param>
        /// <param name="cancellationToken">Token to cancel operation</param>
        /// <returns>Enumerable list of indexed filesystem entries</returns>
        public async Task<IEnumerable<FileSystemEntryDescriptor>?> IndexFileSystemEntriesAsync(IEnumerable<FileSystemInfo> fileSystemEntries,
                                                                                               Func<Task<IEnumerable<ManagedFileSystemEntry>>> indexInquiryHandler,
                                                                                               Action<IEnumerable<ManagedFileSystemEntry>>? itemIndexingProcessor,
                                                                                               bool blindSaveDiscoveryResults,
                                                                                               CancellationToken cancellationToken = default)
        {
            //  Informs subscribers about cancellation and returns an empty result
            IEnumerable<FileSystemEntryDescriptor>? Cancel()
            {
                // Callers receive null, not an empty sequence, on cancellation.
                OnProgressInform?.Invoke(this, "Cancelled.");
                return null;
            }

            bool isMftBasedDiscovery = IRuntimeInfo.ConfigurationS.PreferredFileSystemSearchProvider.ToUpper().Contains("MFT");
            //  Populates index entry with the data of its physical filesystem entry
            void UpdateManagedFileSystemEntry(ManagedFileSystemEntry indexedEntry, FileSystemInfo physicalEntry, ILogger logger)
            {
                if (indexedEntry.Type != FileSystemEntryModel.FileSystemEntryType.File && indexedEntry.Type != FileSystemEntryModel.FileSystemEntryType.Folder)
                    return;

                // Depends on isMftBasedDiscovery being set before the first call. The cast throws
                // when the entry does not come from the MFT search provider.
                if (isMftBasedDiscovery)
                {
                    var searchFileInfo = (ExtensionSearchFileInfo)physicalEntry;
                    indexedEntry.Name = searchFileInfo.Name;
                    indexedEntry.Path = searchFileInfo.FullName;
                    indexedEntry.Extension = searchFileInfo.Extension;
                    indexedEntry.Length = (long)searchFileInfo.Length;
                    indexedEntry.Type = physicalEntry is FileInfo ? FileSystemEntryModel.FileSystemEntryType.File : FileSystemEntryModel.FileSystemEntryType.Folder;

                    // The Directory attribute bit decides the final type.
                    if ((searchFileInfo.Attributes & FileAttributes.Directory) != 0)
                        indexedEntry.Type = FileSystemEntryModel.FileSystemEntryType.Folder;
                    else
                        indexedEntry.Type = FileSystemEntryModel.FileSystemEntryType.File;

                    // This branch returns without the creation-time fallback used for regular
                    // entries.
                    indexedEntry.CreatedAt = searchFileInfo.CreationTime;
                    return;
                }

                indexedEntry.Name = physicalEntry.Name;
                indexedEntry.Path = physicalEntry.FullName;
                indexedEntry.Extension = physicalEntry.Extension;

                try
                {
                    // Folders get length 0. A file that disappears between discovery and this read
                    // also gets 0 instead of an exception.
                    indexedEntry.Length = physicalEntry is FileInfo fileInfo ? fileInfo.Length : 0L;
                }
                catch
                {
                    indexedEntry.Length = 0L;
                }

                indexedEntry.Type = physicalEntry is FileInfo ? FileSystemEntryModel.FileSystemEntryType.File : FileSystemEntryModel.FileSystemEntryType.Folder;

                try
                {
                    indexedEntry.CreatedAt = physicalEntry.CreationTime;
                }
                catch (Exception exc)
                {
                    logger.LogError(exc, $"Unable to get creation date from filesystem entry: '{physicalEntry.FullName}'!");
                    // Falls back to the extension's reader after the direct property throws.
                    indexedEntry.CreatedAt = FileSystemExtensions.GetCreationTime(physicalEntry);
                }
            }

            // Case-insensitive substring match on the configured provider name.

            //Inspect filesystem entries
            var entryDescriptors = (await InspectFileSystemEntriesAsync(fileSystemEntries,indexInquiryHandler, cancellationToken))?.ToArray();
            
            //Create filesystem entry profile to use when populating entity with entry data
            ManagedFileSystemEntryProfile filesystemEntryProfile = Context.ObjectFactory.CreateManagedFileSystemEntryProfile(monitoringStatus: ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored,
                                                                                                                             persistencyStatus: ManagedFileSystemEntryModel.ManagedFileSystemEntryPersistencyStatus.LocalOnly,
                                                                                                                             synchronizationStatus: ManagedFileSystemEntryModel.ManagedFileSystemEntrySynchronizationStatus.UnSynched);

            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            // Creates index records for descriptors that have none. Descriptors still without one
            // afterwards are excluded from everything below.
            ExecuteMeasuredTask(() => 
            {
                //By populating new indexed entries with entity data
                Context.ObjectFactory.GenerateManagedFileSystemEntries(entryDescriptors!,filesystemEntryProfile);
            },
            options => options.ActivityName = "Creating non-existing index entries.");
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            ManagedFileSystemEntry[]? newEntries = null;
            ManagedFileSystemEntry[]? modifiedEntries = null;
            FileSystemEntryDescriptor[]? entryDescriptorsWithManagedEntry = null;
            bool anySyncStatusChangeDetected = false;

            //Query existing index entries and update indexes
            //By retrieving management data for the physical entries existing in the filesystem
            ExecuteMeasuredTask(() =>
            {
                entryDescriptorsWithManagedEntry = entryDescriptors!.Where(descriptor => descriptor.ManagedEntry != null).ToArray();
                // Must be taken before the loop below, which overwrites every IndexStatus with
                // Synced. New here means the descriptor had no index record when inspection ran.
                newEntries = entryDescriptorsWithManagedEntry.Where(descriptor => descriptor.IndexStatus == FileSystemEntryIndexStatus.New).Select(descriptor => descriptor.ManagedEntry!).ToArray();

                Parallel.ForEach(entryDescriptorsWithManagedEntry, fileSystemEntryDescriptor =>
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    if (fileSystemEntryDescriptor.PhysicalEntry != null) 
                        UpdateManagedFileSystemEntry(fileSystemEntryDescriptor.ManagedEntry!, fileSystemEntryDescriptor.PhysicalEntry, Logger);

                    // A folder inherits the service flag from its parent record. It is set again
                    // after relinking below, so a folder with a changed parent picks up the new
                    // parent's flag.
                    if (fileSystemEntryDescriptor.ManagedEntry is Domains.DataAccess.Model.Folder folder && fileSystemEntryDescriptor.ManagedEntry.Parent != null)
                        folder.IsServiceFolder = fileSystemEntryDescriptor.ManagedEntry.Parent.IsServiceFolder;

                    // Every entry is reset to Synced here. That includes entries that inspection
                    // marked Updating because the file on disk was newer. After this, only the
                    // relationship step below can raise an entry to Updating, so in non-blind mode
                    // only those entries are saved as modified.
                    fileSystemEntryDescriptor.IndexStatus = FileSystemEntryIndexStatus.Existing;
                });
            },
            options =>
            {
                options.ActivityName = $"Updating index of existing physical entries.{(anySyncStatusChangeDetected ? " Since un-synced changes detected, the whole index tree will be scanned." : string.Empty)}";
                options.SetAsThreaded(ThreadPriority.Lowest,ProcessPriorityClass.BelowNormal);
            });
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Apply quota limitations and mark parents of changed entries as modified
            ExecuteMeasuredTask(() =>
            {
                // With no quota left, New and Modified are downgraded to Unmodified. Only entries
                // missing on disk still propagate changes up and get the Waiting mark.
                if (Context.Runtime.QuotaStatus == Domains.Application.Model.CloudServiceQuotaStatus.NoQuota)
                {
                    Logger.LogDebug("No quota available. Only deleted filesystem entries will be processed.");

                    foreach (var fileSystemEntryDescriptor in entryDescriptorsWithManagedEntry!)
                        if (fileSystemEntryDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Modified ||
                            fileSystemEntryDescriptor.SynchStatus == FileSystemEntryDiscoveryStatus.New)
                            fileSystemEntryDescriptor.SynchStatus = FileSystemEntryDiscoveryStatus.Existing;
                }

                //By applying quota and configuration limitiations on to the entries
                Parallel.ForEach(entryDescriptorsWithManagedEntry!, fileSystemEntryDescriptor =>
                {
                    if (cancellationToken.IsCancellationRequested) return;
                    if (fileSystemEntryDescriptor.SynchStatus != FileSystemEntryDiscoveryStatus.Existing)
                    {
                        var parent = fileSystemEntryDescriptor.Parent;

                        if (parent != null)
                        {
                            // Every ancestor up to the root is visited. An ancestor that is
                            // already Modified or New keeps its status and the walk continues past
                            // it.
                            while (parent != null)
                            {
                                if (parent.SynchStatus == FileSystemEntryDiscoveryStatus.Existing)
                                    parent.SynchStatus = FileSystemEntryDiscoveryStatus.Modified;

                                parent = parent.Parent;
                            }
                        }
                    }
                })
                .Watch(subject => subject.IsCompleted)
                .WaitFor(true);
            },
            options =>
            {
                options.ActivityName = $"Checking folders for modified sub entries (by the new algorithm).";
                options.SetAsThreaded(ThreadPriority.Lowest, ProcessPriorityClass.BelowNormal);
            });
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Invoke indexed entries processor
            if (itemIndexingProcessor != null)
                ExecuteMeasuredTask(() =>
                {
                    itemIndexingProcessor(newEntries!); //Invoke indexed callback
                },
                options => options.ActivityName = $"Invoking external index processor on new entries.");

            //Connect entries with indexed entries
            long? prohibitedFolderId = null;
            // The first persisted folder without a parent descriptor counts as the root. Which one
            // is chosen depends on dictionary order when several qualify.
            var rootEntry = entryDescriptorsWithManagedEntry!.FirstOrDefault(d => d.Parent == null && d.ManagedEntry is Domains.DataAccess.Model.Folder folder && folder.Id != 0)?.ManagedEntry as Domains.DataAccess.Model.Folder;
            // The root's monitored folder id is preferred, and its own id is used only when that
            // is null.
            if (rootEntry != null)
                prohibitedFolderId = rootEntry.MonitoredFolderId ?? rootEntry.Id;
              
            ExecuteMeasuredTask(() => Parallel.ForEach(entryDescriptorsWithManagedEntry, descriptor =>
            {
                if (cancellationToken.IsCancellationRequested) return;

                bool healed = false;
                if (prohibitedFolderId != null)
                {
                    // Only persisted folders (Id not 0) whose parent descriptor holds a folder
                    // record can be healed.
                    if (descriptor.ManagedEntry is Domains.DataAccess.Model.Folder badFolder && badFolder.Id != 0 &&
                        descriptor.Parent?.ManagedEntry is Domains.DataAccess.Model.Folder goodFolder)
                    {
                        // Such a folder is re-typed and attached to its parent when it is still a
                        // plain Folder or lacks a monitored folder or parent id. It then keeps its
                        // ParentId and is saved as modified.
                        if (badFolder.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.MonitoredChild || badFolder.MonitoredFolderId == null || badFolder.ParentId == null)
                        {
                            badFolder.ManagedType = ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Ignored;
                            badFolder.MonitoredFolderId = prohibitedFolderId.Value;
                            badFolder.Parent = goodFolder;
                            badFolder.ParentId = goodFolder.Id;
                            descriptor.IndexStatus = FileSystemEntryIndexStatus.Modified;
                            healed = true;
                        }
                    }
                }

                if (!healed)
                {
                    // Files, and folders with a monitored folder, that lack Parent or ParentId
                    // take the parent descriptor's folder record. Id 0 means the record was never
                    // saved.
                    if ((descriptor.ManagedEntry is Domains.DataAccess.Model.File || descriptor.ManagedEntry is Domains.DataAccess.Model.Folder && descriptor.ManagedEntry.MonitoredFolderId != null) &&
                        (descriptor.ManagedEntry.Parent == null || descriptor.ManagedEntry.ParentId == null))
                    {
                        descriptor.ManagedEntry.Parent = descriptor.Parent?.ManagedEntry as Domains.DataAccess.Model.Folder;
                        descriptor.IndexStatus = descriptor.ManagedEntry.Id == 0 ? FileSystemEntryIndexStatus.New : FileSystemEntryIndexStatus.Modified;
                    }

                    // Every entry that was not healed loses its ParentId here, even one whose
                    // Parent was not reassigned. Only the Parent navigation then carries the link
                    // into the save.
                    descriptor.ManagedEntry!.ParentId = null;
                }

                if (descriptor.ManagedEntry is Domains.DataAccess.Model.Folder descriptorFolder && descriptor.ManagedEntry.Parent != null)
                    descriptorFolder.IsServiceFolder = descriptor.ManagedEntry.Parent.IsServiceFolder;
            }),
            options => 
            {
                options.ActivityName = "Setting up the index entries relationships.";
                options.SetAsThreaded(ThreadPriority.Lowest, ProcessPriorityClass.BelowNormal);
            });
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Prepare the entries to save to repository
            ExecuteMeasuredTask(() =>
            {
                if (cancellationToken.IsCancellationRequested) return;

                // Blind save writes every existing record back regardless of status. Otherwise
                // only records marked Updating are written.
                modifiedEntries = blindSaveDiscoveryResults ? entryDescriptorsWithManagedEntry.Select(descriptor => descriptor.ManagedEntry!).Except(newEntries!).ToArray() :
                          entryDescriptorsWithManagedEntry.Where(descriptor => descriptor.IndexStatus == FileSystemEntryIndexStatus.Modified).Select(descriptor => descriptor.ManagedEntry!).ToArray();

                // Computed after the quota step, so quota downgrades are already reflected.
                anySyncStatusChangeDetected = entryDescriptorsWithManagedEntry.Any(descriptor => descriptor.SynchStatus != FileSystemEntryDiscoveryStatus.Existing);
            },
            options => options.ActivityName = $"Preparing entries to process.");
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            //Populate SynchStatusInstant field
            ExecuteMeasuredTask(() =>
            {
                foreach (var descriptor in entryDescriptorsWithManagedEntry)
                {
                    // Excluded records are always Ignore. Any change still pending shows Waiting,
                    // and unchanged records map by their monitoring status.
                    descriptor.ManagedEntry!.SynchStatusInstant = descriptor.ManagedEntry.ManagedType == ManagedFileSystemEntryModel.ManagedFileSystemEntryType.Ignored ? FilesystemEntryInstantSyncStatus.Ignored :
                                                                 descriptor.SynchStatus == FileSystemEntryDiscoveryStatus.Existing ? descriptor.ManagedEntry.MonitoringStatus switch
                    {
                        ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.Monitored => FilesystemEntryInstantSyncStatus.Synched,
                        ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.NotMonitored => FilesystemEntryInstantSyncStatus.NotMonitored,
                        ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.ManuallyExcluded => FilesystemEntryInstantSyncStatus.Ignored,
                        ManagedFileSystemEntryModel.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration => FilesystemEntryInstantSyncStatus.Ignored,
                        _ => FilesystemEntryInstantSyncStatus.Unknown,
                    } : FilesystemEntryInstantSyncStatus.SynchPending;
                }
            },
            options => options.ActivityName = $"Determining shell marks.");

            await ExecuteMeasuredTaskAsync(async () =>
            {
                IRepository<Domains.DataAccess.Model.Folder, long> folderRepository;

                await using (var fileRepository = _fileRepositoryFactory())
                await using (folderRepository = _folderRepositoryFactory())
                {
                    // Folders are created before files, so file records can point at parent
                    // folders that already exist in the store. Both repositories are disposed when
                    // the block ends.
                    await ProcessEntriesPartitionedAsync(newEntries!.Where(entry => entry is Domains.DataAccess.Model.Folder).Cast<Domains.DataAccess.Model.Folder>(), async partition => 
                    {
                        await folderRepository.CreateRangeAsync(partition);
                    }, 
                    cancellationToken);

                    await ProcessEntriesPartitionedAsync(modifiedEntries!.Where(entry => entry is Domains.DataAccess.Model.Folder).Cast<Domains.DataAccess.Model.Folder>(), async partition => 
                    {
                        await folderRepository.UpdateRangeAsync(partition);
                    }, 
                    cancellationToken);

                    await ProcessEntriesPartitionedAsync(modifiedEntries!.Where(entry => entry is Domains.DataAccess.Model.File).Cast<Domains.DataAccess.Model.File>(), async partition =>
                    {
                        await fileRepository.UpdateRangeAsync(partition);
                    },
                    cancellationToken);

                    await ProcessEntriesPartitionedAsync(newEntries!.Where(entry => entry is Domains.DataAccess.Model.File).Cast<Domains.DataAccess.Model.File>(), async partition => 
                    {
                        await fileRepository.CreateRangeAsync(partition);
                    },
                    cancellationToken);
                }

                return Task.CompletedTask;
            },
            options => options.ActivityName = $"Saving index changes.");
            //  Cancel operation if requested
            if (cancellationToken.IsCancellationRequested) return Cancel();

            // Id, type and path are kept in step with the saved index records.
            foreach (var descriptor in entryDescriptorsWithManagedEntry)
                (descriptor.ManagedEntryId, descriptor.ManagedEntryType, descriptor.EntryPath) = (descriptor.ManagedEntry!.Id, descriptor.ManagedEntry.Type, descriptor.ManagedEntry.Path);

            return entryDescriptorsWithManagedEntry;
        }

        /// <summary>
        ///	 Processes entries in a partitioned manner. 
        ///		Before processing ensures there is no interruption of operation if cancellation is requested
        /// </summary>
        /// <typeparam name="TManagedFileSystemEntry"></typeparam>
        /// <param name="fullSet">Full set of entries to partition and process</param>
        /// <param name="processingAction">Action to delegate for entry processing</param>
        /// <param name="cancellationToken">Cancellation token to allow operation interruption</param>
        private static async Task ProcessEntriesPartitionedAsync<TManagedFileSystemEntry>(IEnumerable<TManagedFileSystemEntry> fullSet, Func<IEnumerable<TManagedFileSystemEntry>, Task> processingAction, CancellationToken cancellationToken = default) where TManagedFileSystemEntry : ManagedFileSystemEntry
        {
            // Saves run in batches of 400. For example, 1,000 entries give batches of 400, 400 and
            // 200.
            const int partitionSize = 400;
            // Materialised once, so a lazy sequence is not enumerated again for each batch.
            var fullSetInternal = fullSet as TManagedFileSystemEntry[] ?? fullSet.ToArray();
            int total = fullSetInternal.Length;

            int counter = 0;
            while (counter < total)
            {
                // Cancellation is checked only between batches. Batches already written stay
                // saved.
                if (cancellationToken.IsCancellationRequested) return;

                var takeAmount = Math.Min(partitionSize, total - counter);

                await processingAction(fullSetInternal.Skip(counter).Take(takeAmount).ToList());

                counter += takeAmount;
            }
        }

        /// <summary>
        /// Gets the last write time of a file system info. We using try catch to overcome a rare file system error.
        /// </summary>
        /// <param name="fileSystemInfo">FileSystemInfo to get last write time for</param>
        /// <returns>DateTime representing the last modified date of the provided entry</returns>
        public DateTime GetLastWriteTime(FileSystemInfo fileSystemInfo)
        {
            try
            {
                // The MFT decision here comes from the context, not from the configuration string
                // used while indexing. The cast throws for a non-MFT entry and lands in the
                // fallback.
                if (Context.IsMftEnabled())
                    return ((ExtensionSearchFileInfo)fileSystemInfo).LastWriteTime;

                return fileSystemInfo.LastWriteTime;
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, $"Unable to get modification date from filesystem entry: '{fileSystemInfo.FullName}'!");
                // Any read failure is logged and answered by the extension's fallback reader
                // instead of being thrown.
                return FileSystemExtensions.GetLastWriteTime(fileSystemInfo);
            }
        }

        #endregion
    }
}
