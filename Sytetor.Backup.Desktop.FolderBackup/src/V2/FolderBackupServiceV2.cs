/*
 * Runs folder backup as a service. On start it builds two three-stage TPL Dataflow pipelines, one
 * for user folders and one for service-origin folders. In each, a MonitoredFolder is prepared into
 * a FolderSyncInputV2 by PrepareForSynchronizationAsync, synced by StartFolderSyncAsync into an
 * item count, and that count may trigger a forced garbage collection. Start also runs one-time
 * initialization, queues a clearing of outdated files and folders, and starts the restore manager
 * and three event consumers. Stop completes every pipeline block, clears the sync state of the
 * monitored folders, and stops the restore manager and consumers.
 */
using Autofac;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.FolderBackup.V2
{
    public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
    {
        private readonly IDataEntityRepository<KnownUserProfile, long> _knownUserProfileRepository;
        private readonly IDataEntityRepository<File, long> _fileRepo;
        private readonly IDataEntityRepository<Folder, long> _folderRepo;
        /// <summary>
        /// These factories produce repository instances on demand, separately from the injected
        /// _folderRepo and _fileRepo instances.
        /// </summary>
        private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
        private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
        private readonly IDatabaseBackupService _databaseBackupService;
        private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;
        private readonly IFileExceptionHistoryService _fileExceptionHistoryService;
        private IInstallationService _installationService;
        private readonly IFolderManagerV2 _folderManager;
        private readonly IFileManager _fileManager;

        public bool VerifyUpload { get; set; }

        private readonly IConsumer<FileSystemChangeEvent> _fileSystemConsumer;
        private readonly IConsumer<SynchronizationEvent> _syncEventConsumer;
        private readonly IConsumer<Interoperability.Domains.FolderBackup.Event.SynchronizationRequestedEvent> _syncRequestEventConsumer;
        private readonly IFolderMonitor _fsMonitor;
        private readonly IRestoreManager _restoreManager;
        private readonly IFolderConfiguration _folderConfiguration;

        // Ön Tüketici Bloğu
        private TransformBlock<MonitoredFolder, FolderSyncInputV2> _userFolderSyncPreparationBlock;

        // Orta Tüketici Bloğu 
        private TransformBlock<FolderSyncInputV2, int> _userFolderSyncExecutionBlock;

        // Son Tüketici Bloğu 
        private ActionBlock<int> _userFolderSyncGarbageCollectionBlock;

        // Ön Tüketici Bloğu (2)
        private TransformBlock<MonitoredFolder, FolderSyncInputV2> _serviceFolderSyncPreparationBlock;

        // Orta Tüketici Bloğu (2)
        private TransformBlock<FolderSyncInputV2, int> _serviceFolderSyncExecutionBlock;

        // Eski dosyaları ve klasörleri temizlemek içn kullanılan blok
        private readonly ActionBlock<bool> _outdatedFilesAndFoldersClearingBlock;

        // Son Tüketici Bloğu (2) 
        private ActionBlock<int> _serviceFolderSyncGarbageCollectionBlock;

        private readonly IDifferentialSynchronizationStrategy _differentialSynchronizationStrategy;
        private readonly IFolderRepairSynchronizationStrategy _folderRepairSynchronizationStrategy;

        private readonly IExceptionProcessor<File> _fileExceptionProcessor;

        /// <summary>
        /// Because every item count from StartFolderSyncAsync above -1 passes the check, any count
        /// of zero or more passes it, and only the memory threshold decides whether a collection is
        /// forced.
        /// </summary>
        private const int MinItemCountSubjectToForcedGc = -1;
        /// <summary>
        /// This flag guards InitializeAsync so that a stop followed by a new start does not
        /// initialize a second time, while the pipelines are still rebuilt on every start.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// A folder whose Status is not null counts as syncing in HasOngoingSync. StopInternalAsync
        /// resets Status and SyncReason but keeps the entries in the list, so they carry over to
        /// the next start.
        /// </summary>
        private readonly List<MonitoredFolder> _monitoredFolders = new List<MonitoredFolder>();

        /// <summary>
        /// The topic key is turned into a string once, when the service is constructed.
        /// </summary>
        private readonly string _rwFeed = TopicKeyStore.RWDetectionTopic.RWFeed.ToString();
        /// <summary>
        /// These dictionaries are keyed by a long id and are concurrent, so pipeline stages running
        /// up to five at a time can read and write them without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<long, CancellationTokenSource> _cancellationData = new ConcurrentDictionary<long, CancellationTokenSource>();
        private readonly ConcurrentDictionary<long, DateTime?> _folderRepairHistory = new ConcurrentDictionary<long, DateTime?>();
        private readonly IUnfollowFolderApiClient _unfollowFolderApiClient;

        public FolderBackupServiceV2(ILifetimeScope lifetimeScope,
            IDatabaseBackupService databaseBackupService,
            IFileSystemDiscoveryService fileSystemDiscoveryService,
            IFileExceptionHistoryService fileExceptionHistoryService,
            Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
            Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
            IFolderManagerV2 folderManager,
            IFileManager fileManager,
            IDataEntityRepository<Folder, long> folderRepo,
            IDataEntityRepository<File, long> fileRepo,
            IDataEntityRepository<KnownUserProfile, long> knownUserProfileRepository,
            IConsumer<FileSystemChangeEvent> fileSystemConsumer,
            IConsumer<SynchronizationEvent> syncEventConsumer,
            IConsumer<Interoperability.Domains.FolderBackup.Event.SynchronizationRequestedEvent> syncRequestEventConsumer,
            IFolderMonitor fsMonitor,
            IRestoreManager restoreManager,
            IFolderConfiguration folderConfiguration,
            IDifferentialSynchronizationStrategy differentialSynchronizationStrategy,
            IFolderRepairSynchronizationStrategy folderRepairSynchronizationStrategy,
            IExceptionProcessor<File> fileExceptionProcessor,
            IUnfollowFolderApiClient unfollowFolderApiClient) : base(lifetimeScope)
        {
            _databaseBackupService = databaseBackupService;
            _fileSystemDiscoveryService = fileSystemDiscoveryService;
            _fileExceptionHistoryService = fileExceptionHistoryService;
            _folderManager = folderManager;
            _fileManager = fileManager;
            _folderRepo = folderRepo;
            _fileRepo = fileRepo;
            _knownUserProfileRepository = knownUserProfileRepository;

            _fileSystemConsumer = fileSystemConsumer;
            _syncEventConsumer = syncEventConsumer;
            _syncRequestEventConsumer = syncRequestEventConsumer;
            _fsMonitor = fsMonitor;
            _restoreManager = restoreManager;
            _folderConfiguration = folderConfiguration;
            _differentialSynchronizationStrategy = differentialSynchronizationStrategy;
            _folderRepairSynchronizationStrategy = folderRepairSynchronizationStrategy;
            _fileExceptionProcessor = fileExceptionProcessor;

            _fileRepositoryFactory = fileRepositoryFactory;
            _folderRepositoryFactory = folderRepositoryFactory;

            // This block is created once in the constructor and is never completed in
            // StopInternalAsync, so it keeps accepting requests across restarts. With default
            // options it handles one message at a time, so two clearing runs never overlap.
            _outdatedFilesAndFoldersClearingBlock = new ActionBlock<bool>(ClearOutdatedFilesAndFolders);
            _unfollowFolderApiClient = unfollowFolderApiClient;
        }

        /// <summary>
        /// This is true while any folder not of LocalService origin has a Status set, so
        /// service-origin syncs are ignored. After StopInternalAsync resets every Status to null,
        /// it returns false.
        /// </summary>
        public bool HasOngoingSync => _monitoredFolders.Any(f => f.Origin != AssetOrigin.LocalService && f.Status != null);

        protected override async Task<bool> StartInternalAsync(IServiceRequest request)
        {
            #region Normal User Folders 

            // The blocks are built again on every start because a completed dataflow block cannot
            // accept new items. Every block shares the base class's CancellationTokenSource token,
            // so cancelling it faults the whole pipeline, and each stage runs up to five items at
            // once.
            _userFolderSyncPreparationBlock = new TransformBlock<MonitoredFolder, FolderSyncInputV2>(PrepareForSynchronizationAsync,
                    new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

            _userFolderSyncExecutionBlock = new TransformBlock<FolderSyncInputV2, int>(StartFolderSyncAsync,
                new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

            // GetTotalMemory(false) reads the current estimate without waiting for a collection.
            // For example, an item count of 0 with 950,000,000 bytes in use forces GC.Collect,
            // while 800,000,000 bytes does not, whatever the count.
            _userFolderSyncGarbageCollectionBlock = new ActionBlock<int>((itemCount) =>
            {
                if (itemCount > MinItemCountSubjectToForcedGc && GC.GetTotalMemory(false) > 900000000)
                {
                    GC.Collect();
                }
            }, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

            // With PropagateCompletion set, completing the preparation block lets the later blocks
            // finish their queued items and then complete in turn.
            _userFolderSyncPreparationBlock.LinkTo(_userFolderSyncExecutionBlock, new DataflowLinkOptions { PropagateCompletion = true });
            _userFolderSyncExecutionBlock.LinkTo(_userFolderSyncGarbageCollectionBlock, new DataflowLinkOptions { PropagateCompletion = true });

            #endregion Normal User Folders 

            #region ServiceBased Folders 

            // Service-origin folders get their own pipeline, with their own five parallel slots
            // per stage, so they never queue behind user-folder syncs in the same blocks.
            _serviceFolderSyncPreparationBlock = new TransformBlock<MonitoredFolder, FolderSyncInputV2>(PrepareForSynchronizationAsync,
                    new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

            _serviceFolderSyncExecutionBlock = new TransformBlock<FolderSyncInputV2, int>(StartFolderSyncAsync,
                new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

            _serviceFolderSyncGarbageCollectionBlock = new ActionBlock<int>((itemCount) =>
            {
                if (itemCount > MinItemCountSubjectToForcedGc && GC.GetTotalMemory(false) > 900000000)
                {
                    GC.Collect();
                }
            }, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token });

            _serviceFolderSyncPreparationBlock.LinkTo(_serviceFolderSyncExecutionBlock, new DataflowLinkOptions { PropagateCompletion = true });
            _serviceFolderSyncExecutionBlock.LinkTo(_serviceFolderSyncGarbageCollectionBlock, new DataflowLinkOptions { PropagateCompletion = true });

            #endregion ServiceBased Folders 

            // Initialization runs before any consumer is started, so every change, result or
            // request event is handled only after it has finished.
            if (!_isInitialized)
            {
                await InitializeAsync(CancellationTokenSource.Token);
                _isInitialized = true;
            }

            // The send is discarded rather than awaited, so start goes on without waiting for the
            // clearing to be queued or run.
            _ = _outdatedFilesAndFoldersClearingBlock.SendAsync(true);

            await _restoreManager.StarAsync();

            var fileSystemTopic = TopicKeyStore.FileSystemTopic.FileSystemChange.ToString();

            // When the file system consumer is already running, this start call is skipped.
            if (_fileSystemConsumer.Status != Interoperability.Base.Encapsulation.Component.ComponentStatus.Running)
            {
                await _fileSystemConsumer.StartAsync(fileSystemTopic, 1, HandleChangeAsync);
            }
            var syncTopic = TopicKeyStore.SynchronizationTopic.SynchronizationResult.ToString();
            // Unlike the file-system consumer, this consumer and the next are started without a
            // status check.
            await _syncEventConsumer.StartAsync(syncTopic, 1, HandleSynchronizationStarted);
            await _syncRequestEventConsumer.StartAsync(Interoperability.Domains.FolderBackup.Event.SynchronizationRequestedEvent.TopicKey.ToString(), 1, OnSynchronizationRequested);
            // The base start is called last, so it runs only after the pipelines, the restore
            // manager and all consumers are set up.
            return await base.StartInternalAsync(request);
        }

        protected override async Task<bool> StopInternalAsync(IServiceRequest request)
        {
            // Complete is called on each block directly, in addition to completion propagation.
            // The blocks' Completion tasks are not awaited, so stop returns while syncs already in
            // flight may still be running.
            _userFolderSyncPreparationBlock.Complete();
            _userFolderSyncExecutionBlock.Complete();
            _userFolderSyncGarbageCollectionBlock.Complete();

            _serviceFolderSyncPreparationBlock.Complete();
            _serviceFolderSyncExecutionBlock.Complete();
            _serviceFolderSyncGarbageCollectionBlock.Complete();

            // Resetting Status makes HasOngoingSync report false right away, even if a completed
            // pipeline is still finishing its queued work.
            _monitoredFolders.ForEach((monitoredFolder) =>
            {
                monitoredFolder.Status = null;
                monitoredFolder.SyncReason = null;
            });

            // Shutdown stops the restore manager first and then the consumers in the reverse of
            // their start order, ending with the file-system consumer.
            await _restoreManager.StopAsync();
            await _syncRequestEventConsumer.StopAsync();
            await _syncEventConsumer.StopAsync();
            await _fileSystemConsumer.StopAsync();
            return await base.StopInternalAsync(request);
        }
    }
}
