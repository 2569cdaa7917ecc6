/*
 * Keeps the application's global configuration in step with its sources and reacts to changes in
 * it. RefreshConfigurationAsync tries the cloud (after a heartbeat and per-category reads from the
 * API clients), then the persisted file, then defaults. Each candidate goes through
 * ApplyConfigurationAsync, which blocks overlapping updates, may freeze the application through
 * the status manager, validates and applies the object to Context.Configuration, and then restores
 * the running status. Between StartAsync and StopAsync, every change raised by nine configuration
 * sections is saved, the runtime is refreshed and a typed change event is published.
 */
using System.Collections.Concurrent;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component
{
    /// <summary>
    /// Context and Logger, used in every method, are not declared here and come from the
    /// ComponentBase base, which receives the lifetime scope; Context carries the shared
    /// Configuration, Runtime, factories and publisher.
    /// </summary>
    public class ConfigurationManager : Interoperability.Base.Encapsulation.Component.ComponentBase<IApplicationManagerContext>, IConfigurationManager
    {
        /// <summary>
        /// Dependencies are set once in the constructor; the API clients are used only by
        /// ReadCloudConfigurationPartAsync, and the status manager handles authentication refresh,
        /// heartbeats and application status changes.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        private readonly ISystemSettingsApiClient _systemSettingsApiClient;
        private readonly IUsersApiClient _usersApiClient;
        private readonly IPolicyApiClient _policyApiClient;
        private readonly ILicenseApiClient _licenseApiClient;
        private readonly IInstallationApiClient _installationApiClient;
        private readonly IStatusManager _statusManager;

        /// <summary>
        /// Statuses that mark an update as underway; ApplyConfigurationAsync refuses to start while
        /// the application holds one of them, and they are exactly the two values the category map
        /// below can set while the application is frozen.
        /// </summary>
        public IEnumerable<ApplicationStatus> ConfigurationUpdateApplicationStatus { get; } = new[]
        {
            ApplicationStatus.StoppedDueConfigurationUpdate,
            ApplicationStatus.PolicySynchronizationInProgress
        };

        /// <summary>
        /// Picks the status shown while the application is frozen for an update, keyed by the
        /// category of the new configuration object; only AccountPolicy maps to
        /// PolicySynchronizationInProgress. A category missing here makes the indexer in
        /// ApplyConfigurationAsync throw KeyNotFoundException, which that method catches and turns
        /// into a false result.
        /// </summary>
        private Dictionary<ConfigurationCategory, ApplicationStatus> ConfigurationUpdateToApplicationStatusMap { get; } =
            new Dictionary<ConfigurationCategory, ApplicationStatus>()
            {
                {ConfigurationCategory.SystemSettings, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.AccountPolicy, ApplicationStatus.PolicySynchronizationInProgress},
                {ConfigurationCategory.FeatureList, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.PolicyFolders, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.GlobalPolicy, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.ClientPolicy, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.Communication, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.FileSystemMonitoring, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.CloudToken, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.TaskScheduling, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.FullConfiguration, ApplicationStatus.StoppedDueConfigurationUpdate},
                {ConfigurationCategory.ServiceLicense, ApplicationStatus.StoppedDueConfigurationUpdate},
            };

        /// <summary>
        /// Only stores the injected dependencies; no subscriptions or cloud calls happen until
        /// StartAsync or RefreshConfigurationAsync is called.
        /// </summary>
        public ConfigurationManager(ILifetimeScope lifetimeScope,
            IConfigurationService configurationService, ISystemSettingsApiClient systemSettingsApiClient,
            IUsersApiClient usersApiClient,
            IPolicyApiClient policyApiClient,
            ILicenseApiClient licenseApiClient, IInstallationApiClient installationApiClient,
            IStatusManager statusManager) :
            base(lifetimeScope)
        {
            _configurationService = configurationService;
            _systemSettingsApiClient = systemSettingsApiClient;
            _usersApiClient = usersApiClient;
            _policyApiClient = policyApiClient;
            _licenseApiClient = licenseApiClient;
            _installationApiClient = installationApiClient;
            _statusManager = statusManager;
        }


        /// <summary>
        /// Subscribes one closed generic handler per configuration section, nine in all, so each
        /// section's change is saved and republished as its own event type. It does no I/O and
        /// returns true. Calling it twice without StopAsync in between attaches every handler
        /// twice, because event += adds duplicates.
        /// </summary>
        public Task<bool> StartAsync()
        {
            Context.Configuration.GlobalPolicy.OnChanged += OnConfigurationChanged<GlobalPolicy,
                Interoperability.Domains.Application.Model.Event.GlobalPolicyConfigurationChangedEvent>;

            Context.Configuration.ServiceLicense.OnChanged += OnConfigurationChanged<Interoperability.Domains.Configuration.Model.License,
                Interoperability.Domains.Application.Model.Event.ServiceLicenseChangedEvent>;

            Context.Configuration.SystemSettings.OnChanged += OnConfigurationChanged<SystemSettings,
                Interoperability.Domains.Application.Model.Event.SystemSettingsConfigurationChangedEvent>;

            Context.Configuration.AccountPolicy.OnChanged += OnConfigurationChanged<AccountPolicy,
                Interoperability.Domains.Application.Model.Event.AccountPolicyConfigurationChangedEvent>;

            Context.Configuration.PolicyFolders.OnChanged += OnConfigurationChanged<PolicyFolders,
                Interoperability.Domains.Application.Model.Event.PolicyFoldersConfigurationChangedEvent>;

            Context.Configuration.FeatureList.OnChanged += OnConfigurationChanged<FeatureList,
                Interoperability.Domains.Application.Model.Event.FeatureListConfigurationChangedEvent>;

            Context.Configuration.ClientPolicy.OnChanged += OnConfigurationChanged<ClientPolicy,
                Interoperability.Domains.Application.Model.Event.ClientPolicyConfigurationChangedEvent>;

            Context.Configuration.Communication.OnChanged += OnConfigurationChanged<
                Interoperability.Domains.Configuration.Model.CommunicationModule.CommunicationServiceConfiguration,
                Interoperability.Domains.Application.Model.Event.CommunicationServiceConfigurationChangedEvent>;

            Context.Configuration.FileSystemMonitoring.OnChanged += OnConfigurationChanged<
                Interoperability.Domains.Configuration.Model.FileSystemModule.FileSystemMonitoringConfiguration,
                Interoperability.Domains.Application.Model.Event.FileSystemMonitoringConfigurationChangedEvent>;

            return Task.FromResult(true);
        }

        /// <summary>
        /// Detaching works because delegates made from the same method on the same instance with
        /// the same type arguments compare equal, so the type arguments here must stay identical to
        /// those in StartAsync or the handlers remain attached.
        /// </summary>
        public Task<bool> StopAsync()
        {
            // Removes the subscriptions StartAsync added.
            Context.Configuration.GlobalPolicy.OnChanged -= OnConfigurationChanged<GlobalPolicy,
                Interoperability.Domains.Application.Model.Event.GlobalPolicyConfigurationChangedEvent>;

            Context.Configuration.ServiceLicense.OnChanged -= OnConfigurationChanged<Interoperability.Domains.Configuration.Model.License,
                Interoperability.Domains.Application.Model.Event.ServiceLicenseChangedEvent>;

            Context.Configuration.SystemSettings.OnChanged -= OnConfigurationChanged<SystemSettings,
                Interoperability.Domains.Application.Model.Event.SystemSettingsConfigurationChangedEvent>;

            Context.Configuration.AccountPolicy.OnChanged -= OnConfigurationChanged<AccountPolicy,
                Interoperability.Domains.Application.Model.Event.AccountPolicyConfigurationChangedEvent>;

            Context.Configuration.PolicyFolders.OnChanged -= OnConfigurationChanged<PolicyFolders,
                Interoperability.Domains.Application.Model.Event.PolicyFoldersConfigurationChangedEvent>;

            Context.Configuration.FeatureList.OnChanged -= OnConfigurationChanged<FeatureList,
                Interoperability.Domains.Application.Model.Event.FeatureListConfigurationChangedEvent>;

            Context.Configuration.ClientPolicy.OnChanged -= OnConfigurationChanged<ClientPolicy,
                Interoperability.Domains.Application.Model.Event.ClientPolicyConfigurationChangedEvent>;

            Context.Configuration.Communication.OnChanged -= OnConfigurationChanged<
                Interoperability.Domains.Configuration.Model.CommunicationModule.CommunicationServiceConfiguration,
                Interoperability.Domains.Application.Model.Event.CommunicationServiceConfigurationChangedEvent>;

            Context.Configuration.FileSystemMonitoring.OnChanged -= OnConfigurationChanged<
                Interoperability.Domains.Configuration.Model.FileSystemModule.FileSystemMonitoringConfiguration,
                Interoperability.Domains.Application.Model.Event.FileSystemMonitoringConfigurationChangedEvent>;

            return Task.FromResult(true);
        }

        /// <summary>
        /// Handler shared by all section subscriptions. It persists the whole current configuration
        /// first, then refreshes runtime values, then builds and publishes a change event with the
        /// old and new values and the component that made the change. Because saving comes first,
        /// subscribers find the new state already stored. A failed save throws out of
        /// SaveCurrentConfigurationAsync, and no event is published.
        /// </summary>
        private async Task OnConfigurationChanged<TConfiguration, TConfigurationUpdateEvent>(TConfiguration oldValue,
            TConfiguration newValue,
            IComponent changeSource)
            where TConfiguration : IConfigurationObject<TConfiguration>
            where TConfigurationUpdateEvent : Interoperability.Base.Event.ChangeEventBase<TConfiguration,
            Interoperability.Domains.Common.Interaction.TopicKeyStore.ConfigurationTopic>, new()
        {
            await SaveCurrentConfigurationAsync();

            //Fire the event for the current configuration change
            Context.Runtime.Refresh();
            // Builds an event of type TConfigurationUpdateEvent from the change source and the old
            // and new values; the event's own Topic is then used as the publish topic.
            var configurationChangeEvent =
                Context.EventFactory.CreateChangeEvent<TConfiguration, TConfigurationUpdateEvent,
                    Interoperability.Domains.Common.Interaction.TopicKeyStore.ConfigurationTopic>(changeSource,
                    oldValue, newValue);
            await Context.Publisher.PublishAsync(configurationChangeEvent, configurationChangeEvent.Topic);
        }

        /// <summary>
        /// Full refresh. The authentication status is refreshed first because
        /// ApplyCloudConfigurationAsync skips the cloud unless Runtime reports Authenticated. Then
        /// one configuration source is chosen by fallback, and the result is saved. Returns false
        /// only when no source could be applied; save failures surface as exceptions.
        /// </summary>
        public async Task<bool> RefreshConfigurationAsync()
        {
            //#0 Refresh authentication status
            await _statusManager.RefreshAuthenticationStatusAsync();

            //#1 Cloud configuration
            bool success;
            // && binds tighter than ||, so this reads: cloud, or (source below Cloud and local),
            // or (source below Persisted and default), stopping at the first success. Each
            // fallback runs only when the current Context.Configuration.Source compares below the
            // named value. For example, if the cloud apply fails while Source is already Cloud,
            // the local step is skipped and the existing configuration stays.
            if (!(success = await ApplyCloudConfigurationAsync() ||
                            (Context.Configuration.Source < ConfigurationSource.Cloud &&
                             await ApplyLocalConfigurationAsync()) ||
                            Context.Configuration.Source < ConfigurationSource.Persisted &&
                            await ApplyDefaultConfigurationAsync()))
            {
                // No source was applied, so nothing is saved and the runtime is not refreshed.
                return false;
            }

            //#2 Save current configuration
            try
            {
                // SaveCurrentConfigurationAsync either returns true or throws, so success is true
                // whenever this line completes; the runtime refresh that follows picks up the
                // source just applied.
                success = await SaveCurrentConfigurationAsync();

                //Refresh runtime configurations
                Context.Runtime.Refresh();
            }
            catch
            {
                // Any failure from the save or the runtime refresh is replaced by this component
                // exception, so callers get one message whatever the underlying cause.
                throw Context.MessageFactory.CreateComponentException(this, "Couldn't save current configuration!",
                    null);
            }

            return success;
        }

        /// <summary>
        /// Fetches one configuration part from its API client and stamps its dates. Only
        /// SystemSettings, AccountPolicy, FeatureList, PolicyFolders and ServiceLicense are
        /// supported; any other category throws ArgumentOutOfRangeException. A null reply throws a
        /// component exception, so a failed fetch never comes back as null. The result is null only
        /// when the fetched object is not a TServiceBackedConfiguration.
        /// </summary>
        public async Task<TServiceBackedConfiguration?> ReadCloudConfigurationPartAsync<TServiceBackedConfiguration>(
            ConfigurationCategory configurationCategory,
            DateTime? reportedConfigurationUpdateDate = null)
            where TServiceBackedConfiguration : class, IConfigurationObject
        {
            // PolicyFolders needs the account policy first, because its CloudId is the argument of
            // the policy folder request, so that category makes two API calls.
            IConfigurationObject? configuration = configurationCategory switch
            {
                ConfigurationCategory.SystemSettings => await _systemSettingsApiClient.GetSystemSettingsAsync(),
                ConfigurationCategory.AccountPolicy => await _usersApiClient.GetMyPolicyAsync(),
                ConfigurationCategory.FeatureList => await _installationApiClient.GetFeatureListAsync(),
                ConfigurationCategory.PolicyFolders => await _policyApiClient.GetPolicyFoldersAsync((await _usersApiClient.GetMyPolicyAsync()).CloudId),
                ConfigurationCategory.ServiceLicense => await _licenseApiClient.GetServiceLicenseAsync(),
                _ => throw new ArgumentOutOfRangeException()
            };

            if (configuration is null)
            {
                throw Context.MessageFactory.CreateComponentException(this,
                    $"Unable to read cloud data: {configurationCategory}", null);
            }

            // A date passed by the caller overrides the fetched UpdateDate
            // (ApplyCloudConfigurationAsync passes dates from the heartbeat); with null, the
            // fetched value is kept. LastRefreshDate always records this fetch in local time.
            configuration.UpdateDate = reportedConfigurationUpdateDate ?? configuration.UpdateDate;
            configuration.LastRefreshDate = DateTime.Now;

            return configuration as TServiceBackedConfiguration;
        }

        /// <summary>
        /// Reads and applies a single part. updateGlobalConfigurationSource is false, so applying
        /// one cloud part leaves Context.Configuration.Source unchanged. Unsupported categories and
        /// read failures throw out of this method, while failures inside ApplyConfigurationAsync
        /// come back as false. A busy update in progress also throws.
        /// </summary>
        public async Task<bool> ApplyCloudConfigurationPartAsync(ConfigurationCategory configurationCategory,
            bool freezeApplication, DateTime? reportedConfigurationUpdateDate = null)
        {
            //Read the configuration
            IConfigurationObject? configuration = configurationCategory switch
            {
                ConfigurationCategory.SystemSettings => await ReadCloudConfigurationPartAsync<SystemSettings>(
                    configurationCategory,
                    reportedConfigurationUpdateDate),
                ConfigurationCategory.AccountPolicy => await ReadCloudConfigurationPartAsync<AccountPolicy>(
                    configurationCategory, reportedConfigurationUpdateDate),
                ConfigurationCategory.FeatureList => await ReadCloudConfigurationPartAsync<FeatureList>(
                    configurationCategory, reportedConfigurationUpdateDate),
                ConfigurationCategory.PolicyFolders => await ReadCloudConfigurationPartAsync<PolicyFolders>(
                    configurationCategory, reportedConfigurationUpdateDate),
                ConfigurationCategory.ServiceLicense => await ReadCloudConfigurationPartAsync<Interoperability.Domains.Configuration.Model.License
                >(
                    configurationCategory, reportedConfigurationUpdateDate),
                _ => throw new ArgumentOutOfRangeException()
            };

            //Apply the configuration
            return configuration != null && await ApplyConfigurationAsync(
                Context.MessageFactory.CreateConfigurationUpdateRequestMessage(configuration,
                    ConfigurationSource.Cloud, freezeApplication, updateGlobalConfigurationSource: false));
        }

        /// <summary>
        /// Builds a full global configuration from the cloud and applies it. Returns false without
        /// changing anything when the cloud is not Online, the client is not authenticated, or the
        /// heartbeat returns nothing. Any exception, including a failed part read, is logged and
        /// also gives false, which lets RefreshConfigurationAsync fall back.
        /// </summary>
        public async Task<bool> ApplyCloudConfigurationAsync()
        {
            try
            {
                //0- Skip cloud configuration if cloud service connection is not available or the client is not authenticated
                if (Context.Runtime.CloudServiceStatus != CloudServiceStatus.Online)
                {
                    Logger.LogDebug("The cloud configuration check is skipped. The cloud service is inaccessible!");
                    return false;
                }

                if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated)
                {
                    Logger.LogDebug("The cloud configuration check is skipped. Not authenticated!");
                    return false;
                }

                //0- Send client identity information
                var heartBeatResponse =
                    //Enforce sending basic update information in case reconnection is required for some reason, in order to update running cloud service address
                    await _statusManager.SendHeartBeatAsync(true);

                if (heartBeatResponse is null)
                {
                    // Transient cloud errors can happen when the cloud API is temporarily unreachable.
                    // Avoid throwing and keep the service running with the existing configuration.
                    Logger.LogDebug(
                        "Cloud heartbeat failed; skipping cloud configuration apply for this cycle.");
                    return false;
                }

                //1- Get cloud configurations
                var systemSettings = await ReadCloudConfigurationPartAsync<SystemSettings>(
                    ConfigurationCategory.SystemSettings);
                var accountPolicy = await ReadCloudConfigurationPartAsync<AccountPolicy>(
                    ConfigurationCategory.AccountPolicy);
                // Feature list, policy folders and license take their update dates from the
                // heartbeat response. System settings and account policy keep the dates returned
                // by their own endpoints.
                var featureList = await ReadCloudConfigurationPartAsync<FeatureList>(ConfigurationCategory.FeatureList,
                    heartBeatResponse.PolicyFeatureUpdateDate);
                var policyFolders = await ReadCloudConfigurationPartAsync<PolicyFolders>(
                    ConfigurationCategory.PolicyFolders,
                    heartBeatResponse.PolicyFolderUpdateDate);
                var license =
                    await ReadCloudConfigurationPartAsync<Interoperability.Domains.Configuration.Model.License>(
                        ConfigurationCategory.ServiceLicense,
                        heartBeatResponse.LicenseUpdateDate);

                // One service request serves both configuration service calls below.
                var request = Context.MessageFactory.CreateServiceRequest(this);

                //Get default configuration objects
                var getDefaultGlobalConfigurationResponse = await _configurationService.GetDefaultGlobalConfigurationAsync(request);
                // The persisted configuration fills the parts the cloud does not supply; the
                // response or its Data may be null, and each use below is null-conditional.
                var getGlobalConfigurationResponse = await _configurationService.GetGlobalConfigurationAsync(request);

                var configurationObjectFactory = _configurationService.Context.ObjectFactory;
                // Precedence per part: global and client policy come from the persisted file, else
                // the live configuration. The five cloud parts use the fetched value, else the
                // persisted one. Communication and file system monitoring use the persisted value,
                // else the defaults. UpdateDate keeps the live configuration's date unless it was
                // never set (DateTime.MinValue), in which case the current time is used.
                var globalConfiguration = configurationObjectFactory.CreateGlobalConfiguration(
                    globalPolicy: getGlobalConfigurationResponse?.Data?.GlobalPolicy ?? Context.Configuration.GlobalPolicy,
                    clientPolicy: getGlobalConfigurationResponse?.Data?.ClientPolicy ?? Context.Configuration.ClientPolicy,
                    accountPolicy: accountPolicy ?? getGlobalConfigurationResponse?.Data?.AccountPolicy,
                    policyFolders: policyFolders ?? getGlobalConfigurationResponse?.Data?.PolicyFolders,
                    featureList: featureList ?? getGlobalConfigurationResponse?.Data?.FeatureList,
                    systemSettings: systemSettings ?? getGlobalConfigurationResponse?.Data?.SystemSettings,
                    license: license ?? getGlobalConfigurationResponse?.Data?.ServiceLicense,
                    communicationConfiguration: getGlobalConfigurationResponse?.Data?.Communication ?? getDefaultGlobalConfigurationResponse?.Data?.Communication,
                    fileSystemMonitoringConfiguration: getGlobalConfigurationResponse?.Data?.FileSystemMonitoring ?? getDefaultGlobalConfigurationResponse?.Data?.FileSystemMonitoring,
                    ConfigurationSource.Cloud, 
                    updateDate: Context.Configuration.UpdateDate == DateTime.MinValue
                        ? DateTime.Now
                        : Context.Configuration.UpdateDate,
                    DateTime.Now);

                // Freezes the application while applying and marks the whole configuration as
                // cloud-sourced.
                return await ApplyConfigurationAsync(Context.MessageFactory.CreateConfigurationUpdateRequestMessage(
                    globalConfiguration,
                    ConfigurationSource.Cloud,
                    freezeApplicationDuringUpdate: true,
                    updateGlobalConfigurationSource: true));
            }
            catch (Exception exception)
            {
                // Logged only; the method then returns false so RefreshConfigurationAsync can try
                // the next source.
                Logger.LogError(exception, "Unable to apply cloud configuration!");
            }

            return false;
        }

        /// <summary>
        /// Loads the persisted configuration and applies it as Persisted, switching the global
        /// source. A failed service response throws inside the try and, like any other exception,
        /// is logged and gives false.
        /// </summary>
        public async Task<bool> ApplyLocalConfigurationAsync()
        {
            try
            {
                //#5 Apply file based configuration
                var request = Context.MessageFactory.CreateServiceRequest(this);
                var getGlobalConfigurationResponse = await _configurationService.GetGlobalConfigurationAsync(request);
                getGlobalConfigurationResponse.ThrowIfFailed("Unable to get system configuration!");
                // Should Data be null, ApplyConfigurationAsync logs a warning and returns false
                // instead of applying.
                var globalConfiguration = getGlobalConfigurationResponse.Data;
                return await ApplyConfigurationAsync(Context.MessageFactory.CreateConfigurationUpdateRequestMessage(
                    globalConfiguration,
                    ConfigurationSource.Persisted,
                    freezeApplicationDuringUpdate: true,
                    updateGlobalConfigurationSource: true
                        )); //Applied global configuration source
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Unable to apply local configuration!");
            }

            return false;
        }

        /// <summary>
        /// Same flow as ApplyLocalConfigurationAsync, but with the service's default configuration
        /// and source Default; it is the last fallback in RefreshConfigurationAsync.
        /// </summary>
        public async Task<bool> ApplyDefaultConfigurationAsync()
        {
            try
            {
                //#5 Apply default configuration
                var request = Context.MessageFactory.CreateServiceRequest(this);
                var getDefaultGlobalConfigurationResponse =
                    await _configurationService.GetDefaultGlobalConfigurationAsync(request);
                getDefaultGlobalConfigurationResponse.ThrowIfFailed("Unable to get default system configuration!");
                var globalConfiguration = getDefaultGlobalConfigurationResponse.Data;
                return await ApplyConfigurationAsync(Context.MessageFactory.CreateConfigurationUpdateRequestMessage(
                    globalConfiguration,
                    ConfigurationSource.Default,
                    freezeApplicationDuringUpdate: true,
                    updateGlobalConfigurationSource: true
                        )); //Applied global configuration source
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Unable to apply default configuration!");
            }

            return false;
        }

        /// <summary>
        /// Central apply path used by every Apply method. It throws if another update is in
        /// progress and returns false if the new configuration is null. It returns true without
        /// touching anything if nothing changed. Otherwise it freezes, validates, applies, updates
        /// the source flags and unfreezes, returning false on any failure in that block. Finally
        /// the whole configuration is validated, and an invalid result throws rather than returning
        /// false.
        /// </summary>
        public async Task<bool> ApplyConfigurationAsync(ConfigurationUpdateRequestMessage request)
        {
            //If not in progress
            if (ConfigurationUpdateApplicationStatus.Contains(Context.Runtime.Application.Status))
            {
                throw Context.MessageFactory.CreateComponentException(this,
                    "Another configuration update is in progress!", null);
            }

            if (request.NewConfiguration == null)
            {
                Logger.LogWarning(
                    "Unable to apply {ConfigurationSource} configuration! The {ConfigurationSource} configuration data is null!",
                    request.ConfigurationSource, request.ConfigurationSource);
                return false;
            }

            // An unchanged configuration counts as success, and no freeze or validation happens.
            if (!Context.Configuration.HasChanges(request.NewConfiguration))
            {
                Logger.LogDebug(
                    "Skipping the refresh of {ConfigurationSource} {NewConfigurationCategory} configuration! Already up-to-date!",
                    request.ConfigurationSource, request.NewConfiguration.Category);
                return true;
            }

            var globalConfiguration = Context.Configuration;

            // Post-update action; it stays a no-op unless the application is actually frozen
            // below, and it runs in the finally block on both success and failure.
            Func<Task> PostConfigurationUpdate = () => Task.CompletedTask;

            try
            {
                //#1 Stop application
                if (request.FreezeApplicationDuringUpdate &&
                    Context.Runtime.Application.StatusAction == ApplicationAction.Run)
                {
                    // Freezing happens only when the request asks for it and the application's
                    // intended action is Run. The target status comes from the category map: an
                    // AccountPolicy object sets PolicySynchronizationInProgress, and a
                    // SystemSettings object sets StoppedDueConfigurationUpdate.
                    var applicationStatusChangeRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(
                        this,
                        ConfigurationUpdateToApplicationStatusMap[request.NewConfiguration.Category],
                        ApplicationStatusMode.Determined,
                        "Requested configuration update required the application to be stopped during the update.",
                        true, false);

                    (await _statusManager.SetApplicationStatusAsync(applicationStatusChangeRequest)).ThrowIfNot(true,
                        "Unable to apply configuration. Couldn't stop application!");

                    // The restore action is assigned only after the stop succeeded, so a failed
                    // stop throws into the catch without trying to set Running. Once assigned, the
                    // finally block sets Running even if validation or apply fails afterwards.
                    PostConfigurationUpdate = async () =>
                    {
                        applicationStatusChangeRequest = Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(this,
                            ApplicationStatus.Running,
                            ApplicationStatusMode.Determined,
                            "Application is running after a successful configuration update.", true, false);

                        await _statusManager.SetApplicationStatusAsync(applicationStatusChangeRequest);
                    };
                }

                //#3 Validate new configuration
                request.NewConfiguration.Validate(globalConfiguration, out var invalidPropertyName).ThrowIf(false,
                    $"{request.NewConfiguration.Category} validation failed: '{invalidPropertyName}'");

                //#4 Apply the configuration
                globalConfiguration.Apply(this, request.NewConfiguration, out var validationError)
                    .ThrowIf(false, $"{request.NewConfiguration.Category} update failed: '{validationError}'");

                //#5 Apply other side-effects

                //#5.1) Update global configuration source if required
                if (request.UpdateGlobalConfigurationSource)
                {
                    // In this class the cloud, local and default applies pass true, and
                    // ApplyCloudConfigurationPartAsync passes false. This keeps a single cloud
                    // part from relabelling the source of the whole configuration.
                    Context.Configuration.Source = request.ConfigurationSource;
                }

                // Recomputed on every successful apply from the overall source rather than the
                // request's source, so a cloud part applied over a persisted configuration leaves
                // this false.
                Context.Runtime.HasCloudConfiguration =
                    Context.Configuration.Source == ConfigurationSource.Cloud;

                Logger.LogDebug(
                    "{ConfigurationSource} {NewConfigurationCategory} has been applied!", request.ConfigurationSource,
                    request.NewConfiguration.Category);
            }
            catch (Exception exception)
            {
                // Failures from freezing, validation, apply or a category missing from the status
                // map end here and become false; the finally block still runs before the method
                // returns.
                Logger.LogError(exception, "Error at configuration update!");

                return false;
            }
            finally
            {
                //#91 Post actions
                await PostConfigurationUpdate();
            }

            //#92 Validate the resulting system configuration
            Context.Configuration.Validate(out var systemValidationError).ThrowIfNot(true,
                $"System configuration is invalid: '{systemValidationError ?? string.Empty}'");

            // Reached only when the resulting system configuration validated; an invalid one
            // throws out of this method after the application has already been restored.
            return true;
        }

        /// <summary>
        /// Persists the whole live configuration through the configuration service and throws if
        /// that fails. Then, for a cloud-sourced account policy, it stores UninstallPassword as the
        /// Base64 of its UTF-8 bytes in the IAPP init config entry. Errors in that second step are
        /// only logged. Called from each section change handler and from RefreshConfigurationAsync.
        /// </summary>
        public async Task<bool> SaveCurrentConfigurationAsync()
        {
            //Save current configuration
            var request = Context.MessageFactory.CreateServiceRequest(this, Context.Configuration);
            (await _configurationService.CreateOrUpdateGlobalConfigurationAsync(request)).ThrowIfFailedOrNot(true,
                "Couldn't save the updated configuration!");

            //Persist init config entries that are not available in the configuration system (per cloud config instruction)
            try
            {
                // Persist app protection state
                if (Context.Configuration.AccountPolicy.Source == ConfigurationSource.Cloud)
                {
                    // Example: the password "ab" becomes bytes 0x61 0x62 and is stored as "YWI=";
                    // a null password makes GetBytes throw, which the catch below logs.
                    var iappValue =
                        Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(Context.Configuration.AccountPolicy.UninstallPassword));
                    // Written only when the account policy came from the cloud; for any other
                    // source, this method leaves the entry alone.
                    Context.Runtime.SetInitConfigEntryValue("IAPP", iappValue);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error at persisting the app protection part of the configuration!");
            }

            // True even when the IAPP step failed; a failed main save never reaches here because
            // it throws.
            return true;
        }
    }
}
