/*
 * Runs the application's background runtime loop and exposes the application-level operations that
 * callers reach through IRuntimeService. Starting the service starts the event orchestrator and
 * configuration manager, then launches a loop that polls about four times a second. Each pass
 * checks whether the runtime should continue, restarts the service if its status dropped, and
 * refreshes the application status when the work schedule's verdict changes or the status is
 * stale. The public methods wrap status changes, login, cloud synchronization and configuration
 * reads in service responses. The runtime loop, StartInternalAsync and the status methods share
 * the application state held in Context.Runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
    public partial class RuntimeService : ServiceBase<IApplicationManagerContext>, IRuntimeService

    {
        /// <summary>
        /// Created once per instance and never replaced, so after cancellation
        /// TestRuntimeContinuation stays false for every later loop of this instance.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private LoginInfo _authenticationData;
        private readonly IDMSApiClient _dmsApiClient;
        private readonly IAuthenticationApiClient _authenticationApiClient;
        private readonly IConfigurationManager _configurationManager;
        private readonly IEventOrchestrator _eventOrchestrator;
        private readonly IStatusManager _statusManager;
        private readonly IKeyManager _keyManager;
        private readonly ICommunicationService _communicationService;
        private readonly IFolderBackupService _folderBackupService;
        private readonly IConfigurationService _configurationService;
        private readonly IRWDetectionService _rwDetectionService;
        private readonly IManagementService _managementService;
        private readonly IDataEntityRepository<Installation, long> _installationRepository;
        private readonly IDataEntityRepository<KnownUserProfile, long> _knownUserProfileRepository;
        private Task _runtimeTask;
        /// <summary>
        /// Generation counter for runtime loops: each StartInternalAsync call increments it, and a
        /// loop exits once it sees a newer value.
        /// </summary>
        private int _runtimeLoopCount;
        /// <summary>
        /// Guards SynchronizeApplicationWithCloudAsync so that a call arriving while a sync is in
        /// progress skips the work.
        /// </summary>
        private bool _synchronizingWithCloud;
        private readonly object _knownFolderActivityLock;
        private readonly IServiceRequest _genericServiceRequest;
        private readonly ApplicationStatusChangeRequest _applicationStatusChangeRequest;
        private bool _authenticationInprogress;

        public RuntimeService(ILifetimeScope lifetimeScope, IDMSApiClient dmsApiClient,
            IAuthenticationApiClient authenticationApiClient, IConfigurationManager configurationManager,
            IEventOrchestrator eventOrchestrator, IStatusManager statusManager, IKeyManager keyManager,
            ICommunicationService communicationService, IFolderBackupService folderBackupService,
            IConfigurationService configurationService,
            IRWDetectionService rwDetectionService
            , IManagementService managementService
            ,
            IDataEntityRepository<Installation, long> installationRepository,
            IDataEntityRepository<KnownUserProfile, long> knownUserProfileRepository
            ) : base(lifetimeScope)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _authenticationData = new LoginInfo();
            _dmsApiClient = dmsApiClient;
            _authenticationApiClient = authenticationApiClient;
            _configurationManager = configurationManager;
            _statusManager = statusManager;
            _keyManager = keyManager;
            _communicationService = communicationService;
            _folderBackupService = folderBackupService;
            _configurationService = configurationService;
            _rwDetectionService = rwDetectionService;
            _managementService = managementService;
            _installationRepository = installationRepository;
            _eventOrchestrator = eventOrchestrator;


            _knownFolderActivityLock = new object();
            // One reusable request with no payload, created from this service as its source.
            _genericServiceRequest = Context.MessageFactory.CreateServiceRequest(this);

            // This status-change message, built once with Idle and Determined, is kept for the
            // status commits made by the runtime loop.
            _applicationStatusChangeRequest = Context.MessageFactory
                .CreateApplicationStatusChangeRequestMessage(this, ApplicationStatus.Idle,
                    ApplicationStatusMode.Determined, "Determination by runtime", true, false);
            _knownUserProfileRepository = knownUserProfileRepository;
        }

        protected override async Task<bool> StartInternalAsync(IServiceRequest request)
        {
            // Refuses a second start only while both the component status is Running and the loop
            // task is actually executing; a finished or faulted loop allows a restart.
            if (Status == ComponentStatus.Running && _runtimeTask.Status == TaskStatus.Running)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Service is already running!");
            }

            Context.Runtime.EventPublishingEnabled = true;


            await _eventOrchestrator.StartAsync();

            await _configurationManager.StartAsync();

            var statusUpdateWaitThreshold = TimeSpan.FromMinutes(3);
            // The loop captures its own generation number here, so a restart from inside the loop
            // can tell that a newer loop has taken over.
            var runtimeLoop = Interlocked.Increment(ref _runtimeLoopCount);
            _runtimeTask = Task.Run(async () =>
            {
                while (true)
                {
                    if (!TestRuntimeContinuation())
                    {
                        // Shutdown runs only if the service still reports Running, stopping
                        // configuration and events in the reverse order of startup before stopping
                        // the service itself.
                        if (Status == ComponentStatus.Running)
                        {
                            await _configurationManager.StopAsync();
                            await _eventOrchestrator.StopAsync();

                            await StopAsync(request);
                        }

                        // Runs on every exit through this branch, even when the service had
                        // already stopped, so publishing never stays enabled after the loop ends.
                        Context.Runtime.EventPublishingEnabled = false;

                        return;
                    }
                    else
                    {
                        if (Status != ComponentStatus.Running)
                        {
                            // The loop restarts the service whenever it continues but the status
                            // is no longer Running, and hands over to the loop that start began.
                            await StartAsync(request);
                            // StartAsync re-enters StartInternalAsync, which increments the
                            // counter and starts a new loop. For example, loop 1 sees a count of 2
                            // here and returns, leaving loop 2 as the only poller.
                            if (runtimeLoop != Volatile.Read(ref _runtimeLoopCount))
                                return;
                        }

                        CommitApplicationStatus();
                        // A status refresh is forced when the last status is three minutes old or
                        // older. For example, a StatusRefreshDate of 10:00:00 UTC triggers a refresh
                        // on the first pass at or after 10:03:00, then roughly every three minutes
                        // while the status date stays stale.
                        if (DateTime.UtcNow.Subtract(Context.Runtime.Application.StatusRefreshDate) >=
                            statusUpdateWaitThreshold)
                        {
                            await RefreshApplicationStatusInternalAsync(false);
                        }
                    }

                    // A 250 ms pause gives roughly four passes per second. The cancellation token
                    // is not passed here, so a cancel is noticed on the next continuation check.
                    await Task.Delay(250);
                }
            }, _cancellationTokenSource.Token);


            Status = ComponentStatus.Running;
            // TaskStatus values up to RanToCompletion are Created, WaitingForActivation,
            // WaitingToRun, Running, WaitingForChildrenToComplete and RanToCompletion. So this
            // returns false only if the task is already Canceled or Faulted.
            return _runtimeTask.Status <= TaskStatus.RanToCompletion;
        }

        /// <summary>
        /// The runtime goes on until it is cancelled or the application is terminating.
        /// </summary>
        private bool TestRuntimeContinuation()
        {
            return !_cancellationTokenSource.IsCancellationRequested &&
                   Context.Runtime.Application.Status != ApplicationStatus.Terminating;
        }

        /// <summary>
        /// A change of the work schedule's verdict (stop or go) makes the next pass refresh the
        /// status instead of waiting for the refresh interval.
        /// </summary>
        private void CommitApplicationStatus()
        {
            // Compares the work schedule's verdict with the current status. If the schedule says
            // stop while the status is still, for example, Idle (or the reverse),
            // StatusRefreshDate is reset to MinValue. The staleness check that follows in the same
            // pass then always exceeds three minutes and refreshes at once.
            var scheduledStop = Context.Runtime.GetWorkScheduleAppliedApplicationStatusAsync() == ApplicationStatus.StoppedDueAccountPolicyWorkSchedule;
            if (scheduledStop != (Context.Runtime.Application.Status == ApplicationStatus.StoppedDueAccountPolicyWorkSchedule))
                Context.Runtime.Application.StatusRefreshDate = DateTime.MinValue;
        }

        /// <summary>
        /// Asks the status manager to move the application to Initializing in Determined mode,
        /// recording the caller's source as the reason.
        /// </summary>
        public async Task<IServiceResponse<bool>> StartApplicationAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var statusChangeRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(this,
                    ApplicationStatus.Initializing, ApplicationStatusMode.Determined,
                    $"Enforced by {request.Source}", true, false);

                (await _statusManager
                    .SetApplicationStatusAsync(statusChangeRequest))
                    .ThrowIfNot(true, "Application start attempt failed!");


                return true;
            });
        }

        /// <summary>
        /// The target status and mode come from the caller's stop request rather than being fixed,
        /// unlike StartApplicationAsync.
        /// </summary>
        public async Task<IServiceResponse<bool>> StopApplicationAsync(IServiceRequest<ApplicationStopRequest> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var statusChangeRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(this,
                    request.Data.StopReason, request.Data.StopMode,
                    $"Enforced by {request.Source}", true, true);

                (await _statusManager
                    .SetApplicationStatusAsync(statusChangeRequest))
                    .ThrowIfNot(true, "Couldn't change application status!");

                return true;
            });
        }

        /// <summary>
        /// Delegates to LoginAsync from another part of this partial class and wraps its
        /// LoginResult in a service response.
        /// </summary>
        public async Task<IServiceResponse<LoginResult>> AuthenticateAsync(IServiceRequest<LoginInfo> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var result =
                    await LoginAsync(request);
                return result;
            });
        }

        /// <summary>
        /// Passes the login data straight to the authentication API client; the bool it returns
        /// becomes the response payload.
        /// </summary>
        public async Task<IServiceResponse<bool>> ForgotPassword(IServiceRequest<LoginInfo> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var result =
                    await _authenticationApiClient.ForgotPasswordAsync(request.Data);
                return result;
            });
        }

        public async Task<IServiceResponse<bool>> ActivateInstallationAsync(IServiceRequest<Installation> request)
        {
            // The installation service activates an installation (local record, cloud installation
            // and active installation id).
            return await Context.Services.InstallationService.SetActiveInstallationAsync(request);
        }

        public async Task<IServiceResponse<bool>> SynchronizeApplicationWithCloudAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // A call made while a sync is running skips all work and still returns true.
                if (!_synchronizingWithCloud)
                {
                    _synchronizingWithCloud = true;

                    // Backup synchronization and RW notification updates run only when the
                    // configuration refresh succeeded and the application's action is Run. A
                    // failed result from either throws through ThrowIfFailed and skips the status
                    // refresh below.
                    if (await _configurationManager.RefreshConfigurationAsync() &&
                        Context.Runtime.Application.StatusAction == ApplicationAction.Run)
                    {
                        (await _folderBackupService.ManualSynchronizeAsync()).ThrowIfFailed();
                        (await _rwDetectionService.UpdateNotificationsAsync(request)).ThrowIfFailed();
                    }

                    // The status is refreshed on every sync that gets this far, whether or not the
                    // two cloud steps ran.
                    await RefreshApplicationStatusInternalAsync(true);
                    _synchronizingWithCloud = false;
                }

                return true;
            },
            onErrorAction: (exception) => { _synchronizingWithCloud = false; });
        }

        public Task<IServiceResponse<ApplicationStatus>> GetApplicationStatusAsync(IServiceRequest request)
        {
            // Reads the current status synchronously and wraps it in an already-completed task.
            return TryServiceResponse(() => Context.Runtime.Application.Status).AsTaskResult();
        }

        public async Task<IServiceResponse<bool>> ChangeApplicationStatusAsync(
            IServiceRequest<ApplicationStatus?> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // A null request hands status control back to the runtime by switching to
                // Determined mode without changing the status itself.
                if (!request.Data.HasValue)
                {
                    Context.Runtime.Application.StatusMode = ApplicationStatusMode.Determined;
                }
                else
                {
                    // A concrete status is applied in Enforced mode, so the caller's choice
                    // overrides the status the runtime would determine.
                    var applicationStatusChange = this.Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(
                        this, request.Data.Value, ApplicationStatusMode.Enforced,
                        $"Enforced by {request.Source}", true, false);
                    await _statusManager.SetApplicationStatusAsync(applicationStatusChange);
                }

                // Null always yields true. Otherwise the result reports whether the status manager
                // actually applied the request: asking for status X returns true only if the
                // status now equals X.
                return !request.Data.HasValue || Context.Runtime.Application.Status == request.Data;
            });
        }

        public Task<IServiceResponse<IFeatureList>> GetAccountFeaturesAsync(IServiceRequest request)
        {
            // The configuration readers here return the current values held in
            // Context.Configuration without contacting the cloud.
            return TryServiceResponse(() => Context.Configuration.FeatureList).AsTaskResult();
        }

        public Task<IServiceResponse<IAccountPolicy>> GetAccountPolicyAsync(IServiceRequest request)
        {
            return TryServiceResponse(() => Context.Configuration.AccountPolicy).AsTaskResult();
        }

        public Task<IServiceResponse<IClientPolicy>> GetClientPolicyAsync(IServiceRequest request)
        {
            return TryServiceResponse(() => Context.Configuration.ClientPolicy).AsTaskResult();
        }

        public Task<IServiceResponse<System.Collections.Generic.IEnumerable<Interoperability.Domains.Common.Notification.Notification>>>
            GetApplicationNotificationsAsync(IServiceRequest request)
        {
            // Exposes the runtime's notification collection as an enumerable without filtering or
            // ordering it.
            return TryServiceResponse(() => Context.Runtime.Notifications.AsEnumerable()).AsTaskResult();
        }
    }
}
