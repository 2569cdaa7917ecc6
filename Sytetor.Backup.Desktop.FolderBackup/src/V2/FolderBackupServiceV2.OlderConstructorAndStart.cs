/*
 * Sets up and tears down the folder synchronization service. The constructor stores its
 * collaborators, and each start builds two identical dataflow pipelines, one for user folders and
 * one for service folders, in which a monitored folder is prepared into a sync input, synchronized
 * into an int result, and then passed to garbage collection. Start also runs one-time
 * initialization and queues a clearing of outdated files and folders. It then starts the restore
 * manager and subscribes handlers to the file system, synchronization and synchronization-request
 * topics. Stop completes all six pipeline blocks, clears the per-folder in-progress state, and
 * stops the restore manager and the request consumer.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks.Dataflow;
using Autofac;
using AutoMapper.Execution;
using Sytetor.Backup.Desktop.FolderBackup.Components;
using Sytetor.Backup.Desktop.FolderBackup.Configurations;
using Sytetor.Backup.Desktop.FolderBackup.V2.SynchronizationStrategies;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using AssetOrigin = Sytetor.Backup.Desktop.Interoperability.Base.Audit.AssetOrigin;
using BaseResponse = Sytetor.Backup.Desktop.Interoperability.Base.Util.BaseResponse;
using ComponentStatus = Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.ComponentStatus;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Folder = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Folder;
using KnownUserProfile = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.KnownUserProfile;
using FolderAccessResponse = Sytetor.Backup.Desktop.Interoperability.Domains.FolderAccess.Model.FolderAccessResponse;
using FolderSynchronizationStatusInfo = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.FolderSynchronizationStatusInfo;
using FolderSyncInput = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.FolderSyncInput;
using FolderSyncInputV2 = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.FolderSyncInputV2;
using FolderSyncOptions = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Options.FolderSyncOptions;
using MonitoredFolder = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.MonitoredFolder;
using MonitoredFolderRequest = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service.MonitoredFolderRequest;
using SyncReason = Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model.SyncReason;
using SynchronizationEvent = Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models.SynchronizationEvent;
using SynchronizationEventType = Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models.SynchronizationEventType;
using SynchronizeContext = Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Contexts.SynchronizeContext;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using UploadFileResponse = Sytetor.Backup.Desktop.Interoperability.Domains.UserFile.Model.UploadFileResponse;
using UserFileVersionService = Sytetor.Backup.Desktop.Interoperability.Domains.UserFileVersion.Service.UserFileVersionService;

namespace Sytetor.Backup.Desktop.FolderBackup.V2;

public partial class FolderBackupServiceV2 : ServiceBase<IFolderBackupContext>, IFolderBackupService
{
    /// <summary>
    /// Shared list whose Status and SyncReason values mark in-progress work; HasOngoingSync reads
    /// them and StopInternalAsync sets them back to null.
    /// </summary>
    private readonly List<MonitoredFolder> _monitoredFolders = new();
    /// <summary>
    /// The pipeline blocks are nullable because they are only built in StartInternalAsync;
    /// StopInternalAsync dereferences them with the null-forgiving operator, so a stop assumes a
    /// start has already run.
    /// </summary>
    private TransformBlock<MonitoredFolder, FolderSyncInputV2>? _userFolderSyncPreparationBlock;
    private TransformBlock<FolderSyncInputV2, int>? _userFolderSyncExecutionBlock;
    private ActionBlock<int>? _userFolderSyncGarbageCollectionBlock;
    private TransformBlock<MonitoredFolder, FolderSyncInputV2>? _serviceFolderSyncPreparationBlock;
    private TransformBlock<FolderSyncInputV2, int>? _serviceFolderSyncExecutionBlock;
    /// <summary>
    /// Unlike the pipeline blocks, this one is readonly and is never completed in this file, so the
    /// same instance survives stop/start cycles and receives one request per start.
    /// </summary>
    private readonly ActionBlock<bool> _outdatedFilesAndFoldersClearingBlock;
    private ActionBlock<int>? _serviceFolderSyncGarbageCollectionBlock;
    private readonly string _rwFeed = TopicKeyStore.RWDetectionTopic.RWFeed.ToString();
    private readonly IDifferentialSynchronizationStrategy _differentialSynchronizationStrategy;
    private readonly IFolderRepairSynchronizationStrategy _folderRepairSynchronizationStrategy;
    private readonly IExceptionProcessor<File> _fileExceptionProcessor;

    private readonly Func<IDataEntityRepository<File, long>> _fileRepositoryFactory;
    private readonly Func<IDataEntityRepository<Folder, long>> _folderRepositoryFactory;
    private readonly IDatabaseBackupService _databaseBackupService;
    private readonly IFileSystemDiscoveryService _fileSystemDiscoveryService;
    private IInstallationService _installationService;
    private readonly IFolderManagerV2 _folderManager;
    private readonly IFileManager _fileManager;
    private readonly IDataEntityRepository<Folder, long> _folderRepo;
    private readonly IDataEntityRepository<File, long> _fileRepo;
    private readonly IDataEntityRepository<KnownUserProfile, long> _knownUserProfileRepository;
    private readonly IConsumer<Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeEvent> _fileSystemConsumer;
    private readonly IConsumer<SynchronizationEvent> _syncEventConsumer;
    private readonly IConsumer<SynchronizationRequestedEvent> _syncRequestEventConsumer;
    private readonly Components.FileSystem.IFolderMonitor _fsMonitor;
    private readonly IRestoreManager _restoreManager;
    private readonly IFolderConfiguration _folderConfiguration;
    private const int MinItemCountSubjectToForcedGc = -1;
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _cancellationData = new();
    private readonly ConcurrentDictionary<long, DateTime?> _folderRepairHistory = new();
    /// <summary>
    /// Set only after InitializeAsync returns, so initialization runs once across restarts, and an
    /// initialization that throws is attempted again on the next start.
    /// </summary>
    private bool _isInitialized;
    private readonly IUnfollowFolderApiClient _unfollowFolderApiClient;
    public bool VerifyUpload { get; set; }

    public FolderBackupServiceV2(
        ILifetimeScope lifetimeScope,
        IDatabaseBackupService databaseBackupService,
        IFileSystemDiscoveryService fileSystemDiscoveryService,
        Func<IDataEntityRepository<File, long>> fileRepositoryFactory,
        Func<IDataEntityRepository<Folder, long>> folderRepositoryFactory,
        IFolderManagerV2 folderManager,
        IFileManager fileManager,
        IDataEntityRepository<Folder, long> folderRepo,
        IDataEntityRepository<File, long> fileRepo,
        IDataEntityRepository<KnownUserProfile, long> knownUserProfileRepository,
        IConsumer<Interoperability.Domains.FileSystem.Model.FileSystemMonitor.FileSystemChangeEvent> fileSystemConsumer,
        IConsumer<SynchronizationEvent> syncEventConsumer,
        IConsumer<SynchronizationRequestedEvent> syncRequestEventConsumer,
        Components.FileSystem.IFolderMonitor fsMonitor, 
        IRestoreManager restoreManager,
        IFolderConfiguration folderConfiguration,
        IDifferentialSynchronizationStrategy differentialSynchronizationStrategy,
        IFolderRepairSynchronizationStrategy folderRepairSynchronizationStrategy,
        IExceptionProcessor<File> fileExceptionProcessor,
        IUnfollowFolderApiClient unfollowFolderApiClient)
        : base(lifetimeScope)
    {
        _databaseBackupService = databaseBackupService;
        _fileSystemDiscoveryService = fileSystemDiscoveryService;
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
        // Built with default ActionBlock options, so it handles one message at a time in arrival
        // order and is not tied to the service's cancellation token.
        _outdatedFilesAndFoldersClearingBlock = new ActionBlock<bool>(ClearOutdatedFilesAndFolders);
        _unfollowFolderApiClient = unfollowFolderApiClient;
    }
    
    
    /// <summary>
    /// Example: a local folder with a non-null Status and a cloud-origin folder with a non-null
    /// Status gives true; if only the cloud folder had a Status, the result would be false. After
    /// StopInternalAsync nulls every Status, this stays false until a folder gets a status again.
    /// </summary>
    public bool HasOngoingSync => _monitoredFolders.Any(f => f.Origin != AssetOrigin.Cloud && f.Status != null);
    
    
    protected override async Task<bool> StartInternalAsync(IServiceRequest request)
    {
        // Built anew on every start because a dataflow block that has been completed, as
        // StopInternalAsync does, declines all further messages and cannot be reused. Each stage
        // allows up to five items at once and stops when the service's cancellation token is
        // cancelled.
        _userFolderSyncPreparationBlock = new TransformBlock<MonitoredFolder, FolderSyncInputV2>(
            PrepareForSynchronizationAsync,
            new ExecutionDataflowBlockOptions
                {MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token});
        _userFolderSyncExecutionBlock = new TransformBlock<FolderSyncInputV2, int>(
            SynchronizeFolderAsync,
            new ExecutionDataflowBlockOptions
                {MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token});
        _userFolderSyncGarbageCollectionBlock = new ActionBlock<int>(RunGarbageCollection,
            new ExecutionDataflowBlockOptions
                {MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token});
        // Each TransformBlock's output is forwarded to the next block. PropagateCompletion passes
        // completion or a fault from preparation to execution and then to garbage collection, so
        // completing the first block eventually completes the whole chain.
        _userFolderSyncPreparationBlock.LinkTo(_userFolderSyncExecutionBlock, new DataflowLinkOptions { PropagateCompletion = true });
        _userFolderSyncExecutionBlock.LinkTo(_userFolderSyncGarbageCollectionBlock, new DataflowLinkOptions { PropagateCompletion = true });

        // Same three stages and options as the user-folder pipeline, but kept separate, so
        // service-folder work has its own queues and its own five-way parallelism and does not
        // wait behind user folders.
        _serviceFolderSyncPreparationBlock = new TransformBlock<MonitoredFolder, FolderSyncInputV2>(
            PrepareForSynchronizationAsync,
            new ExecutionDataflowBlockOptions
                {MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token});
        _serviceFolderSyncExecutionBlock = new TransformBlock<FolderSyncInputV2, int>(
            SynchronizeFolderAsync,
            new ExecutionDataflowBlockOptions
                {MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token});
        _serviceFolderSyncGarbageCollectionBlock = new ActionBlock<int>(RunGarbageCollection,
            new ExecutionDataflowBlockOptions
                {MaxDegreeOfParallelism = 5, CancellationToken = CancellationTokenSource.Token});
        _serviceFolderSyncPreparationBlock.LinkTo(_serviceFolderSyncExecutionBlock, new DataflowLinkOptions { PropagateCompletion = true });
        _serviceFolderSyncExecutionBlock.LinkTo(_serviceFolderSyncGarbageCollectionBlock, new DataflowLinkOptions { PropagateCompletion = true });

        if (!_isInitialized)
        {
            // Initialization gets the same token as the blocks, so cancelling the service also
            // cancels a start that is still initializing.
            await InitializeAsync(CancellationTokenSource.Token);
            _isInitialized = true;
        }

        // One message starts a ClearOutdatedFilesAndFolders run on the block's own worker; the
        // bool is simply the block's input value.
        _outdatedFilesAndFoldersClearingBlock.SendAsync(true);

        // Awaited before any consumer is started, so the restore manager is already running when
        // the topic handlers below can first be invoked.
        await _restoreManager.StarAsync();

        // nameof yields the member name as a compile-time string, and that string is the topic key
        // handed to the consumer.
        const string fileSystemFeed = nameof(TopicKeyStore.FileSystemTopic.FileSystemFeed);
        // StopInternalAsync does not stop this consumer, so on a restart it may still be accepting
        // jobs; this check keeps it from being started a second time with another handler.
        if (_fileSystemConsumer.Status != ComponentStatus.AcceptingJobs)
        {
            await _fileSystemConsumer.StartAsync(fileSystemFeed, 1, HandleChangeAsync);
        }

        const string synchronizationTopic = nameof(TopicKeyStore.SynchronizationTopic.SynchronizationTopicFeed);
        // Both consumers are started on every start without a status check.
        await _syncEventConsumer.StartAsync(synchronizationTopic, 1, HandleSyncEventAsync);
        await _syncRequestEventConsumer.StartAsync(SynchronizationRequestedEvent.TopicKey.ToString(), 1, SyncRequestEventProcessor.ProcessAsync);

        // The base start runs last, so its result is returned only after all setup above
        // succeeded; an exception anywhere earlier skips it.
        return await base.StartInternalAsync(request);
    }

    protected override async Task<bool> StopInternalAsync(IServiceRequest request)
    {
        // Each block is completed directly rather than only through propagated completion, so the
        // later stages stop accepting new items at once instead of after the earlier stages drain.
        _userFolderSyncPreparationBlock!.Complete();
        _userFolderSyncExecutionBlock!.Complete();
        _userFolderSyncGarbageCollectionBlock!.Complete();

        _serviceFolderSyncPreparationBlock!.Complete();
        _serviceFolderSyncExecutionBlock!.Complete();
        _serviceFolderSyncGarbageCollectionBlock!.Complete();
        
        //Reset ongoing states concerning not-ongoing activities
        _monitoredFolders.ForEach(monitoredFolder =>
        {
            // Clearing Status makes HasOngoingSync report false after a stop, including for
            // folders whose pipeline work was cut short; SyncReason is cleared alongside it.
            monitoredFolder.Status = null;
            monitoredFolder.SyncReason = null;
        });

        // Only the restore manager and the request consumer are stopped here; the file system and
        // synchronization event consumers are left running, and start checks only the file system
        // consumer's status before starting it.
        await _restoreManager.StopAsync();
        await _syncRequestEventConsumer.StopAsync();
        // The base stop runs after local teardown, so its result is returned only once the restore
        // manager and request consumer have stopped.
        return await base.StopInternalAsync(request);
    }
}
