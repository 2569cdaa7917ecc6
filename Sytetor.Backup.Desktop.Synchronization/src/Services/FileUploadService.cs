/*
 * Uploads file versions through a two-stage dataflow pipeline: version-ready events go into a
 * versioning block, and each result passes to a linked upload block, with both blocks sized from
 * the synchronization configuration. Starting the service clears the in-memory queue and registers
 * cancellation of all current uploads. It also listens for application status changes, launches a
 * background loop that runs upload recovery about every five minutes, and then resumes. Resuming
 * reloads ransomware extension definitions and subscribes to version-ready events, while pausing
 * unsubscribes and then waits on the queue count before the base pause. A file's sync status is
 * read from its stored upload task.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Synchronization.Components.Upload;
using Sytetor.Backup.Desktop.Synchronization.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Synchronization.Services
{
    public partial class FileUploadService : Interoperability.Base.Encapsulation.Service.ServiceBase<ISynchronizationServiceContext>,
        Interoperability.Domains.Synchronization.Services.IFileUploadService,
        IExceptionInspector<UploadTask>
    {
        /// <summary>
        /// Labels for how leftover sync data is treated; the text in parentheses names the case
        /// that led to a cleanup or, in the last label, to keeping the data for recovery.
        /// </summary>
        private const string ConstStringSyncWastesTreatmentBehaviourCleanupSuccessful =
            "Cleanup(SuccessfulSync)";
        private const string ConstStringSyncWastesTreatmentBehaviourCleanupRecoveryNotPreferred =
            "Cleanup(RecoveryNotPreferredSync)";
        private const string ConstStringSyncWastesTreatmentBehaviourCleanupSinglePart =
        "Cleanup(SinglePartFile)";
        private const string ConstStringSyncWastesTreatmentBehaviourCleanupInconsistent =
        "Cleanup(InconsistentUploadData)";
        private const string ConstStringSyncWastesTreatmentBehaviourCleanupNonContinuableBackup =
        "Cleanup(NonContinuableBackup)";
        private const string ConstStringSyncWastesTreatmentBehaviourKeepRecoverable =
        "Keep(RecoverableFailedSync)";

        /// <summary>
        /// Labels for what happened to cancellation data; the kept variants add the reason in
        /// parentheses.
        /// </summary>
        private const string ConstStringCancellationDataRemoved = "cancellation data removed";
        private const string ConstStringCancellationDataKept = "cancellation data kept";
        private const string ConstStringCancellationDataKeptAsFileIsAlreadyInSync =
        "cancellation data kept (file is in sync)";
        private const string ConstStringCancellationDataKeptAsSyncIsRecoverable =
        "cancellation data kept (RecoverableFailedSync)";

        /// <summary>
        /// Cleanup detail fragments end in a comma and a space, so several can be appended one
        /// after another into one summary string.
        /// </summary>
        private const string ConstStringCleanupDetailsPartsDeleted = "parts deleted, ";
        private const string ConstStringCleanupDetailsVersionDeleted = "version file deleted, ";
        private const string ConstStringCleanupDetailsUploadTaskDeleted =
        "uploadTask deleted, ";

        private const string ConstStringCleanupDetailsUploadTaskNotDeleted =
        "uploadTask delete skipped, ";

        private const string ConstStringCleanupDetailsUploadTaskWasAlreadyDeleted =
        "uploadTask not found (may have been already deleted), ";

        private readonly Interoperability.EventDispatcher.IConsumer<ApplicationStatusChangedEvent>
            _applicationStatusChangeConsumer;


        private readonly IConsumer<GetVersionReadyEvent>? _synchronizationConsumer;
        private readonly IConsumer<RWDetectedEvent>? _rwDetectionConsumer;
        private readonly IFileUploaderFactory _uploaderFactory;
        /// <summary>
        /// Produces a fresh upload-task repository on each call; the status query uses this rather
        /// than the shared _uploadTaskRepo instance.
        /// </summary>
        private readonly Func<IDataEntityRepository<UploadTask, long>> _uploadTaskRepositoryFactory;
        private readonly Interoperability.Base.Repository.IDataEntityRepository<UploadTask, long> _uploadTaskRepo;
        private readonly Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> _fileRepo;
        private readonly Interoperability.Domains.Synchronization.Models.ISynchronizationConfiguration _synchronizationConfiguration;
        private readonly Interoperability.Base.Repository.IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupTaskItemRepository;
        private readonly Interoperability.Domains.Communication.ApiClients.IStreamApiClient _streamApi;
        private readonly Interoperability.Domains.Communication.ApiClients.IUsnStreamApiClient _usnStreamApiClient;
        private readonly Interoperability.Domains.Communication.ApiClients.IFileApiClient _fileApi;
        private readonly Interoperability.Domains.Communication.ApiClients.IFileVersionApiClient _versionApi;
        private readonly Interoperability.Domains.Communication.ApiClients.IUsnVersionApiClient _usnVersionApiClient;
        private readonly Interoperability.Domains.Communication.ApiClients.IDatabaseBackupApiClient _databaseBackupApiClient;
        private readonly Interoperability.Domains.Communication.ApiClients.IPstFileApiClient _emailBackupApiClient;
        private readonly Interoperability.Domains.VersionManagement.Service.IVersionManagementService _vmService;
        private readonly Interoperability.Domains.RWDetection.Service.IRWDetectionService _rwDetectionService;
        private readonly Interoperability.Domains.Communication.ApiClients.IUsnFileApiClient _usnFileApiClient;
        /// <summary>
        /// Background loop that repeatedly triggers upload recovery; StartInternalAsync replaces it
        /// only when it is null or has already finished.
        /// </summary>
        private Task _uploadRecoverySchedulerTask;
        private Task _uploadRecoveryTask;
        private readonly Interoperability.Domains.Common.Tools.ISynchronizationHelper _synchronizationHelper;
        private HashSet<string> _rwDetectedExtensions;

        private readonly string _syncResultTopic = Interoperability.Domains.Common.Interaction.TopicKeyStore
            .SynchronizationTopic.SynchronizationResult.ToString();
        private readonly string _versionReadyTopic = SynchronizationTopic.VersionReady.ToString();

        /// <summary>
        /// Files currently being synchronized, keyed by a long id; cleared when the service starts,
        /// and its count is watched when pausing.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<long, SynchronizationQueueItem>
            _synchronizationQueue = new System.Collections.Concurrent.ConcurrentDictionary<long, SynchronizationQueueItem>();

        private readonly System.Collections.Concurrent.ConcurrentQueue<SynchronizationInfo> _syncHistory =
            new System.Collections.Concurrent.ConcurrentQueue<SynchronizationInfo>();

        // Version'lama ve uploadlama işleri için dataflow blokları
        private readonly System.Threading.Tasks.Dataflow.TransformBlock<GetVersionReadyEvent, UploadQueueItem>
            _versioningQueue;

        private readonly
            System.Threading.Tasks.Dataflow.ActionBlock<UploadQueueItem>
            _uploadQueue;

        public FileUploadService(ILifetimeScope lifetimeScope,
            Interoperability.EventDispatcher.IConsumer<ApplicationStatusChangedEvent>
                applicationStatusChangeConsumer,
            IConsumer<GetVersionReadyEvent> synchronizationConsumer,
            IConsumer<RWDetectedEvent> rwDetectionConsumer,
            IFileUploaderFactory uploaderFactory,
            Func<Interoperability.Base.Repository.IDataEntityRepository<UploadTask, long>> uploadTaskRepositoryFactory,
            Interoperability.Base.Repository.IDataEntityRepository<UploadTask, long> uploadTaskRepo,
            Interoperability.Base.Repository.IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepo,
            Interoperability.Domains.Synchronization.Models.ISynchronizationConfiguration synchronizationConfiguration,
            Interoperability.Domains.Common.Tools.ISynchronizationHelper synchronizationHelper,
            Interoperability.Domains.Communication.ApiClients.IStreamApiClient streamApi, Interoperability.Domains.Communication.ApiClients.IFileApiClient fileApi, Interoperability.Domains.Communication.ApiClients.IFileVersionApiClient versionApi, IDatabaseBackupApiClient databaseBackupApiClient, IPstFileApiClient emailBackupApiClient, IVersionManagementService vmService, IRWDetectionService rwDetectionService, IUsnStreamApiClient usnStreamApiClient, IUsnVersionApiClient usnVersionApiClient, IDataEntityRepository<DatabaseBackupItem, long> databaseBackupTaskItemRepository, IUsnFileApiClient usnFileApiClient
            ) : base(lifetimeScope)
        {
            // Versioning stage. Its bound is the gap between the two limits: with
            // MaxParallelVersion 6 and MaxParallelUpload 2 it holds at most 4 events at once,
            // counting those being processed and results not yet taken by the upload stage, so
            // extra posts are postponed or declined.
            _versioningQueue =
                new System.Threading.Tasks.Dataflow.TransformBlock<GetVersionReadyEvent, UploadQueueItem>(
                    VersionCreateHandlerAsync, new System.Threading.Tasks.Dataflow.ExecutionDataflowBlockOptions()
                    {
                        MaxDegreeOfParallelism = synchronizationConfiguration.MaxParallelVersion,
                        BoundedCapacity = synchronizationConfiguration.MaxParallelVersion - synchronizationConfiguration.MaxParallelUpload
                    });
            // Upload stage. Its bound equals its parallelism, so it buffers nothing beyond what it
            // is running; finished versions wait in the versioning block's output until an upload
            // slot frees up, which throttles versioning too.
            _uploadQueue =
                new System.Threading.Tasks.Dataflow.ActionBlock<UploadQueueItem>(VersionUploadHandlerAsync,
                    new System.Threading.Tasks.Dataflow.ExecutionDataflowBlockOptions()
                    {
                        MaxDegreeOfParallelism = synchronizationConfiguration.MaxParallelUpload,
                        BoundedCapacity = synchronizationConfiguration.MaxParallelUpload
                    });
            // Linking with PropagateCompletion means completing or faulting the versioning block
            // also completes the upload block after it.
            _versioningQueue.LinkTo(_uploadQueue, new System.Threading.Tasks.Dataflow.DataflowLinkOptions()
            {
                PropagateCompletion = true
            });
            _applicationStatusChangeConsumer = applicationStatusChangeConsumer;
            _synchronizationConsumer = synchronizationConsumer;
            _rwDetectionConsumer = rwDetectionConsumer;
            _uploaderFactory = uploaderFactory;
            _uploadTaskRepositoryFactory = uploadTaskRepositoryFactory;
            _uploadTaskRepo = uploadTaskRepo;
            _fileRepo = fileRepo;
            _synchronizationConfiguration = synchronizationConfiguration;
            _synchronizationHelper = synchronizationHelper;
            _streamApi = streamApi;
            _fileApi = fileApi;
            _versionApi = versionApi;
            _databaseBackupApiClient = databaseBackupApiClient;
            _emailBackupApiClient = emailBackupApiClient;
            _vmService = vmService;
            _rwDetectionService = rwDetectionService;
            _usnStreamApiClient = usnStreamApiClient;
            _usnVersionApiClient = usnVersionApiClient;
            _databaseBackupTaskItemRepository = databaseBackupTaskItemRepository;
            _usnFileApiClient = usnFileApiClient;
        }
        protected override async Task<bool> StartInternalAsync(
            Interoperability.Base.Encapsulation.Service.IServiceRequest request)
        {
            // Stale entries from an earlier run are dropped, so a file left in the queue does not
            // block a new request for it.
            _synchronizationQueue.Clear();

            // The callback runs on the thread that cancels the service token and blocks it until
            // every current upload has been cancelled.
            CancellationTokenSource.Token.Register(() => CancelAllCurrentUploadsAsync().ConfigureAwait(false)
                .GetAwaiter().GetResult());

            // Shared by the status consumer handler and the scheduler loop below; cancelling it
            // cuts the five-minute wait short so recovery runs again at once.
            CancellationTokenSource scheduleInterruptionTokenSource = null;

            // Started only once; a running consumer keeps its existing handler.
            if (_applicationStatusChangeConsumer.Status != Interoperability.Base.Encapsulation.Component.ComponentStatus.Running)
            {
                await _applicationStatusChangeConsumer.StartAsync(
                    ApplicationStatusChangedEvent.TopicKey.ToString(), 1,
                    event_ =>
                    {
                        // Leaving the maintenance stop for a status whose action is Stop
                        // interrupts the recovery wait. For example, an event with OldValue
                        // StoppedDueServiceMaintenance whose NewValue maps to Stop cancels the
                        // source, and the loop then creates a new one.
                        if (event_.OldValue == ApplicationStatus.StoppedDueServiceMaintenance &&
                            Context.Runtime.Application.ApplicationStatusActions[event_.NewValue] ==
                            ApplicationAction.Stop)
                        {
                            scheduleInterruptionTokenSource?.Cancel();
                        }
                        return Task.CompletedTask;
                    });
            }

            // TaskStatus values from RanToCompletion upward are RanToCompletion, Canceled and
            // Faulted, so the loop is restarted only after it has ended in any way, and never
            // twice in parallel.
            if (_uploadRecoverySchedulerTask == null ||
                _uploadRecoverySchedulerTask.Status >= TaskStatus.RanToCompletion)
            {
                _uploadRecoverySchedulerTask = Task.Run(async () =>
                {
                    // The initial delay sits outside the try, so a cancellation during these five
                    // seconds ends the task as cancelled instead of entering the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), CancellationTokenSource.Token);

                    while (!CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // The source is recreated here after an interruption has disposed it
                            // and set it to null.
                            scheduleInterruptionTokenSource ??= new CancellationTokenSource();

                            // Recovery runs only while the service is in the running state;
                            // otherwise the loop just waits for the next round.
                            if (IsRunning())
                                await StartUploadRecoveryAsync(
                                    Context.MessageFactory.CreateServiceRequest(this));

                            try
                            {
                            // The wait ends when either the service token or the interruption
                            // token is cancelled; the linked source combines both.
                            await Task.Delay(TimeSpan.FromMinutes(5),
                                CancellationTokenSource
                                    .CreateLinkedTokenSource(CancellationTokenSource.Token,
                                        scheduleInterruptionTokenSource.Token)
                                    .Token);
                            }
                            catch
                            {
                                // Cancellation of the wait lands here. The used source is disposed
                                // and cleared so the next round gets a fresh one, and if the
                                // service token was the cause, the while condition ends the loop.
                                scheduleInterruptionTokenSource.Dispose();
                                scheduleInterruptionTokenSource = null;
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }, CancellationTokenSource.Token);
            }

            // Resume subscribes to version-ready events; it must run before the base start
            // completes so events flow as soon as the service counts as started.
            await ResumeInternalAsync(request);
            return await base.StartInternalAsync(request);
        }

        protected override async Task<bool> StopInternalAsync(
            Interoperability.Base.Encapsulation.Service.IServiceRequest request)
        {
            // Stopping first pauses, so the event subscription is removed and the queue check runs
            // before the base stop.
            await PauseInternalAsync(request);
            return await base.StopInternalAsync(request);
        }

        protected override async Task<bool> PauseInternalAsync(
            Interoperability.Base.Encapsulation.Service.IServiceRequest request)
        {
            // Unsubscribing first keeps new events from adding to the queue while its count is
            // being watched.
            await _synchronizationConsumer.StopAsync();
            // The queue's count is passed to Watch with WaitFor(0), and the base pause runs only
            // after that call returns.
            _synchronizationQueue.Watch(sq => sq.Count).WaitFor(0);
            return await base.PauseInternalAsync(request);
        }

        protected override async Task<bool> ResumeInternalAsync(
            Interoperability.Base.Encapsulation.Service.IServiceRequest request)
        {
            // Definitions are reloaded on every resume, before events arrive, so the newest list
            // is used for incoming versions.
            await LoadRansomWareExtensionDefinitionsAsync();

            await _synchronizationConsumer.StartAsync(_versionReadyTopic, 1, async getVersionReadyEvent =>
            {
                // While the application's status action is Stop, incoming events are dropped
                // without being scheduled.
                if (Context.Runtime.Application.StatusAction == ApplicationAction.Stop)
                {
                    return;
                }

                // Each event is scheduled: it waits for a running recovery, is refused when the
                // file is already queued, and otherwise goes on to versioning and upload.
                await ScheduleFileUploadAsync(getVersionReadyEvent);
            });
            return await base.ResumeInternalAsync(request);
        }

        /// <summary>
        /// A missing task means nothing is syncing. Waiting and every active transfer state,
        /// Invalid included, count as in progress. Failed becomes ToBeRecovered, Cancelled becomes
        /// Failed, and Valid and Successful count as not in synchronization. A status value outside
        /// these cases throws ArgumentOutOfRangeException.
        /// </summary>
        private SynchronizationStatus GetSynchronizationStatusFromUploadTask(UploadTask uploadTask) =>
            uploadTask == null
                ? SynchronizationStatus.NotInSynchronization
                : uploadTask.Status switch
                {
                    FileTransferStatus.NotTransferring => SynchronizationStatus.NotInSynchronization,
                    FileTransferStatus.Waiting => SynchronizationStatus.InProgress,
                    FileTransferStatus.Valid => SynchronizationStatus.NotInSynchronization,
                    FileTransferStatus.InProgress or FileTransferStatus.TransferCompleted or FileTransferStatus.Finalizing => SynchronizationStatus.InProgress,
                    FileTransferStatus.Invalid => SynchronizationStatus.InProgress,
                    FileTransferStatus.Failed => SynchronizationStatus.ToBeRecovered,
                    FileTransferStatus.Cancelled => SynchronizationStatus.Failed,
                    FileTransferStatus.Successful => SynchronizationStatus.NotInSynchronization,
                    _ => throw new ArgumentOutOfRangeException()
                };

        /// <summary>
        /// Returns the sync status of the file whose id is the request data, wrapped by
        /// TryServiceResponseAsync, with InProgress passed as its second argument.
        /// </summary>
        public async Task<IServiceResponse<Interoperability.Domains.Synchronization.Models.SynchronizationStatus>>
            GetSynchronizationStatusAsync(
                Interoperability.Base.Encapsulation.Service.IServiceRequest<long> request)
                => await TryServiceResponseAsync(async () =>
                {
                    // SingleOrDefault gives null when the file has no upload task, which maps to
                    // NotInSynchronization, and throws if more than one task shares the file id.
                    var uploadTask =
                        (await _uploadTaskRepositoryFactory().QueryAsync(
                                uploadTask => uploadTask.FileId == request.Data)).SingleOrDefault();

                    return GetSynchronizationStatusFromUploadTask(uploadTask);
                }, Interoperability.Domains.Synchronization.Models.SynchronizationStatus.InProgress);

    }
}
