/*
 * Archives a local folder tree into a cloud archive and keeps one TempArchive row per entry, so
 * that an interrupted run can be continued or cancelled. ArchiveAsync lists the tree from disk and
 * has CreateArchiveAsync find or create the cloud archive and its rows. It then uploads folders
 * before files, pairing each row with a listed entry by index. Each uploaded file is announced as
 * a VersionReadyEvent on the archive upload topic, and a consumer on the synchronization result
 * topic either marks rows uploaded or publishes failed files again. When a run completes, is
 * cancelled, or is restarted after the tree changed, the cloud archive is marked finished and the
 * stored rows are deleted. All these paths share the _isConsumerStarting flag, which decides
 * whether the consumer still has to be started.
 */
using System;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Autofac;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Archive.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using System.Collections.Generic;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Archive.Components
{
    /// <summary>
    /// The two repositories hold progress that ArchiveAsync, ContinueArchiveAsync,
    /// CancelArchiveAsync and the consumer callback all read and change.
    /// </summary>
    public class ArchiveManager : ComponentBase<IArchiveContext>, IArchiveManager
    {
        private readonly IConsumer<SynchronizationEvent> _consumer;
        private readonly IArchiveApiClient _archiveApiClient;
        private readonly IDataEntityRepository<TempArchive, long> _repo;
        private readonly IDataEntityRepository<Folder, long> _folderRepo;
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;
        /// <summary>
        /// Set after the consumer is started and cleared after it is stopped; ArchiveAsync and
        /// ContinueArchiveAsync check it so that a running consumer is not started again.
        /// </summary>
        private bool _isConsumerStarting;


        /// <summary>
        /// Topic name the consumer subscribes to, taken from the enum member's name.
        /// </summary>
        private readonly string _syncResutTopic = SynchronizationTopic.SynchronizationResult.ToString();
        /// <summary>
        /// The lifetime scope is handed to the base component.
        /// </summary>
        public ArchiveManager(ILifetimeScope lifetimeScope, IArchiveApiClient archiveApiClient, IDataEntityRepository<TempArchive, long> repo, IDataEntityRepository<Folder, long> folderRepo, IFileSystemDiscoveryService fileSystemDiscoveryService, IConsumer<SynchronizationEvent> consumer, ILogger<ArchiveManager> logger) : base(lifetimeScope)
        {
            _archiveApiClient = archiveApiClient;
            _repo = repo;
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
            _consumer = consumer;
            _folderRepo = folderRepo;
        }
        /// <summary>
        /// Pass-through to the API client; no local rows are read.
        /// </summary>
        public async Task<ArchiveInfo> GetArchiveAsync(long archiveCloudId)
        {
            Logger.LogDebug("GetArchiveAsync called");

            return await _archiveApiClient.GetArchiveAsync(archiveCloudId);
        }
        /// <summary>
        /// Reads the archive list from the API client only, with no local state involved.
        /// </summary>
        public async Task<IEnumerable<ArchiveInfo>> GetAllArchivesAsync()
        {
            Logger.LogDebug("GetAllArchivesAsync called");

            return await _archiveApiClient.GetArchivesAsync();
        }
        /// <summary>
        /// There is no try/catch here, so an exception from the listing, the API or the repository
        /// propagates and leaves behind the rows written so far, which ContinueArchiveAsync or
        /// CancelArchiveAsync then act on.
        /// </summary>
        public async Task ArchiveAsync(string nativePath)
        {
            Logger.LogDebug("ArchiveAsync called");

            var fileSystemEntryReference = _fileSystemDiscoveryService.Context.ObjectFactory.CreateFileSystemEntryReference(nativePath, Context.Runtime.CurrentPlatform);
            // Checked before anything is listed or created, so a monitored path gets no archive
            // and no rows.
            if ((await _fileSystemDiscoveryService.HasMonitoredFileSystemEntriesAsync(_fileSystemDiscoveryService.Context.MessageFactory.CreateServiceRequest(this, fileSystemEntryReference))).Data)
            {
                throw new Exception("Folder Is Monitoring");
            }
            // Index 0 of this list is the root, which CreateArchiveAsync takes as the root folder.
            var ascFileSystemEntryList = await GetFilesAndFolderAsync(nativePath);
            var archive = await CreateArchiveAsync(ascFileSystemEntryList);
            // Reads every stored row, not only the rows of this archive, and orders them to match
            // the listing.
            var tempArchives = InListingOrder(await _repo.GetAllAsync(), ascFileSystemEntryList);
            // The consumer is started before any file is published in the loops below.
            if (!_isConsumerStarting)
            {
                Logger.LogDebug("Consumer is started");

                await _consumer.StartAsync(_syncResutTopic, 1, CheckArchiveAsync);

                _isConsumerStarting = true;
            }

            // Maps a local folder path to the cloud id returned when that folder was uploaded in
            // this run.
            var archiveFolderDictionary = new Dictionary<string, long>();

            // Entries and TempArchive rows are paired by index, so both lists must hold the same
            // entries in the same order. Folders are sent in a first pass so that their cloud ids
            // exist before any file refers to them; the listing puts each folder before its
            // sub-folders, so a folder goes under the cloud folder of its parent path.
            for (int i = 0; i < tempArchives.Count; i++)
            {
                // A newly created root row is stored already uploaded, so the root folder is not
                // sent again here.
                if (ascFileSystemEntryList[i].Type == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.Folder && !tempArchives[i].IsUploaded)
                {
                    ascFileSystemEntryList[i].CloudId = archive.Id;
                    // Example: for C:\A\B, Path.GetDirectoryName gives C:\A; if C:\A was uploaded
                    // earlier in this loop, its new id becomes the parent, otherwise the row's
                    // stored CloudParentId is used, which for a new row is the root folder's cloud
                    // id.
                    ascFileSystemEntryList[i].ParentId = archiveFolderDictionary.TryGetValue(Path.GetDirectoryName(ascFileSystemEntryList[i].Path) ?? string.Empty, out var parentCloudId) ? parentCloudId : tempArchives[i].CloudParentId;

                    var apiFileResponse = await _archiveApiClient.ArchiveFolderAsync((Folder)ascFileSystemEntryList[i]);

                    // Add throws if the same path is listed twice.
                    archiveFolderDictionary.Add(ascFileSystemEntryList[i].Path, apiFileResponse.Id);

                    tempArchives[i].IsUploaded = true;

                    // Saved per folder, so a run that stops midway does not send this folder
                    // again.
                    await _repo.UpdateAsync(tempArchives[i]);
                }
            }

            // A row whose parent folder was uploaded in this run takes that folder's new cloud id;
            // every other row keeps its stored CloudParentId. The parent folder is looked up by the
            // parent path of the row's own path (the rows' Parent is not loaded here).
            for (int i = 0; i < tempArchives.Count; i++)
            {
                tempArchives[i].CloudParentId = archiveFolderDictionary.TryGetValue(Path.GetDirectoryName(tempArchives[i].NativePath) ?? string.Empty, out var outId) ? outId : tempArchives[i].CloudParentId;
            }

            // The parent ids are saved in one call before any file is sent, so a continued run
            // sees them.
            await _repo.UpdateRangeAsync(tempArchives);

            for (int i = 0; i < tempArchives.Count; i++)
            {
                if (ascFileSystemEntryList[i].Type == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File && !tempArchives[i].IsUploaded)
                {
                    ascFileSystemEntryList[i].CloudId = archive.Id;
                    // Uses the parent id set by the loop above.
                    ascFileSystemEntryList[i].ParentId = tempArchives[i].CloudParentId;

                    var apiFileResponse = await _archiveApiClient.ArchiveFileAsync((File)ascFileSystemEntryList[i]);

                    tempArchives[i].IsUploaded = true;

                    // The archive id is put on the response before the response is passed to the
                    // upload call.
                    apiFileResponse.CloudId = archive.Id;

                    await _archiveApiClient.UploadArchiveFileAsync(apiFileResponse);
                    // The row is saved only after the upload call returns, so a failed upload
                    // leaves it stored as not uploaded.
                    await _repo.UpdateAsync(tempArchives[i]);

                    var versionReadyEvent = Context.ObjectFactory.CreateVersionReadyEvent(apiFileResponse.CloudId.ToString(), (File)ascFileSystemEntryList[i], ascFileSystemEntryList[i].Path, ((File)ascFileSystemEntryList[i]).Hash, ascFileSystemEntryList[i].Length);
                    // CheckArchiveAsync publishes the same kind of event again when a sync result
                    // reports a failure.
                    await Context.Publisher.PublishAsync(versionReadyEvent, ArchiveTopic.ArchiveItemUpload.ToString(), null);
                }
            }
            // The archive is sent back finished, with Uuid and InstallationId cleared.
            archive.IsFinish = true;
            archive.Uuid = null;
            archive.InstallationId = null;

            await _archiveApiClient.FinishArchiveProcessAsync(archive);

            // Once the archive is finished, every progress row is removed, so there is nothing
            // left to continue or cancel. They go in one deletion, which removes a row of a file
            // before the row of its folder that it refers to.
            var tempArchiveList = (await _repo.GetAllAsync()).ToList();

            await _repo.DeleteRangeAsync(tempArchiveList);

            // Stopped after the rows are gone; the flag is then cleared so the next run starts the
            // consumer again.
            await _consumer.StopAsync();
            _isConsumerStarting = false;

        }

        /// <summary>
        /// Does nothing when no row has a null ParentId; otherwise it finishes the archive of the
        /// first such row and deletes every stored row, whichever archive it belongs to.
        /// </summary>
        public async Task CancelArchiveAsync()
        {
            Logger.LogDebug("CancelArchiveAsync called");

            var tempArchives = await _repo.QueryAsync(x=>x.ParentId == null);

            var tempArchive = tempArchives.FirstOrDefault();

            if (tempArchive !=null)
            {
                // ArchiveCloudId.Value throws if the row has no archive id.
                var archive = await _archiveApiClient.GetArchiveAsync(tempArchive.ArchiveCloudId.Value);

                archive.IsFinish = true;

                await _archiveApiClient.FinishArchiveProcessAsync(archive);

                await _repo.DeleteRangeAsync((await _repo.GetAllAsync()).ToList());

            }
        }



        /// <summary>
        /// Resumes a run from the stored rows; First throws when no row has a null ParentId, so
        /// there must be a run that was started and not finished.
        /// </summary>
        public async Task ContinueArchiveAsync()
        {
            Logger.LogDebug("ContinueArchiveAsync called");

            var parentArchiveItems = await _repo.QueryAsync(x => x.ParentId == null);


            var parentArchiveItem = parentArchiveItems.First();


            var currentArchive = await _archiveApiClient.GetArchiveAsync(parentArchiveItem.ArchiveCloudId.Value);

            var tempArchives = (await _repo.GetAllAsync()).ToList();

            // .Result blocks the calling thread until the listing is done.
            var ascFileSystemEntryList = GetFilesAndFolderAsync(parentArchiveItem.NativePath).Result.ToList();
            // The rows are paired with the listing by index below.
            tempArchives = InListingOrder(tempArchives, ascFileSystemEntryList);


            // A count mismatch means the tree no longer matches the rows, for example 10 rows
            // against 12 listed entries: the current archive is finished, the rows are deleted and
            // ArchiveAsync archives the path from the start.
            if (ascFileSystemEntryList.Count != tempArchives.Count)
            {
                currentArchive.IsFinish = true;
                await _archiveApiClient.FinishArchiveProcessAsync(currentArchive);

                await _repo.DeleteRangeAsync(tempArchives);

                await ArchiveAsync(parentArchiveItem.NativePath);
            }
            else
            {
                if (!_isConsumerStarting)
                {
                    Logger.LogDebug("Consumer is started");

                    await _consumer.StartAsync(_syncResutTopic, 1, CheckArchiveAsync);

                    _isConsumerStarting = true;
                }
                // Starts at 1 because index 0 is the root, which the listing puts first.
                for (int i = 1; i < tempArchives.Count; i++)
                {
                    if (tempArchives[i].IsUploaded)
                    {
                        continue;
                    }
                    // Rows without an archive id are created in the cloud here; file rows that
                    // have one are only published below.
                    if (!tempArchives[i].ArchiveCloudId.HasValue)
                    {
                        if (ascFileSystemEntryList[i].Type == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.Folder)
                        {
                            var folderResponse = await _archiveApiClient.ArchiveSubFolderAsync((Folder)ascFileSystemEntryList[i]);
                            // The folder's row stores the returned cloud id as its ParentId.
                            tempArchives[i].ParentId = folderResponse.Id;
                            tempArchives[i].IsUploaded = true;
                            await _repo.UpdateAsync(tempArchives[i]);
                        }
                        if (ascFileSystemEntryList[i].Type == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File)
                        {
                            var apiFileResponse = await _archiveApiClient.ArchiveFileAsync((File)ascFileSystemEntryList[i]);
                            tempArchives[i].IsUploaded = true;
                            await _repo.UpdateAsync(tempArchives[i]);
                        }
                    }
                    // Every file row that was not yet uploaded when the loop reached it is
                    // published, including a file sent just above.
                    if (ascFileSystemEntryList[i].Type == Interoperability.Domains.FileSystem.Model.FileSystemEntry.FileSystemEntryType.File)
                    {
                        var versionReadyEvent = Context.ObjectFactory.CreateVersionReadyEvent(tempArchives[i].ArchiveCloudId.ToString(), (File)ascFileSystemEntryList[i], ascFileSystemEntryList[i].Path, ((File)ascFileSystemEntryList[i]).Hash, ascFileSystemEntryList[i].Length);
                        await Context.Publisher.PublishAsync(versionReadyEvent, ArchiveTopic.ArchiveItemUpload.ToString(), null);
                    }
                }
            }
        }

        /// <summary>
        /// Handles each synchronization result the consumer delivers: a success marks the file's
        /// row uploaded, while a failure publishes the file again on the archive upload topic.
        /// </summary>
        private async Task CheckArchiveAsync(SynchronizationEvent se)
        {
            if (se.IsSucceded)
            {
                // Every row of the run holds the same archive id, so the file's row is the one of its path.
                var tempArchives = await _repo.QueryAsync(x => se.File.Path == x.NativePath);

                // First throws if no row matches the file's path.
                var tempArchive = tempArchives.First();

                tempArchive.IsUploaded = true;

                // Fetched before the row is saved, so if this fetch fails the row stays stored as
                // not uploaded.
                var archive = await _archiveApiClient.GetArchiveAsync(tempArchive.ArchiveCloudId.Value);

                await _repo.UpdateAsync(tempArchive);

                // The query covers all stored rows, so the archive is finished only once no row in
                // the table is left not uploaded, after which every row is deleted and the
                // consumer is stopped.
                if (!(await _repo.QueryAsync(x => x.IsUploaded == false)).Any())
                {
                    archive.IsFinish = true;
                    await _archiveApiClient.FinishArchiveProcessAsync(archive);

                    await _repo.DeleteRangeAsync((await _repo.GetAllAsync()).ToList());
                    await _consumer.StopAsync();
                    _isConsumerStarting = false;
                }

            }
            else
            {
                // Uses the file's own CloudId as the event id.
                var versionReadyEvent = Context.ObjectFactory.CreateVersionReadyEvent(se.File.CloudId.ToString(), se.File, se.File.Path, se.File.Hash, se.File.Length);
                await Context.Publisher.PublishAsync(versionReadyEvent, ArchiveTopic.ArchiveItemUpload.ToString(), null);
            }
        }


        /// <summary>
        /// The rows in the listing's order, which the index pairing needs: the database stores a row
        /// after the row of its parent folder, which on a repeated run is not always the listing's order.
        /// </summary>
        private static List<TempArchive> InListingOrder(IEnumerable<TempArchive> rows, List<ManagedFileSystemEntry> ascFileSystemEntryList)
        {
            // ToDictionary throws if two listed entries share a path.
            var listingOrder = ascFileSystemEntryList.Select((entry, index) => (entry.Path, index)).ToDictionary(pair => pair.Path, pair => pair.index);
            // A row whose path is not in the listing gets the key -1 and sorts before every listed
            // row; for example, listing A, B, C with rows C, X, A gives keys 2, -1, 0 and the
            // order X, A, C.
            return rows.OrderBy(row => listingOrder.GetValueOrDefault(row.NativePath, -1)).ToList();
        }

        /// <summary>
        /// Lists the whole tree under nativePath from the disk (the discovery indexes what it
        /// finds, so a folder that is not backed up is listed too). Sorting by ParentId puts
        /// the root first, which the index pairing and the root handling rely on. OrderBy is
        /// stable, so entries with equal ParentId keep the order the discovery service returned
        /// them in.
        /// </summary>
        private async Task<List<ManagedFileSystemEntry>> GetFilesAndFolderAsync(string nativePath)
        {
            Logger.LogDebug("GetFilesAndFolderAsync called");

            // The reference is built for the current platform, in the same way as in ArchiveAsync.
            var fileSystemEntryReference = _fileSystemDiscoveryService.Context.ObjectFactory.CreateFileSystemEntryReference(nativePath, Context.Runtime.CurrentPlatform);

            var discoveryRequestData = _fileSystemDiscoveryService.Context.MessageFactory.CreateDiscoveryRequestData(fileSystemEntryReference, null, null, null, null, null, null, null, null, null, true, FileSystemEntryDiscoverySource.Physical, false, true, true, true, null, false, false, default(IndexAccessType), default(CancellationToken));

            // What the listing indexes for the first time is not monitored: archiving a folder doesn't back it up,
            // so the folder can be archived again.
            discoveryRequestData.DiscoveryResultProcessor = entries => { foreach (var entry in entries) entry.MonitoringStatus = Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.NotMonitored; };

            var serviceRequest = Context.MessageFactory.CreateServiceRequest(this, discoveryRequestData);

            return (await _fileSystemDiscoveryService.GetFileSystemEntriesAsync(serviceRequest)).Data.OrderBy(x => x.ParentId).ToList();
        }

        /// <summary>
        /// Finds or creates the cloud archive and its root folder item, writes the TempArchive rows
        /// for the listed tree and returns the archive; it throws a component exception when the
        /// archive or the root folder item cannot be obtained.
        /// </summary>
        private async Task<ArchiveInfo> CreateArchiveAsync(List<ManagedFileSystemEntry> ascFileSystemEntryList)
        {
            Logger.LogDebug("CreateArchiveAsync called");

            // The first listed entry is taken as the root and cast to Folder.
            var rootFolder = (Interoperability.Domains.DataAccess.Model.Folder)ascFileSystemEntryList.First();

            var archiveFolders = await _archiveApiClient.GetArchiveFoldersAsync();

            ArchiveInfo archive = null;

            // A cloud folder whose path string equals the root's path means the root was archived
            // before, and the archive it belongs to is reused.
            var rootArchiveItem = archiveFolders.FirstOrDefault(archiveFolder => archiveFolder.Path.ToPathString() == rootFolder.Path.ToPathString());

            if (rootArchiveItem != null)
            {
                // Errors are swallowed in both branches and then surface through the null checks
                // below.
                try
                {
                    archive = await _archiveApiClient.GetArchiveAsync(rootArchiveItem.Archive.Id);
                    rootFolder.CloudId = archive?.Id;
                }
                catch (Exception)
                {

                }
            }
            else
            {
                try
                {
                    archive = await _archiveApiClient.CreateArchiveAsync();
                    rootFolder.CloudId = archive?.Id;
                    // The root goes at the top of the archive: its local parent id is no cloud folder.
                    rootFolder.ParentId = null;

                    // Its Id becomes the CloudParentId of every row created below.
                    var rootArchiveItemResponse = await _archiveApiClient.ArchiveFolderAsync(rootFolder);
                    rootArchiveItem = rootArchiveItemResponse;
                }
                catch (Exception)
                {
                }

            }
            if (archive == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Couldn't create or get Archive!");
            }
            if (rootArchiveItem == null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Couldn't create or get Archive Folder!");
            }
            // Looks for a root row of this archive that an earlier run left behind.
            var tempArchiveItem = await _repo.QueryAsync(item => (item.NativePath == rootFolder.Path && item.ArchiveCloudId == archive.Id)) ?? null;
            var rootTempArchive = tempArchiveItem.FirstOrDefault();

            if (rootTempArchive == null)
            {
                // The new root row is stored as already uploaded, because the root folder exists
                // in the cloud at this point.
                var tempArchive = await _repo.CreateAsync(new TempArchive()
                {
                    ParentId = null,
                    ArchiveCloudId = archive?.Id,
                    NativePath = ascFileSystemEntryList.First().Path,
                    IsUploaded = true,
                    CloudParentId = rootArchiveItem?.Id
                });

                rootTempArchive = tempArchive;
            }

            // Includes a root row created above, since its CloudParentId is this same id, so the
            // root's path is not added a second time.
            var existingArchiveItems = (await _repo.QueryAsync(item => item.CloudParentId == rootArchiveItem.Id)).ToList();

            var existingArchiveItemKeys = existingArchiveItems.Select(item => item.NativePath).ToHashSet();

            // Only entries that have no row yet get one, so a repeated run keeps the upload state
            // of the rows it already has.
            var newArchiveItems = ascFileSystemEntryList
                .Where(fse =>
                {
                    return (!existingArchiveItemKeys.Contains(fse.Path));
                })
                .Select(fs => new TempArchive()
                {
                    ArchiveCloudId = archive?.Id,
                    NativePath = fs.Path,
                    IsUploaded = false,
                    CloudParentId = rootArchiveItem?.Id
                })
                .ToList();

            // ToDictionary throws if two rows share a NativePath.
            var allArchiveItems = existingArchiveItems.Union(newArchiveItems).ToDictionary(item => item.NativePath, item => item);

            foreach (var childArchiveItem in newArchiveItems)
            {
                var fse = ascFileSystemEntryList.FirstOrDefault(fs => fs.Path == childArchiveItem.NativePath);
                // Links each new row to the row of its parent path, using the dictionary built
                // above. If the entry has no parent or its path is not in the dictionary, Parent is left null.
                childArchiveItem.Parent = allArchiveItems.TryGetValue(fse?.Parent?.Path ?? string.Empty, out var outValue) ? outValue : null;
            }
            // Stored in one call after every Parent link has been set.
            await _repo.CreateRangeAsync(newArchiveItems);

            return archive;
        }
    }
}
