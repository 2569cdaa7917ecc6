/*
 * Answers queries about file system entries by combining a scan of the disk with the stored index
 * of files and folders. The path, reference and request-data overloads of GetFileSystemEntryAsync
 * and GetFileSystemEntriesAsync all build discovery request data and end in
 * GetFileSystemEntriesAsync for request data. That method either asks the shared entry manager
 * directly or runs DiscoverFileSystemEntriesAsync. Discovery scans the disk, then has a fresh
 * entry manager index or inspect the scanned entries against the index, keeps Deleted results
 * under unreadable directories from counting, and can shrink the descriptors to ids. Updates of
 * known entries go straight to the shared manager.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System.IO;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    public class FileSystemDiscoveryService : ServiceBase<IFileSystemContext>, IFileSystemDiscoveryService
    {
        private readonly IPhysicalFileSystemDiscoverer _physicalFileSystemDiscoverer;
        private readonly IFileSystemEntryFilterer _fileSystemEntryFilterer;
        /// <summary>
        /// Shared manager, used for direct index queries and for updates; discovery creates its own
        /// manager through the factory below instead.
        /// </summary>
        private readonly IFileSystemEntryManager _fileSystemEntryManager;
        /// <summary>
        /// Called once per discovery so each run gets its own manager, which is disposed when that
        /// run ends.
        /// </summary>
        private readonly Func<IFileSystemEntryManager> _fileSystemEntryManagerFactory;
        /// <summary>
        /// Repository factories are used through ScopeAsync, so each index lookup works in its own
        /// repository scope.
        /// </summary>
        private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
        private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;

        public FileSystemDiscoveryService(ILifetimeScope lifetimeScope, IPhysicalFileSystemDiscoverer physicalFileSystemDiscoverer,
                                          IFileSystemEntryFilterer fileSystemEntryFilterer, IFileSystemEntryManager fileSystemEntryManager,
                                          Func<IFileSystemEntryManager> fileSystemEntryManagerFactory, Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
                                          Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory) :
                                          base(lifetimeScope)
        {
            _physicalFileSystemDiscoverer = physicalFileSystemDiscoverer;
            _fileSystemEntryFilterer = fileSystemEntryFilterer;
            _fileSystemEntryManagerFactory = fileSystemEntryManagerFactory;
            _fileSystemEntryManager = fileSystemEntryManager;
            _fileRepositoryFactory = fileRepositoryFactory;
            _folderRepositoryFactory = folderRepositoryFactory;
        }

        /// <summary>
        /// Picks the MFT discoverer only on Windows when the configured provider name contains
        /// "mft" in any casing. For example, "NTFS-Mft" lowers to "ntfs-mft", where IndexOf gives
        /// 5, so MftFileSystemDiscoverer is resolved from the service scope. Any other platform or
        /// a name without "mft" (IndexOf gives -1) uses the injected discoverer. The choice is made
        /// again on every discovery.
        /// </summary>
        private IPhysicalFileSystemDiscoverer GetPhysicalFileSystemDiscoverer()
        {
            if (Context.Runtime.CurrentPlatform != Platform.Windows ||
                Context.Runtime.Configuration.PreferredFileSystemSearchProvider.ToLower().IndexOf("mft") <= -1)
            {
                return _physicalFileSystemDiscoverer;
            }

            return Context.Services.ServiceScope.Resolve<MftFileSystemDiscoverer>();
        }

        public async Task<IServiceResponse<bool>> HasMonitoredFileSystemEntriesAsync(IServiceRequest<FileSystemEntryReference> request)
        {
            return await TryServiceResponseAsync<bool>(async () =>
            {
                // The index alone is asked (GetFileSystemEntriesAsync scans the disk only for the
                // Index source): a scan would index and answer with every entry on disk.
                var filterRequest = Context.MessageFactory.CreateDiscoveryRequestData(request.Data, entryType: FileSystemEntryType.Folder | FileSystemEntryType.File,
                    monitoringStatus: FileSystemEntryMonitoringStatus.Monitored, discoverySource: FileSystemEntryDiscoverySource.Physical);

                var filterQuery = Context.MessageFactory.CreateServiceRequest(this, filterRequest);
                var filterResult = await GetFileSystemEntriesAsync(filterQuery);

                // A failed inner query is raised here instead of being read as "nothing
                // monitored".
                filterResult.ThrowIfFailed("Monitored file system entries inquiry failed!");

                // True as soon as one monitored file or folder matches the reference.
                return filterResult.Data.Any();
            });
        }

        public async Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<string> request)
        {
            // Turns the raw path into a reference for the current platform before delegating.
            var fileEntryReference = Context.ObjectFactory.CreateFileSystemEntryReference(request.Data, Context.Runtime.CurrentPlatform);

            return await GetFileSystemEntryAsync(request.Reuse(fileEntryReference));
        }

        public async Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<FileSystemEntryReference> request)
        {
            // Asks for folders and files alike, with no further criteria set.
            var fileRequest = Context.MessageFactory.CreateDiscoveryRequestData(request.Data, entryType: FileSystemEntryType.Folder | FileSystemEntryType.File);

            return await GetFileSystemEntryAsync(request.Reuse(fileRequest));
        }

        public async Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // The first match wins; which one comes first depends on the order the chosen
                // source returns.
                var fileSystemEntry = (await GetFileSystemEntriesAsync(request)).Data.FirstOrDefault();

                // A missing entry raises an error naming the requested path instead of answering
                // with null.
                fileSystemEntry.ThrowIfNull($"Filesystem entry not found: '{request.Data.Location.Path}'!");

                return fileSystemEntry;
            });
        }

        /// <summary>
        /// Splits the paths by drive root so the index is queried once per root with a whitelist of
        /// that root's full paths. For example, C:\a, C:\b and D:\c give two queries: root C:\ with
        /// [C:\a, C:\b] and root D:\ with [D:\c]. Casing is corrected before grouping. A null array
        /// gives an empty result.
        /// </summary>
        public Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> GetFileSystemEntriesAsync(IServiceRequest<string[]> request)
        {
            return TryServiceResponse(() =>
            {
                var searchResultEntries = (request.Data ?? Array.Empty<string>())
                    .Select(path => new DirectoryInfo(path.FixFilePathCasing()))
                    .GroupBy(directory => directory.Root.FullName)
                    .SelectMany(root =>
                    {
                        // Groups reached after cancellation add nothing, so a cancelled call can
                        // return part of the list.
                        if (request.CancellationToken.IsCancellationRequested)
                        {
                            return Enumerable.Empty<ManagedFileSystemEntry>();
                        }

                        var searchRequest = Context.MessageFactory.CreateDiscoveryRequestData(
                            location: Context.ObjectFactory.CreateFileSystemEntryReference(root.Key, Context.Runtime.CurrentPlatform),
                            entryType: FileSystemEntryType.Folder | FileSystemEntryType.File,
                            pathFilter: Context.ObjectFactory.CreatePathFilter("GetFileSystemEntriesAsync_byPathList", FilterMode.WhiteList, root.Select(directory => directory.FullName).ToArray()),
                            discoverySource: FileSystemEntryDiscoverySource.Index);

                        if (request.CancellationToken.IsCancellationRequested)
                        {
                            return Enumerable.Empty<ManagedFileSystemEntry>();
                        }

                        // SelectMany is synchronous, so each root's async query runs on the thread
                        // pool and is waited on here.
                        return Task.Run(() => GetFileSystemEntriesAsync(request.Reuse(searchRequest))).GetAwaiter().GetResult().Data;
                    });

                // ToList runs the whole lazy chain, including the blocking queries, inside the
                // response wrapper.
                return searchResultEntries.ToList().AsEnumerable();
            }).AsTaskResult();
        }

        public async Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> GetFileSystemEntriesAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Only an Index-source request, or one asking to refresh index results with
                // physical entries, reaches the disk; any other request is answered from the index
                // alone.
                if (request.Data.DiscoverySource != FileSystemEntryDiscoverySource.Index &&
                    !request.Data.UpdateIndexDiscoveryResultsWithPhysicalFileSystemEntries)
                {
                    return await _fileSystemEntryManager.GetFileSystemEntriesAsync(request.Data);
                }

                var physicalDiscoveryResults = await DiscoverFileSystemEntriesAsync(request);

                physicalDiscoveryResults.ThrowIfFailed("Invalid response!");

                // Keeps only descriptors that were found on disk and returns their managed
                // counterparts.
                return physicalDiscoveryResults.Data
                    .Where(descriptor => descriptor.PhysicalEntry != null)
                    .Select(descriptor => descriptor.ManagedEntry);
            });
        }

        public async Task<IServiceResponse<IEnumerable<FileSystemEntryDescriptor>>> DiscoverFileSystemEntriesAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // The scan is timed and logged under an activity name that carries the location.
                var physicalFileSystemEntries = await ExecuteMeasuredTaskAsync(
                    async () => await GetPhysicalFileSystemDiscoverer().DiscoverAsFileSystemInfoAsync(request.Data)
                    , options =>
                    {
                        options.ActivityName = $"Discovery of {request.Data.Location.Path}: Finding physical filesystem entries.";
                        options.Logger = Logger;
                    });

                // A handler the caller supplied is kept. The default one loads all folders and
                // then all files lazily, filters each set by this request, and merges them with
                // Union, which drops duplicate entries.
                request.Data.IndexInquiryHandler ??= (Func<Task<IEnumerable<ManagedFileSystemEntry>>>)(async () =>
                {
                    var folders = await _folderRepositoryFactory.ScopeAsync(async repository =>
                    {
                        var lazyFiles = await repository.GetAllLazyAsync();

                        return (await _fileSystemEntryFilterer.FilterFileSystemEntriesAsync(lazyFiles, request.Data)).Cast<Folder>();
                    });

                    var files = await _fileRepositoryFactory.ScopeAsync(async repository =>
                    {
                        var lazyFiles = await repository.GetAllLazyAsync();

                        return (await _fileSystemEntryFilterer.FilterFileSystemEntriesAsync(lazyFiles, request.Data)).Cast<File>();
                    });

                    return files.Cast<ManagedFileSystemEntry>().Union(folders);
                });

                // await using disposes this run's manager even when indexing throws, which also
                // ends the progress subscription below.
                await using var fileSystemEntryManager = _fileSystemEntryManagerFactory();

                EntryManagerProgressInformEventHandler progressInformHandler = (source, progressDescription) =>
                {
                    Logger.LogDebug("Discovery of {requestDataLocationPath}: {progressDescription}",
                        request.Data.Location.Path, progressDescription);
                };

                fileSystemEntryManager.OnProgressInform += progressInformHandler;

                // IndexPhysicalDiscoveryResults picks between writing the results into the index,
                // passing the result processor and blind-save flag along, and only comparing them
                // with the index. Both paths use the index inquiry handler and the cancellation
                // token.
                var fileSystemEntriesInspectionResult =
                        request.Data.IndexPhysicalDiscoveryResults
                        ? await fileSystemEntryManager.IndexFileSystemEntriesAsync(physicalFileSystemEntries, request.Data.IndexInquiryHandler, request.Data.DiscoveryResultProcessor,
                                                                                   request.Data.BlindSaveDiscoveryResults, request.CancellationToken)
                        : await fileSystemEntryManager.InspectFileSystemEntriesAsync(physicalFileSystemEntries, request.Data.IndexInquiryHandler, request.CancellationToken);

                // After cancellation the run yields null data instead of a partial classification.
                if (request.CancellationToken.IsCancellationRequested)
                {
                    Logger.LogDebug("Discovery of {dataLocationPath}: Cancelled.", request.Data.Location.Path);

                    return default(IEnumerable<FileSystemEntryDescriptor>);
                }

                // Entries classified as Deleted beneath a directory that could not be enumerated
                // are kept as Unchanged so that they are not removed by mistake.
                if (request.Data.InaccessibleDirectories.Any())
                {
                    // Duplicates are removed so each directory is checked once per entry.
                    var inaccessibleDirectories = request.Data.InaccessibleDirectories.Distinct().ToArray();
                    var suppressedCount = 0;

                    foreach (var fileSystemEntryInspection in fileSystemEntriesInspectionResult)
                    {
                        if (fileSystemEntryInspection.SynchStatus != FileSystemEntryDiscoveryStatus.Deleted)
                        {
                            continue;
                        }

                        // The path comes from the managed entry when it is a reference, otherwise
                        // from the scanned entry, otherwise from the descriptor's stored path.
                        var entryPath = (fileSystemEntryInspection.ManagedEntry as FileSystemEntryReference)?.Path
                                        ?? fileSystemEntryInspection.PhysicalEntry?.FullName
                                        ?? fileSystemEntryInspection.EntryPath;

                        // An entry counts as beneath a directory when its path equals that
                        // directory or starts with it plus one separator, ignoring case. The
                        // trailing separator is trimmed first, so "C:\data" and "C:\data\" both
                        // become the prefix "C:\data\". "C:\data\x.txt" then matches, while
                        // "C:\database\y" does not. Entries without any path are left as Deleted.
                        if (String.IsNullOrEmpty(entryPath) ||
                            !inaccessibleDirectories.Any(directory =>
                                String.Equals(entryPath, directory, StringComparison.OrdinalIgnoreCase) ||
                                entryPath.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        // The status becomes Existing and the entry is counted for the warning
                        // below.
                        fileSystemEntryInspection.SynchStatus = FileSystemEntryDiscoveryStatus.Existing;
                        suppressedCount++;
                    }

                    // The warning is logged only when at least one status was actually changed.
                    if (suppressedCount > 0)
                    {
                        Logger.LogWarning("Discovery of {requestDataLocationPath}: suppressed {suppressedCount} Deleted classification(s) because their containing directory could not be fully enumerated this cycle ({inaccessibleDirectoryCount} directory listing error(s)). Treated as Existing to avoid false deletes.",
                            request.Data.Location.Path, suppressedCount, inaccessibleDirectories.Length);
                    }
                }

                // ByReference keeps only each entry's id and type, and drops the path, managed
                // entry and scanned entry to cut memory. This relies on every descriptor carrying
                // a managed entry. The loop is timed.
                if (request.Data.RetrieveDiscoveryResultsAs == IndexAccessType.ByReference)
                {
                    ExecuteMeasuredTask(() =>
                    {
                        foreach (var fileSystemEntryDescriptor in fileSystemEntriesInspectionResult)
                        {
                            // Cancellation stops the loop midway, leaving some descriptors
                            // compacted; the check after the loop then returns null for the whole
                            // run.
                            if (request.CancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            fileSystemEntryDescriptor.ManagedEntryId = fileSystemEntryDescriptor.ManagedEntry.Id;
                            fileSystemEntryDescriptor.ManagedEntryType = fileSystemEntryDescriptor.ManagedEntry.Type;

                            fileSystemEntryDescriptor.EntryPath = default;
                            fileSystemEntryDescriptor.ManagedEntry = default;
                            fileSystemEntryDescriptor.PhysicalEntry = default;
                        }
                    }, options =>
                    {
                        options.ActivityName = $"Discovery of {request.Data.Location.Path}: Compacting discovery results.";
                    });

                    if (request.CancellationToken.IsCancellationRequested)
                    {
                        Logger.LogDebug("Discovery of {dataLocationPath}: Cancelled.", request.Data.Location.Path);

                        return default(IEnumerable<FileSystemEntryDescriptor>);
                    }
                }

                return fileSystemEntriesInspectionResult;
            }, null, exception =>
            {
                // Failures are logged together with the location before the failed response is
                // returned.
                Logger.LogError(exception, "Discovery failed for folder {Path}", request.Data.Location.Path);
            });
        }

        public async Task<IServiceResponse<ManagedFileSystemEntry>> UpdateLocalFileSystemEntryAsync(IServiceRequest<ManagedFileSystemEntry> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Sends the single entry through the batch method as a one-item array.
                var fileSystemEntries = await UpdateLocalFileSystemEntriesAsync(request.Reuse(new[] { request.Data }));

                fileSystemEntries.ThrowIfFailedOrNull("Invalid response!");

                // Null when the batch produced no entries.
                return fileSystemEntries.Data.FirstOrDefault();
            });
        }

        public async Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> UpdateLocalFileSystemEntriesAsync(IServiceRequest<IEnumerable<ManagedFileSystemEntry>> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // A null or empty input returns an empty result without calling the manager.
                // Count() walks the sequence once here, and the manager walks it again.
                if (request.Data == null || request.Data.Count() == 0)
                {
                    return Enumerable.Empty<ManagedFileSystemEntry>();
                }

                // Uses the shared manager's indexing overload that takes only the entries, with no
                // scan, inquiry handler or cancellation token.
                var fileSystemEntryIndexers = await _fileSystemEntryManager.IndexFileSystemEntriesAsync(request.Data);

                return fileSystemEntryIndexers.Select(entry => entry.ManagedEntry);
            });
        }
    }
}
