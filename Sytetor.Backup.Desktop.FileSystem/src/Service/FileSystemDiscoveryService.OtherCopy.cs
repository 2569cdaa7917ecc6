/*
 * Finds file system entries for a path, a list of paths or a discovery request, either by reading
 * the persisted index through an entry manager or by scanning the physical disk and reconciling
 * what it finds with that index. The string and reference overloads of GetFileSystemEntryAsync
 * build a discovery request and end in the request-data overload, which keeps the first result of
 * GetFileSystemEntriesAsync. That method scans the disk when the request is an inquiry or asks for
 * index results to be refreshed, and otherwise queries the injected manager.
 * DiscoverFileSystemEntriesAsync picks a discoverer from platform and configuration, scans, then
 * indexes or inspects the results with a freshly created manager and can strip each descriptor
 * down to an id and type.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer;
using Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager;
using Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Processor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.FileSystem.Service
{
    /// <summary>
    /// Each public operation runs its body inside the base class's TryServiceResponse or
    /// TryServiceResponseAsync helpers, and failures inside are raised through the ThrowIfNull,
    /// ThrowIfFailed and ThrowIfFailedOrNull extension calls.
    /// </summary>
    public class FileSystemDiscoveryService : ServiceBase<IFileSystemContext>, IFileSystemDiscoveryService
    {
        private readonly IPhysicalFileSystemDiscoverer _physicalFileSystemDiscoverer;

        private readonly IFileSystemEntryFilterer _fileSystemEntryFilterer;

        /// <summary>
        /// Shared manager used for index-only queries and for updates; discovery does not use it
        /// but takes a new manager from the factory below for each run.
        /// </summary>
        private readonly IFileSystemEntryManager _fileSystemEntryManager;

        private readonly Func<IFileSystemEntryManager> _fileSystemEntryManagerFactory;
        
        /// <summary>
        /// These repository factories are used only through ScopeAsync inside the default index
        /// inquiry handler of a discovery.
        /// </summary>
        private readonly Func<IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long>> _fileRepositoryFactory;

        private readonly Func<IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder, long>> _folderRepositoryFactory;

        public FileSystemDiscoveryService(ILifetimeScope lifetimeScope,IPhysicalFileSystemDiscoverer physicalFileSystemDiscoverer,IFileSystemEntryFilterer fileSystemEntryFilterer,IFileSystemEntryManager fileSystemEntryManager,Func<IFileSystemEntryManager> fileSystemEntryManagerFactory,Func<IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long>> fileRepositoryFactory,Func<IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder, long>> folderRepositoryFactory) : base(lifetimeScope)
        {
            _physicalFileSystemDiscoverer = physicalFileSystemDiscoverer;

            _fileSystemEntryFilterer = fileSystemEntryFilterer;

            _fileSystemEntryManagerFactory = fileSystemEntryManagerFactory;

            _fileSystemEntryManager = fileSystemEntryManager;

            _fileRepositoryFactory = fileRepositoryFactory;

            _folderRepositoryFactory = folderRepositoryFactory;
        }

        /// <summary>
        /// Returns the MFT discoverer, resolved from the service scope on every call, when the
        /// platform is not Linux and the preferred search provider contains "mft" in any casing,
        /// e.g. "NtfsMft" lowers to "ntfsmft" and matches; any other case uses the injected
        /// discoverer.
        /// </summary>
        private IPhysicalFileSystemDiscoverer GetPhysicalFileSystemDiscoverer()
        {
            if (!(Context.Runtime.CurrentPlatform == Interoperability.Domains.Common.Platform.Linux) && Context.Runtime.Configuration.PreferredFileSystemSearchProvider
                    .ToLower().IndexOf("mft") > -1)
            {
                var physicalFileSystemDiscoverer = Context.Services.ServiceScope.Resolve<MftFileSystemDiscoverer>();

                return physicalFileSystemDiscoverer;
            }
            else return _physicalFileSystemDiscoverer;
        }
        
        /// <summary>
        /// Turns the raw path into a reference for the current platform and passes it on through a
        /// request reused from the incoming one.
        /// </summary>
        public async Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<string> request)
        {
            var fileSystemEntryDataReference = Context.ObjectFactory.CreateFileSystemEntryReference(request.Data, Context.Runtime.CurrentPlatform);

            return await GetFileSystemEntryAsync(request.Reuse(fileSystemEntryDataReference));
        }

        /// <summary>
        /// Builds a request for entries of any type, of local managed type and under monitoring
        /// only, then hands it to the request-data overload.
        /// </summary>
        public async Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<FileSystemEntryReference> request)
        {
            var filter = Context.MessageFactory.CreateDiscoveryRequestData(
                request.Data,
                FileSystemEntryType.Any,
                ManagedFileSystemEntryType.Local,
                onlyMonitoring:FileSystemEntryMonitoringStatus.Monitoring);

            var fileSystemEntriesResponse = await GetFileSystemEntryAsync(request.Reuse(filter));

            return fileSystemEntriesResponse;
        }

        public async Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Only the first entry of the result is kept; when there is none, ThrowIfNull
                // raises with the requested path in the message.
                var fileSystemEntry = (await GetFileSystemEntriesAsync(request)).Data.FirstOrDefault();

                fileSystemEntry.ThrowIfNull($"Filesystem entry not found: '{request.Data.Location.Path}'!");

                return fileSystemEntry;
            });
        }

        /// <summary>
        /// Paths are case-corrected, grouped by volume root and discovered once per root as
        /// directories under an inclusive path filter of that root's full names; e.g. "C:\a",
        /// "C:\b", "D:\c" give two discoveries, C:\ filtered to C:\a and C:\b, and D:\ filtered to
        /// D:\c. A null array counts as empty and yields an empty result. ToList evaluates every
        /// root before the list is wrapped by AsTaskResult.
        /// </summary>
        public Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> GetFileSystemEntriesAsync(IServiceRequest<string[]> request)
        {
            return TryServiceResponse(() => (request.Data ?? Array.Empty<string>()).Select((path) =>
                new DirectoryInfo(path.FixFilePathCasing())).GroupBy(directory => directory.Root.FullName).SelectMany((root) =>
            {
                // Cancellation is checked per root, so once it is requested every remaining root
                // contributes nothing.
                if (!request.CancellationToken.IsCancellationRequested)
                {
                    var fileSystemEntriesRequestData = Context.MessageFactory.CreateDiscoveryRequestData(
                        Context.ObjectFactory.CreateFileSystemEntryReference(root.Key, Context.Runtime.CurrentPlatform),
                        FileSystemEntryType.Directory,
                        pathFilter:Context.ObjectFactory.CreatePathFilter(
                            "GetFileSystemEntriesAsync_byPathList",
                            Interoperability.Base.Filter.FilterMode.Inclusive,
                            root.Select(directory => directory.FullName).ToArray()));
                
                    // The async overload runs on the thread pool and is waited on synchronously
                    // because SelectMany needs a plain sequence; only the response's Data is
                    // taken.
                    return Task.Run(() => GetFileSystemEntriesAsync(request.Reuse(fileSystemEntriesRequestData))).GetAwaiter().GetResult().Data;
                }
                else return Enumerable.Empty<ManagedFileSystemEntry>();
            }).ToList().AsEnumerable()).AsTaskResult();
        }

        public async Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> GetFileSystemEntriesAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Disk scanning is chosen for inquiries or when index results must be refreshed
                // with physical entries.
                if (request.Data.DiscoverySource == FileSystemEntryDiscoverySource.Inquiry || request.Data.UpdateIndexDiscoveryResultsWithPhysicalFileSystemEntries)
                {
                    var filesystemDiscoveryResponse = await DiscoverFileSystemEntriesAsync(request);

                    filesystemDiscoveryResponse.ThrowIfFailed();
                    
                    // Return entry entities.
                    return filesystemDiscoveryResponse.Data.Where(descriptor => descriptor.PhysicalEntry != null)
                        .Select((descriptor) => descriptor.ManagedEntry);
                }

                // Otherwise the index alone answers through the shared manager, with no disk
                // access.
                return await _fileSystemEntryManager.GetFileSystemEntriesAsync(request.Data);
            });
        }

        /// <summary>
        /// Order is fixed: scan the disk, set a default index handler, create a manager, index or
        /// inspect, check cancellation, then optionally compact the descriptors in place.
        /// </summary>
        public async Task<IServiceResponse<IEnumerable<FileSystemEntryDescriptor>>> DiscoverFileSystemEntriesAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // On cancellation the discovery logs at debug level and returns null as its data
                // rather than an empty sequence.
                IEnumerable<FileSystemEntryDescriptor> CancelledDiscovery()
                {
                    Logger.LogDebug("Discovery of {dataLocationPath}: Cancelled.", request.Data.Location.Path);

                    return null;
                }

                // Loads all folders and then all files lazily, each inside its own repository
                // scope, filters both against the request data, and unions the files with the
                // folders; the folder query finishes before the file scope opens.
                async Task<IEnumerable<ManagedFileSystemEntry>> IndexInquirationHandlerAsync()
                {
                    var folders = await _folderRepositoryFactory.ScopeAsync(async repository => (await _fileSystemEntryFilterer
                        .FilterFileSystemEntriesAsync((await repository.GetAllLazyAsync()), request.Data)).Cast<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder>());

                    return (await _fileRepositoryFactory.ScopeAsync(async repository => (await _fileSystemEntryFilterer
                        .FilterFileSystemEntriesAsync((await repository.GetAllLazyAsync()), request.Data)).Cast<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File>()))
                        .Cast<ManagedFileSystemEntry>().Union(folders);
                }

                // Stays null until the measured task below assigns it from inside its closure.
                IEnumerable<FileSystemInfo> physicalFileSystemEntries = null;

                // The scan is timed under an activity name that includes the requested path and is
                // logged through this service's logger.
                await ExecuteMeasuredTaskAsync(async () => physicalFileSystemEntries = await GetPhysicalFileSystemDiscoverer().DiscoverAsFileSystemInfoAsync(request.Data),
                    (options) =>
                    {
                        options.ActivityName = $"Discovery of {request.Data.Location.Path}: Finding physical filesystem entries.";

                        options.Logger = Logger;
                    });

                // The default handler is set only when the caller gave none, and it is written
                // onto request.Data itself, so it stays on that object after this call.
                if (request.Data.IndexInquiryHandler == null)
                    request.Data.IndexInquiryHandler = IndexInquirationHandlerAsync;
                
                // A fresh manager is created for each discovery and disposed asynchronously when
                // the lambda ends; its progress events are forwarded to the debug log.
                await using var fileSystemEntryManager = _fileSystemEntryManagerFactory();

                fileSystemEntryManager.OnProgressInform += (source, progressDescription) =>
                    Logger.LogDebug("Discovery of {requestDataLocationPath}: {progressDescription}", request.Data.Location.Path, progressDescription);

                // When IndexPhysicalDiscoveryResults is set the entries are indexed with the
                // result processor and blind-save flag; otherwise they are only inspected with the
                // handler and token.
                var fileSystemEntriesInspectionResult = request.Data.IndexPhysicalDiscoveryResults ?
                    await fileSystemEntryManager.IndexFileSystemEntriesAsync(physicalFileSystemEntries, request.Data.IndexInquiryHandler, request.Data.DiscoveryResultProcessor, request.Data.BlindSaveDiscoveryResults, request.CancellationToken) :
                    await fileSystemEntryManager.InspectFileSystemEntriesAsync(physicalFileSystemEntries, request.Data.IndexInquiryHandler, request.CancellationToken);

                // Checked after the manager returns, so partial results from a cancelled run are
                // never passed back.
                if (request.CancellationToken.IsCancellationRequested)
                    return CancelledDiscovery();

                // Copies each managed entry's id and type onto its descriptor before clearing the
                // path, managed and physical references; if cancellation arrives mid-loop, earlier
                // descriptors are compacted and later ones keep their references.
                void PreliminaryMarkingDiscoveryProcessor()
                {
                    foreach (var descriptor in fileSystemEntriesInspectionResult)
                    {
                        // Cancel operation upon request.
                        if (request.CancellationToken.IsCancellationRequested)
                            return;
                        
                        descriptor.ManagedEntryId = descriptor.ManagedEntry.Id;

                        descriptor.ManagedEntryType = descriptor.ManagedEntry.Type;

                        // We are to break remaining links to physical entities to avoid memory leaking during further operations.
                        // Physical discovery results are not persistent as such physical file system(s) are in constant 
                        // and really fast move. The ID of entries is all we have from the time of discovery and on for further operations.

                        descriptor.EntryPath = null;

                        descriptor.ManagedEntry = null;
                        
                        descriptor.PhysicalEntry = null;
                    }
                }
                
                // Compaction runs synchronously and only for PreliminaryALittle retrieval;
                // cancellation is rechecked because the loop may have stopped early.
                if (request.Data.RetrieveDiscoveryResultsAs == IndexAccessType.PreliminaryALittle)
                {
                    ExecuteMeasuredTask(() => PreliminaryMarkingDiscoveryProcessor(), options =>
                    {
                        options.ActivityName = $"Discovery of {request.Data.Location.Path}: Compacting discovery results.";
                    });

                    if (request.CancellationToken.IsCancellationRequested)
                        return CancelledDiscovery();
                }
                
                // The returned descriptors are the same objects the manager produced, changed in
                // place when compaction ran.
                return fileSystemEntriesInspectionResult;
            });
        }
        
        /// <summary>
        /// Wraps the single entry in a one-element array, raises if the batch update failed or
        /// returned null, and returns its first entry or null.
        /// </summary>
        public async Task<IServiceResponse<ManagedFileSystemEntry>> UpdateLocalFileSystemEntryAsync(IServiceRequest<ManagedFileSystemEntry> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var op = await UpdateLocalFileSystemEntriesAsync(request.Reuse(new[] { request.Data }));

                op.ThrowIfFailedOrNull();

                return op.Data.FirstOrDefault();
            });
        }

        public async Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> UpdateLocalFileSystemEntriesAsync(IServiceRequest<IEnumerable<ManagedFileSystemEntry>> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // A null or empty input returns an empty sequence without touching the manager;
                // Count() enumerates the input once here, before the manager enumerates it again.
                if (request.Data == null || request.Data.Count() == 0)
                    return Enumerable.Empty<ManagedFileSystemEntry>();

                // Indexes through the shared manager with the default token, so the request's
                // cancellation token is not passed on, and returns the managed entries of the
                // resulting descriptors.
                return (await _fileSystemEntryManager.IndexFileSystemEntriesAsync(request.Data, cancellationToken: default)).Select(entry => entry.ManagedEntry);
            });
        }

        public async Task<IServiceResponse<bool>> HasMonitoredFileSystemEntriesAsync(IServiceRequest<FileSystemEntryReference> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Asks for files or directories under monitoring, marked as inquired only, below
                // the given reference.
                var monitoredFileSystemEntriesInquiryRequestData = Context.MessageFactory.CreateDiscoveryRequestData(
                    request.Data,
                    FileSystemEntryType.File | FileSystemEntryType.Directory,
                    inquiredOnly: true,
                    onlyMonitoring: FileSystemEntryMonitoringStatus.Monitoring);

                // A new service request is created with this service as its source instead of
                // reusing the incoming request.
                var serviceRequest = Context.MessageFactory.CreateServiceRequest(this, monitoredFileSystemEntriesInquiryRequestData);

                var monitoredFileSystemEntriesResponse = await GetFileSystemEntriesAsync(serviceRequest);

                monitoredFileSystemEntriesResponse.ThrowIfFailed("Monitored file system entries inquiry failed!");

                // True as soon as the inquiry returns at least one entry.
                return monitoredFileSystemEntriesResponse.Data.Any();
            });
        }

    }
}
