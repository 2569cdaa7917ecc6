/*
 * Subscribes handlers to application events and reacts to them. StartAsync registers a handler
 * with each of six event consumers, and StopAsync stops the same six. Cloud exceptions can trigger
 * a status refresh or the deletion of the active installation. Cloud and authentication status
 * changes keep Context.Runtime.HasEncryptionKey in step with the key manager. A failed
 * synchronization diagnostics task either exits the process or moves the application to Idle and
 * then to Initializing. The handlers share state only through Context.Runtime and the lazily
 * cached installation service, and none of them runs until StartAsync has registered it.
 */
using Autofac;
using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using EventDispatcher = Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component
{
    /// <summary>
    /// All collaborators arrive by constructor injection, and the lifetime scope goes to the
    /// component base. Context and Logger, which the handlers use, are not declared in this class
    /// and come from that base.
    /// </summary>
    public class EventOrchestrator : Interoperability.Base.Encapsulation.Component.ComponentBase<IApplicationManagerContext>, IEventOrchestrator
    {
        /// <summary>
        /// There is one consumer per event type. StartAsync subscribes six of them (exception,
        /// application status, authentication, cloud status, license and management task result),
        /// and StopAsync stops those same six in the same order.
        /// </summary>
        private readonly EventDispatcher.IConsumer<ApplicationExceptionEvent> _applicationExceptionConsumer;
        private readonly EventDispatcher.IConsumer<ManagementTaskResultEvent> _managementTaskResultConsumer;
        private readonly EventDispatcher.IConsumer<ApplicationStatusChangedEvent> _applicationStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<CloudServiceStatusChangedEvent> _cloudServiceStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<AuthenticationStatusChangedEvent> _authenticationStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<InstallationStatusChangedEvent> _installationStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<LicenseStatusChangedEvent> _licenseStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<CloudServiceQuotaStatusChangedEvent> _cloudServiceQuotaStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<LocalResourcesStatusChangedEvent> _localResourcesStatusChangeConsumer;
        private readonly EventDispatcher.IConsumer<GlobalConfigurationChangedEvent> _globalConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<GlobalPolicyConfigurationChangedEvent> _globalPolicyConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<ClientPolicyConfigurationChangedEvent> _clientPolicyConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<SystemSettingsConfigurationChangedEvent> _systemSettingsConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<AccountPolicyConfigurationChangedEvent> _accountPolicyConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<FeatureListConfigurationChangedEvent> _featureListConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<PolicyFoldersConfigurationChangedEvent> _policyFoldersConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<CommunicationServiceConfigurationChangedEvent> _communicationServiceConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<FileSystemMonitoringConfigurationChangedEvent> _fileSystemMonitoringConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<TaskSchedulingConfigurationChangedEvent> _taskSchedulingConfigurationChangeConsumer;
        private readonly EventDispatcher.IConsumer<TokenConfigurationChangedEvent> _tokenConfigurationChangeConsumer;
        private readonly IModuleManager _moduleManager;
        private readonly IStatusManager _statusManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IKeyManager _keyManager;
        private readonly ConcurrentQueue<ActivityException> _exceptionHistory = new();
        /// <summary>
        /// Stays null until the first cloud exception with error code 40344 arrives while an
        /// installation is active. It is then resolved once and reused for later deletions.
        /// </summary>
        private Interoperability.Domains.Installation.Service.IInstallationService? _installationService;

        public EventOrchestrator(
            ILifetimeScope lifetimeScope,
            EventDispatcher.IConsumer<ApplicationExceptionEvent> applicationExceptionConsumer,
            EventDispatcher.IConsumer<ApplicationStatusChangedEvent> applicationStatusChangeConsumer,
            EventDispatcher.IConsumer<CloudServiceStatusChangedEvent> cloudServiceStatusChangeConsumer,
            EventDispatcher.IConsumer<AuthenticationStatusChangedEvent> authenticationStatusChangeConsumer,
            EventDispatcher.IConsumer<InstallationStatusChangedEvent> installationStatusChangeConsumer,
            EventDispatcher.IConsumer<LicenseStatusChangedEvent> licenseStatusChangeConsumer,
            EventDispatcher.IConsumer<CloudServiceQuotaStatusChangedEvent> cloudServiceQuotaStatusChangeConsumer,
            EventDispatcher.IConsumer<LocalResourcesStatusChangedEvent> localResourcesStatusChangeConsumer,
            EventDispatcher.IConsumer<GlobalConfigurationChangedEvent> globalConfigurationChangeConsumer,
            EventDispatcher.IConsumer<GlobalPolicyConfigurationChangedEvent> globalPolicyConfigurationChangeConsumer,
            EventDispatcher.IConsumer<ClientPolicyConfigurationChangedEvent> clientPolicyConfigurationChangeConsumer,
            EventDispatcher.IConsumer<SystemSettingsConfigurationChangedEvent> systemSettingsConfigurationChangeConsumer,
            EventDispatcher.IConsumer<AccountPolicyConfigurationChangedEvent> accountPolicyConfigurationChangeConsumer,
            EventDispatcher.IConsumer<FeatureListConfigurationChangedEvent> featureListConfigurationChangeConsumer,
            EventDispatcher.IConsumer<PolicyFoldersConfigurationChangedEvent> policyFoldersConfigurationChangeConsumer,
            EventDispatcher.IConsumer<CommunicationServiceConfigurationChangedEvent> communicationServiceConfigurationChangeConsumer,
            EventDispatcher.IConsumer<FileSystemMonitoringConfigurationChangedEvent> fileSystemMonitoringConfigurationChangeConsumer,
            EventDispatcher.IConsumer<TaskSchedulingConfigurationChangedEvent> taskSchedulingConfigurationChangeConsumer,
            EventDispatcher.IConsumer<TokenConfigurationChangedEvent> tokenConfigurationChangeConsumer,
            EventDispatcher.IConsumer<ManagementTaskResultEvent> managementTaskResultConsumer,
            IConfigurationManager configurationManager,
            IKeyManager keyManager,
            IModuleManager moduleManager,
            IStatusManager statusManager) : base(lifetimeScope)
        {
            _applicationExceptionConsumer = applicationExceptionConsumer;
            _applicationStatusChangeConsumer = applicationStatusChangeConsumer;
            _cloudServiceStatusChangeConsumer = cloudServiceStatusChangeConsumer;
            _authenticationStatusChangeConsumer = authenticationStatusChangeConsumer;
            _installationStatusChangeConsumer = installationStatusChangeConsumer;
            _licenseStatusChangeConsumer = licenseStatusChangeConsumer;
            _cloudServiceQuotaStatusChangeConsumer = cloudServiceQuotaStatusChangeConsumer;
            _localResourcesStatusChangeConsumer = localResourcesStatusChangeConsumer;
            _globalPolicyConfigurationChangeConsumer = globalPolicyConfigurationChangeConsumer;
            _clientPolicyConfigurationChangeConsumer = clientPolicyConfigurationChangeConsumer;
            _systemSettingsConfigurationChangeConsumer = systemSettingsConfigurationChangeConsumer;
            _accountPolicyConfigurationChangeConsumer = accountPolicyConfigurationChangeConsumer;
            _featureListConfigurationChangeConsumer = featureListConfigurationChangeConsumer;
            _policyFoldersConfigurationChangeConsumer = policyFoldersConfigurationChangeConsumer;
            _communicationServiceConfigurationChangeConsumer = communicationServiceConfigurationChangeConsumer;
            _fileSystemMonitoringConfigurationChangeConsumer = fileSystemMonitoringConfigurationChangeConsumer;
            _taskSchedulingConfigurationChangeConsumer = taskSchedulingConfigurationChangeConsumer;
            _tokenConfigurationChangeConsumer = tokenConfigurationChangeConsumer;
            _globalConfigurationChangeConsumer = globalConfigurationChangeConsumer;
            _managementTaskResultConsumer = managementTaskResultConsumer;
            _configurationManager = configurationManager;
            _keyManager = keyManager;
            _moduleManager = moduleManager;
            _statusManager = statusManager;
        }
        /// <summary>
        /// Consumers are started one after another. If one StartAsync throws, the exception
        /// escapes, the consumers already started stay running and the later ones are never
        /// started. Each call passes the event's TopicKey as a string and the same value, 1, as its
        /// second argument. The method returns true whenever it completes, so failures show up only
        /// as exceptions.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            await _applicationExceptionConsumer.StartAsync(ApplicationExceptionEvent.TopicKey.ToString(), 1, HandleApplicationExceptionAsync);
            await _applicationStatusChangeConsumer.StartAsync(ApplicationStatusChangedEvent.TopicKey.ToString(), 1, HandleApplicationStatusChangeAsync);
            await _authenticationStatusChangeConsumer.StartAsync(AuthenticationStatusChangedEvent.TopicKey.ToString(), 1, HandleAuthenticationStatusChangeAsync);
            await _cloudServiceStatusChangeConsumer.StartAsync(CloudServiceStatusChangedEvent.TopicKey.ToString(), 1, HandleCloudServiceStatusChangeAsync);
            await _licenseStatusChangeConsumer.StartAsync(LicenseStatusChangedEvent.TopicKey.ToString(), 1, HandleServiceLicenseStatusChangeAsync);
            await _managementTaskResultConsumer.StartAsync(ManagementTaskResultEvent.TopicKey.ToString(), 1, HandleServiceManagementTaskResultAsync);
            return true;
        }

        /// <summary>
        /// Stops the consumers in the order they were started. If one StopAsync throws, the
        /// consumers after it are left running.
        /// </summary>
        public async Task<bool> StopAsync()
        {
            await _applicationExceptionConsumer.StopAsync();
            await _applicationStatusChangeConsumer.StopAsync();
            await _authenticationStatusChangeConsumer.StopAsync();
            await _cloudServiceStatusChangeConsumer.StopAsync();
            await _licenseStatusChangeConsumer.StopAsync();
            await _managementTaskResultConsumer.StopAsync();
            return true;
        }

        /// <summary>
        /// Only ActivityException payloads are acted on; any other exception type passes through
        /// with no effect. Both checks require ActivityOrigin.Cloud and compare ErrorCode against a
        /// different fixed value, so at most one branch runs for a given event.
        /// </summary>
        private async Task HandleApplicationExceptionAsync(ApplicationExceptionEvent @event)
        {
            Exception exception = @event.Data;
            if (exception is ActivityException activityException)
            {
                // For example, a cloud ActivityException with ErrorCode 40340 leads to
                // RefreshStatusAsync(true) and nothing else.
                if (activityException.Origin == ActivityOrigin.Cloud && activityException.ErrorCode == 40340)
                {
                    await _statusManager.RefreshStatusAsync(true);
                }
                if(activityException.Origin == ActivityOrigin.Cloud && activityException.ErrorCode == 40344)
                {
                    // With no active installation, error code 40344 is ignored and nothing is
                    // deleted.
                    if(Context.Runtime.ActiveInstallation != null)
                    {
                       // The service held by Context.Services is preferred, and the service scope
                       // is used for resolution only when it is null. Because of ??=, this lookup
                       // happens at most once per instance.
                       _installationService ??= Context.Services.InstallationService ?? Context.Services.ServiceScope!.Resolve<Interoperability.Domains.Installation.Service.IInstallationService>();
                        Logger.LogWarning("Another installation detected. Deleting current installation..");
                        // The request is built through the installation service's own message
                        // factory, with this component as the sender. The delete reason is set to
                        // InstallationDeleteReason.RequestedByUser.
                        var deleteRequest = _installationService.Context.MessageFactory.CreateServiceRequest<InstallationDeleteOptions>(this,new InstallationDeleteOptions { DeleteReason = InstallationDeleteReason.RequestedByUser });
                        
                        (await _installationService.DeleteActiveInstallationAsync(deleteRequest)).ThrowIfFailedOrNot(true);
                    }
                }
            }
        }

        /// <summary>
        /// The configuration is refreshed only when the new status is Idle. A change from Idle to
        /// some other status does not refresh it.
        /// </summary>
        private async Task HandleApplicationStatusChangeAsync(ApplicationStatusChangedEvent @event)
        {
            if (@event.NewValue == ApplicationStatus.Idle)
            {
                await _configurationManager.RefreshConfigurationAsync();
            }
            // Both the new and the old status are looked up in ApplicationStatusActions, after any
            // refresh, so each status value that arrives needs an entry in that map.
            ApplicationAction applicationAction = Context.Runtime.Application.ApplicationStatusActions[@event.NewValue];
            ApplicationAction applicationAction2 = Context.Runtime.Application.ApplicationStatusActions[@event.OldValue];
        }

        /// <summary>
        /// Key recovery is attempted only when all four conditions hold: the service is now Online,
        /// no key is held yet, an installation is active and the agent is authenticated. Storing
        /// the result means a false return leaves HasEncryptionKey false, so the next Online event
        /// tries again.
        /// </summary>
        private async Task HandleCloudServiceStatusChangeAsync(CloudServiceStatusChangedEvent @event)
        {
            if (@event.NewValue == CloudServiceStatus.Online && !Context.Runtime.HasEncryptionKey && Context.Runtime.ActiveInstallation != null && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated)
            {
                // The warning is logged after the assignment whatever RecoverKeyAsync returned.
                Context.Runtime.HasEncryptionKey = await _keyManager.RecoverKeyAsync();
                Logger.LogWarning("Sensitive data encryption functionality is enabled as the encryption key has been restored now now after the cloud service status changed.");
            }
        }

        /// <summary>
        /// This handler works with HandleCloudServiceStatusChangeAsync so the key is checked in
        /// either event order: authentication first and then cloud Online, or cloud Online first
        /// and then authentication. Any status other than NotAuthenticated can reach the key check,
        /// not only Authenticated.
        /// </summary>
        private async Task HandleAuthenticationStatusChangeAsync(AuthenticationStatusChangedEvent @event)
        {
            if (@event.NewValue == CloudServiceAuthenticationStatus.NotAuthenticated)
            {
                Context.Runtime.HasEncryptionKey = false;
                Logger.LogWarning("Sensitive data encryption functionality is disabled as the agent is in unauthenticated status now.");
            }
            else if (!Context.Runtime.HasEncryptionKey && Context.Runtime.CloudServiceStatus == CloudServiceStatus.Online && Context.Runtime.ActiveInstallation != null)
            {
                // Unlike the cloud status handler, this path calls HasKeyAsync rather than
                // RecoverKeyAsync and stores its result in the same flag.
                Context.Runtime.HasEncryptionKey = await _keyManager.HasKeyAsync();
                Logger.LogWarning("Sensitive data encryption functionality is enabled as the encryption key has been restored now after the authentication status changed.");
            }
        }

        /// <summary>
        /// The license consumer is subscribed in StartAsync, but this handler completes at once
        /// without looking at the event.
        /// </summary>
        private Task HandleServiceLicenseStatusChangeAsync(LicenseStatusChangedEvent arg)
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Only diagnose results for FolderBackupRegularSynchronization are acted on. Results for
        /// any other subject or action are ignored.
        /// </summary>
        private async Task HandleServiceManagementTaskResultAsync(ManagementTaskResultEvent @event)
        {
            if(@event.Data.TaskSubject == ManagementTaskSubject.FolderBackupRegularSynchronization && @event.Data.TaskAction == ManagementTaskAction.Diagnose)
            {
                // A null IsSuccessful counts as success through GetValueOrDefault(true), so only
                // an exception or an explicit false counts as failure. For example, Exception null
                // and IsSuccessful null means no action, while IsSuccessful false with no
                // exception leads to the restart below.
                if(@event.Data.Exception != null || !@event.Data.IsSuccessful.GetValueOrDefault(true))
                {
                   // The behavior comes from the configuration held in Context.Runtime, indexed by
                   // DiagnosticsCategory.Synchronization, so the configuration needs an entry for
                   // that category.
                   SynchronizationDiagnosticsFailBehavior behavior = Context.Runtime.Configuration.DiagnosticsFailBehavior[DiagnosticsCategory.Synchronization];
                    // The behavior name is shortened for the log. For example,
                    // "RestartService" becomes "service".
                    Logger.LogDebug("Restarting {SynchronizationDiagnosticsFailBehavior} due a diagnostics failure! Diagnostics Category: Synchronization, Diagnostics Handler: {Name}", behavior.ToString().Replace("Restart", "").ToLowerInvariant(), @event.Data.Handler.Name);
                    // Only RestartService ends the process. Every other behavior value takes
                    // the pause-and-start path.
                    if (behavior == SynchronizationDiagnosticsFailBehavior.RestartService)
                    {
                        // Ends the process with exit code 0, so nothing after this line in the
                        // handler runs.
                        Environment.Exit(0);
                    }
                    else
                    {
                        // The status change is built as Enforced and names this class as its
                        // cause. The same request object is sent twice: first to move to Idle,
                        // then, after its status is changed, to move to Initializing. If the Idle
                        // request does not return true, ThrowIfNot throws "Couldn't stop
                        // application!" and the Initializing request is never sent.
                        var appRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(this,ApplicationStatus.Idle, ApplicationStatusMode.Enforced, "Enforced by " + GetType().Name, true, true);
                        (await _statusManager.SetApplicationStatusAsync(appRequest)).ThrowIfNot(true, "Couldn't stop application!");
                        // The request's status is overwritten in place, so the second call reuses
                        // every other setting of the first request.
                        appRequest.NewStatus = ApplicationStatus.Initializing;
                        (await _statusManager.SetApplicationStatusAsync(appRequest)).ThrowIfNot(true, "Couldn't start application!");
                    }
                }
            }
        }
    }
}
