using System.Text;

using Sytetor.Backup.Desktop.ApplicationManager.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.AppProtectionModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;

using Autofac;
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

/// <summary>
/// An application configuration and configuration data manager.
/// </summary>
public class ConfigurationManager : ComponentBase<IApplicationManagerContext>, IConfigurationManager
{
	/// <summary>
	/// The associated configuration service.
	/// </summary>
	private readonly IConfigurationService _configurationService;

	/// <summary>
	/// The client system settings API client.
	/// </summary>
	private readonly ISystemSettingsApiClient _systemSettingsApiClient;

	/// <summary>
	/// The client user API client.
	/// </summary>
	private readonly IUsersApiClient _usersApiClient;

	/// <summary>
	/// The client policy API client.
	/// </summary>
	private readonly IPolicyApiClient _policyApiClient;

	/// <summary>
	/// The client license API client.
	/// </summary>
	private readonly ILicenseApiClient _licenseApiClient;

	/// <summary>
	/// The client installation API client.
	/// </summary>
	private readonly IInstallationApiClient _installationApiClient;

	/// <summary>
	/// The agent status manager component instance.
	/// </summary>
	private readonly IStatusManager _statusManager;

	/// <summary>
	/// The application statuses that indicate a configuration update is already in progress.
	/// </summary>
	public IEnumerable<ApplicationStatus> ConfigurationUpdateApplicationStatus { get; } =
	[
		ApplicationStatus.ConfigurationUpdate,
		ApplicationStatus.ConfigurationUpdateStopped
	];

	/// <summary>
	/// The mapping between the new configuration type and what application status should be set during the update process. 
	/// </summary>
	private Dictionary<ConfigurationCategory, ApplicationStatus> ConfigurationUpdateToApplicationStatusMap { get; } = new()
	{
		{ ConfigurationCategory.GlobalPolicy, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.SystemSettings, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.UserSettings, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.AccountPolicy, ApplicationStatus.ConfigurationUpdateStopped },
		{ ConfigurationCategory.PolicyFolders, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.FeatureList, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.ClientPolicy, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.SystemAssetInfo, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.SoftwareUpdateJobConfiguration, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.CommunicationServiceConfiguration, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.FileSystemMonitoringConfiguration, ApplicationStatus.ConfigurationUpdate },
		{ ConfigurationCategory.ServiceLicense, ApplicationStatus.ConfigurationUpdate }
	};

	/// <summary>
	/// Constructs a <see cref="ConfigurationManager"/> class instance.
	/// </summary>
	/// <param name="lifetimeScope">The Autofac lifecycle scope.</param>
	/// <param name="configurationService">The associated configuration service instance.</param>
	/// <param name="systemSettingsApiClient">The system settings API client component instance.</param>
	/// <param name="usersApiClient">The users API client component instance.</param>
	/// <param name="policyApiClient">The policy API client component instance.</param>
	/// <param name="licenseApiClient">The license API client component instance.</param>
	/// <param name="installationApiClient">The installation API client component instance.</param>
	/// <param name="statusManager">The agent status manager component instance.</param>
	public ConfigurationManager(ILifetimeScope lifetimeScope, IConfigurationService configurationService, ISystemSettingsApiClient systemSettingsApiClient, IUsersApiClient usersApiClient, IPolicyApiClient policyApiClient, ILicenseApiClient licenseApiClient, IInstallationApiClient installationApiClient, IStatusManager statusManager) : base(lifetimeScope)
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
	/// Starts the application manager component.
	/// </summary>
	public Task<bool> StartAsync()
	{
		// Each handler saves the configuration, refreshes the runtime and publishes the matching
		// change event. ServiceLicense changes carry the License type. Every call adds another
		// subscription.
		Context.Configuration.GlobalPolicy.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<GlobalPolicy, GlobalPolicyConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.ServiceLicense.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<License, ServiceLicenseChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.SystemSettings.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<SystemSettings, SystemSettingsConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.AccountPolicy.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<AccountPolicy, AccountPolicyConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.PolicyFolders.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<PolicyFolders, PolicyFoldersConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.FeatureList.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<FeatureList, FeatureListConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.ClientPolicy.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<ClientPolicy, ClientPolicyConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.Communication.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<CommunicationServiceConfiguration, CommunicationServiceConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		Context.Configuration.FileSystemMonitoring.OnChanged += async (oldValue, newValue, changeSource) =>
		{
			await OnConfigurationChanged<FileSystemMonitoringConfiguration, FileSystemMonitoringConfigurationChangedEvent>(oldValue, newValue, changeSource);
		};
		return Task.FromResult(true);
	}

	/// <summary>
	/// Handles a configuration object change event.
	/// </summary>
	/// <typeparam name="TConfiguration">The type of the configuration object.</typeparam>
	/// <typeparam name="TConfigurationUpdateEvent">The type of the event tha should be sent out with the configuration update.</typeparam>
	/// <param name="oldValue">The old configuration object instance.</param>
	/// <param name="newValue">The new configuration object instance.</param>
	/// <param name="changeSource">The component that requested the configuration change.</param>
	private async Task OnConfigurationChanged<TConfiguration, TConfigurationUpdateEvent>(TConfiguration oldValue, TConfiguration newValue, IComponent changeSource) where TConfiguration : IConfigurationObject<TConfiguration> where TConfigurationUpdateEvent : ChangeEventBase<TConfiguration, ConfigurationTopic>, new()
	{
		// Persisting and refreshing the runtime happen before publishing, so subscribers react to
		// a configuration that has already been written. If saving throws, no event is published.
		await SaveCurrentConfigurationAsync();
		Context.Runtime.Refresh();

		TConfigurationUpdateEvent configurationChangedEvent = Context.EventFactory.CreateChangeEvent<TConfiguration, TConfigurationUpdateEvent, ConfigurationTopic>(changeSource, oldValue, newValue);
		await Context.Publisher.PublishAsync(configurationChangedEvent, configurationChangedEvent.Topic);
	}

	/// <summary>
	/// Refreshes the cloud and local configuration data.
	/// </summary>
	/// <returns>
	/// <c>true</c> if the refresh was successful, <c>false</c> - otherwise.
	/// </returns>
	public async Task<bool> RefreshConfigurationAsync()
	{
		// The authentication status is refreshed first because ApplyCloudConfigurationAsync skips
		// the cloud unless it reads as authenticated.
		await _statusManager.RefreshAuthenticationStatusAsync();

		// The fallback relies on the ordering of ConfigurationSource, since Source is compared
		// with "<". The local file is applied only while the current configuration did not already
		// come from the cloud, and defaults only while it came from neither the cloud nor the
		// local agent. As "&&" binds tighter than "||", each later step runs only when every
		// earlier step returned false, and Source is read again after each failed step.
		bool refreshResult = await ApplyCloudConfigurationAsync() || ((IConfigurationObject)Context.Configuration).Source < ConfigurationSource.Cloud && await ApplyLocalConfigurationAsync() || ((IConfigurationObject)Context.Configuration).Source < ConfigurationSource.LocalAgent && await ApplyDefaultConfigurationAsync();
		if (refreshResult)
		{
			try
			{
				// The save either returns true or throws, so any failure from it or from the
				// runtime refresh surfaces as a component exception rather than as false.
				refreshResult = await SaveCurrentConfigurationAsync();
				Context.Runtime.Refresh();
			}
			catch
			{
				throw MessageFactory.CreateComponentException(this, "Couldn't save current configuration!");
			}
		}

		return refreshResult;
	}

	/// <summary>
	/// Reads a single group of configuration settings from the cloud.
	/// </summary>
	/// <param name="configurationCategory">The configuration category to read.</param>
	/// <param name="reportedConfigurationUpdateDate">The date reported by the client API that this should be the date of the new configuration.</param>
	/// <returns>
	/// The downloaded configuration data.
	/// </returns>
	/// <typeparam name="TServiceBackedConfiguration">The type of the configuration that should be updated.</typeparam>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Throws if there is no API method mapped to the <paramref name="configurationCategory"/>.
	/// </exception>
	/// <exception cref="ComponentExceptionBase">
	/// Throws if unable to read the cloud data.
	/// </exception>
	public async Task<TServiceBackedConfiguration> ReadCloudConfigurationPartAsync<TServiceBackedConfiguration>(ConfigurationCategory configurationCategory, DateTime? reportedConfigurationUpdateDate = null) where TServiceBackedConfiguration : class, IConfigurationObject
	{
		// PolicyFolders needs the account policy's cloud id, so the account policy is fetched
		// again for it. Categories not listed here throw ArgumentOutOfRangeException.
		IConfigurationObject? serviceBackedConfiguration = configurationCategory switch
		{
			ConfigurationCategory.SystemSettings => await _systemSettingsApiClient.GetSystemSettingsAsync(),
			ConfigurationCategory.AccountPolicy => await _usersApiClient.GetMyPolicyAsync(),
			ConfigurationCategory.FeatureList => await _installationApiClient.GetFeatureListAsync(),
			ConfigurationCategory.PolicyFolders => await _policyApiClient.GetPolicyFoldersAsync((await _usersApiClient.GetMyPolicyAsync()).CloudId),
			ConfigurationCategory.ServiceLicense => await _licenseApiClient.GetServiceLicenseAsync(),
			_ => throw new ArgumentOutOfRangeException()
		};

		if (serviceBackedConfiguration == null)
		{
			throw MessageFactory.CreateComponentException(this, $"Unable to read cloud data: {configurationCategory}");
		}

		// Set these so later they can be compared.
		serviceBackedConfiguration.UpdateDate = reportedConfigurationUpdateDate ?? serviceBackedConfiguration.UpdateDate;
		// Local time is recorded for the refresh. UpdateDate is replaced only when the caller
		// passes a reported date.
		serviceBackedConfiguration.LastRefreshDate = DateTime.Now;
		// "as" yields null when the result is not of the requested type, so the type argument must
		// match the category.
		return serviceBackedConfiguration as TServiceBackedConfiguration;
	}

	/// <summary>
	/// Reads a single group of cloud configuration settings from the remote service and immediately applies them.
	/// </summary>
	/// <param name="configurationCategory">The configuration category to read.</param>
	/// <param name="freezeApplication">
	/// If set to <c>true</c>, the application stops during the configuration update.
	/// </param>
	/// <param name="reportedConfigurationUpdateDate">The date reported by the client API that this should be the date of the new configuration.</param>
	/// <returns>
	/// <c>true</c> if the configuration has been downloaded and applied, <c>false</c> otherwise.
	/// </returns>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Throws if there is no API method mapped to the <paramref name="configurationCategory"/>.
	/// </exception>
	/// <exception cref="ComponentExceptionBase">
	/// Throws if unable to read the cloud data.
	/// </exception>
	public async Task<bool> ApplyCloudConfigurationPartAsync(ConfigurationCategory configurationCategory, bool freezeApplication, DateTime? reportedConfigurationUpdateDate = null)
	{
		IConfigurationObject? cloudConfiguration = configurationCategory switch
		{
			ConfigurationCategory.SystemSettings => await ReadCloudConfigurationPartAsync<SystemSettings>(configurationCategory, reportedConfigurationUpdateDate),
			ConfigurationCategory.AccountPolicy => await ReadCloudConfigurationPartAsync<AccountPolicy>(configurationCategory, reportedConfigurationUpdateDate),
			ConfigurationCategory.FeatureList => await ReadCloudConfigurationPartAsync<FeatureList>(configurationCategory, reportedConfigurationUpdateDate),
			ConfigurationCategory.PolicyFolders => await ReadCloudConfigurationPartAsync<PolicyFolders>(configurationCategory, reportedConfigurationUpdateDate),
			ConfigurationCategory.ServiceLicense => await ReadCloudConfigurationPartAsync<License>(configurationCategory, reportedConfigurationUpdateDate),
			_ => throw new ArgumentOutOfRangeException()
		};

		// The global configuration source is left unchanged (false), because a single part does
		// not make the whole configuration cloud-sourced.
		return cloudConfiguration != null && await ApplyConfigurationAsync(MessageFactory.CreateConfigurationUpdateRequestMessage(cloudConfiguration, ConfigurationSource.Cloud, freezeApplication, false));
	}

	/// <summary>
	/// Refreshes the application configurations from the cloud.
	/// </summary>
	/// <returns>
	/// <c>true</c> if the operation finished successfully, <c>false</c> otherwise.
	/// </returns>
	public async Task<bool> ApplyCloudConfigurationAsync()
	{
		try
		{
			// Both checks run before any network call. Returning false lets
			// RefreshConfigurationAsync fall back to the local or default configuration.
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

			// The heartbeat goes first because its response supplies the update dates for the
			// feature list, policy folders and license. System settings and account policy keep
			// the dates reported by their own API calls.
			HeartBeatSendResponseInfo heartBeatResponse = await _statusManager.SendHeartBeatAsync(true);
			SystemSettings systemSettings = await ReadCloudConfigurationPartAsync<SystemSettings>(ConfigurationCategory.SystemSettings);
			AccountPolicy? accountPolicy = await ReadCloudConfigurationPartAsync<AccountPolicy>(ConfigurationCategory.AccountPolicy);
			FeatureList? featureList = await ReadCloudConfigurationPartAsync<FeatureList>(ConfigurationCategory.FeatureList, heartBeatResponse.PolicyFeatureUpdateDate);
			PolicyFolders? policyFolders = await ReadCloudConfigurationPartAsync<PolicyFolders>(ConfigurationCategory.PolicyFolders, heartBeatResponse.PolicyFolderUpdateDate);
			License? license = await ReadCloudConfigurationPartAsync<License>(ConfigurationCategory.ServiceLicense, heartBeatResponse.LicenseUpdateDate);

			Interoperability.Base.Encapsulation.Service.IServiceRequest serviceRequest = MessageFactory.CreateServiceRequest(this);
			Interoperability.Base.Encapsulation.Service.IServiceResponse<IGlobalConfiguration> getDefaultGlobalConfigurationResponse = await _configurationService.GetDefaultGlobalConfigurationAsync(serviceRequest);
			Interoperability.Base.Encapsulation.Service.IServiceResponse<IGlobalConfiguration> getGlobalConfigurationResponse = await _configurationService.GetGlobalConfigurationAsync(serviceRequest);

			// Downloaded parts win, and the stored configuration fills in where a part is null.
			// Global policy, client policy, communication and file system monitoring are not
			// downloaded, so they come from the stored configuration and fall back to the
			// defaults. UpdateDate keeps the current value unless it was never set
			// (DateTime.MinValue), in which case now is used.
			IGlobalConfiguration globalConfiguration = _configurationService.Context.ObjectFactory.CreateGlobalConfiguration(getGlobalConfigurationResponse?.Data.GlobalPolicy ?? getDefaultGlobalConfigurationResponse?.Data.GlobalPolicy, getGlobalConfigurationResponse?.Data.ClientPolicy ?? getDefaultGlobalConfigurationResponse?.Data.ClientPolicy, accountPolicy ?? getGlobalConfigurationResponse?.Data.AccountPolicy, policyFolders ?? getGlobalConfigurationResponse?.Data.PolicyFolders, featureList ?? getGlobalConfigurationResponse?.Data.FeatureList, systemSettings ?? getGlobalConfigurationResponse?.Data.SystemSettings, license ?? getGlobalConfigurationResponse?.Data.ServiceLicense, getGlobalConfigurationResponse?.Data.Communication ?? getDefaultGlobalConfigurationResponse?.Data.Communication, getGlobalConfigurationResponse?.Data.FileSystemMonitoring ?? getDefaultGlobalConfigurationResponse?.Data.FileSystemMonitoring, ConfigurationSource.Cloud, Context.Configuration.UpdateDate == DateTime.MinValue ? DateTime.Now : Context.Configuration.UpdateDate, DateTime.Now);

			// Because the configuration is downloaded from the cloud service it should be trusted and there is no need to validate against current (not yet updated) service configuration.
			return await ApplyConfigurationAsync(MessageFactory.CreateConfigurationUpdateRequestMessage(globalConfiguration, ConfigurationSource.Cloud, true, true));
		}
		catch (Exception ex)
		{
			// Any failure, including a part read that throws on null data, is logged and reported
			// as false.
			Logger.LogError(ex, "Unable to apply cloud configuration!");
		}

		return false;
	}

	/// <summary>
	/// Applies the configuration from the local configuration file.
	/// </summary>
	/// <returns>
	/// <c>true</c> if file did exist, <c>false</c> otherwise.
	/// </returns>
	public async Task<bool> ApplyLocalConfigurationAsync()
	{
		try
		{
			Interoperability.Base.Encapsulation.Service.IServiceRequest serviceRequest = MessageFactory.CreateServiceRequest(this);
			Interoperability.Base.Encapsulation.Service.IServiceResponse<IGlobalConfiguration> serviceResponse = await _configurationService.GetGlobalConfigurationAsync(serviceRequest);
			// A failed response throws, and the catch below turns it into false so the default
			// configuration can be tried next.
			serviceResponse.ThrowIfFailed("Unable to get system configuration!");
			IGlobalConfiguration globalConfiguration = serviceResponse.Data!;

			// Because the configuration is downloaded from local files it should be trusted and there is no need to validate against current (not yet updated) service configuration.
			return await ApplyConfigurationAsync(MessageFactory.CreateConfigurationUpdateRequestMessage(globalConfiguration, ConfigurationSource.LocalAgent, true, true));
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Unable to apply local configuration!");
		}

		return false;
	}

	/// <summary>
	/// Applies the default agent configuration.
	/// </summary>
	/// <returns>
	/// <c>true</c> if the configuration could be applied, <c>false</c> otherwise.
	/// </returns>
	public async Task<bool> ApplyDefaultConfigurationAsync()
	{
		try
		{
			Interoperability.Base.Encapsulation.Service.IServiceRequest serviceRequest = MessageFactory.CreateServiceRequest(this);
			Interoperability.Base.Encapsulation.Service.IServiceResponse<IGlobalConfiguration> serviceResponse = await _configurationService.GetDefaultGlobalConfigurationAsync(serviceRequest);
			// A failed response throws, and the catch below turns it into false.
			serviceResponse.ThrowIfFailed("Unable to get default system configuration!");
			IGlobalConfiguration defaultGlobalConfiguration = serviceResponse.Data!;

			// Because the configuration is downloaded from local agent service it should be trusted and there is no need to validate against current (not yet updated) service configuration.
			return await ApplyConfigurationAsync(MessageFactory.CreateConfigurationUpdateRequestMessage(defaultGlobalConfiguration, ConfigurationSource.Default, true, true));
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Unable to apply default configuration!");
		}

		return false;
	}

	/// <summary>
	/// Handles the configuration update request received by the message queue.
	/// </summary>
	/// <param name="request">
	/// The configuration update request message that was received.
	/// </param>
	public async Task<bool> ApplyConfigurationAsync(ConfigurationUpdateRequestMessage request)
	{
		// A concurrent update is refused by throwing rather than by returning false.
		// ApplyCloudConfigurationAsync, ApplyLocalConfigurationAsync and
		// ApplyDefaultConfigurationAsync catch this and report false.
		// ApplyCloudConfigurationPartAsync lets it reach its caller.
		if (ConfigurationUpdateApplicationStatus.Contains(Context.Runtime.Application.Status))
		{
			throw MessageFactory.CreateComponentException(this, "Another configuration update is in progress!");
		}

		if (request.NewConfiguration == null)
		{
			Logger.LogWarning("Unable to apply {ConfigurationSource} configuration! The {ConfigurationSource} configuration data is null!", request.ConfigurationSource, request.ConfigurationSource);
			return false;
		}

		// An unchanged configuration counts as success and skips validation, freezing and resuming
		// altogether.
		if (!Context.Configuration.HasChanges(request.NewConfiguration))
		{
			Logger.LogDebug("Skipping the refresh of {ConfigurationSource} {NewConfigurationCategory} configuration! Already up-to-date!", request.ConfigurationSource, request.NewConfiguration.Category);
			return true;
		}

		// This defaults to a no-op so the finally block can always await it, even when no freeze
		// took place.
		Func<Task> ResumeAsync = () => Task.CompletedTask;

		try
		{
			// Stop service so services are not locked.
			if (request.FreezeApplicationDuringUpdate && Context.Runtime.Application.StatusAction == ApplicationAction.None)
			{
				// The status comes from the map by category. AccountPolicy sets
				// ConfigurationUpdateStopped and every other mapped category sets
				// ConfigurationUpdate. A category missing from the map throws, and the catch below
				// turns that into false.
				ApplicationStatusChangeRequest applicationStatusChangeRequest = MessageFactory.CreateApplicationStatusChangeRequestMessage(this, ConfigurationUpdateToApplicationStatusMap[request.NewConfiguration.Category], ApplicationStatusMode.None, "Requested configuration update required the application to be stopped during the update.", true, true);
				// A failed stop throws while ResumeAsync is still the no-op, so no resume is
				// attempted for an application that was never stopped.
				ServiceExtensions.ThrowIfNot(await _statusManager.SetApplicationStatusAsync(applicationStatusChangeRequest), true, "Unable to apply configuration. Couldn't stop application!");
				async Task ResumeInitAsync()
				{
					applicationStatusChangeRequest = MessageFactory.CreateApplicationStatusChangeRequestMessage(this, ApplicationStatus.Running, ApplicationStatusMode.None, "Application is running after a successful configuration update.", true, false);
					await _statusManager.SetApplicationStatusAsync(applicationStatusChangeRequest);
				}
				// ResumeAsync is replaced only after the stop succeeded. The finally block
				// therefore sets the status back to Running only when this call stopped the
				// application, whether the apply then succeeds or fails.
				ResumeAsync = ResumeInitAsync;
			}

			// Update configuration and restart service.
			request.NewConfiguration.Validate(Context.Configuration, out string? validationMessage).ThrowIf(false, $"{request.NewConfiguration.Category} validation failed: '{validationMessage}'");
			// Apply runs only after validation passed, so an invalid part changes nothing. The
			// validation is done against the configuration as it stands before the update.
			Context.Configuration.Apply(this, request.NewConfiguration, out string? configurationApplyFailedMessage).ThrowIf(false, $"{request.NewConfiguration.Category} update failed: '{configurationApplyFailedMessage}'");

			if (request.UpdateGlobalConfigurationSource)
			{
				Context.Configuration.Source = request.ConfigurationSource;   // Update the configuration source last after all get successfully downloaded
			}
			// This is recomputed on every successful apply, even when the source was not updated.
			Context.Runtime.HasCloudConfiguration = Context.Configuration.Source == ConfigurationSource.Cloud;

			Logger.LogDebug("{ConfigurationSource} {NewConfigurationCategory} has been applied!", request.ConfigurationSource, request.NewConfiguration.Category);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Error at configuration update!");
			return false;
		}
		finally
		{
			// This runs on success and on failure, including the early return from the catch
			// block.
			await ResumeAsync();
		}

		// The whole configuration is validated after the resume and outside the try. A failure
		// here throws to the caller, even though the part has already been applied.
		ServiceExtensions.ThrowIfNot(Context.Configuration.Validate(out string? validationFailedMessage), true, $"System configuration is invalid: '{validationFailedMessage ?? string.Empty}'");
		return true;
	}

	/// <summary>
	/// Writes the current configuration files.
	/// </summary>
	/// <returns>
	/// <c>true</c> once the configuration has been saved.
	/// </returns>
	public async Task<bool> SaveCurrentConfigurationAsync()
	{
		// Persist configuration data.
		Interoperability.Base.Encapsulation.Service.IServiceRequest<IGlobalConfiguration> serviceRequest = MessageFactory.CreateServiceRequest<IGlobalConfiguration>(this, Context.Configuration);
		(await _configurationService.CreateOrUpdateGlobalConfigurationAsync(serviceRequest)).ThrowIfFailedOrNot(true, "Couldn't save the updated configuration!");

		// Must be the only one to alter this part of the configuration as it is being instantly applied to the installed version.
		try
		{
			// The uninstall password is written only when the account policy came from the cloud.
			if (Context.Configuration.AccountPolicy.Source == ConfigurationSource.Cloud)
			{
				// This is Base64 of the UTF-8 bytes; for example "abc" (61 62 63) becomes "YWJj".
				// A null password throws here and is only logged.
				string uninstallPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(Context.Configuration.AccountPolicy.UninstallPassword));
				// The third argument is the inverse of UninstallProtection.
				Context.Runtime.SetInitConfigEntryValue("IAPP", uninstallPassword, !Context.Configuration.AccountPolicy.UninstallProtection);
			}
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, $"Error at persisting the app protection part of the configuration!");
		}

		// A failure while persisting the protection entry is only logged and still yields true. A
		// failure while saving the configuration throws earlier.
		return true;
	}
}
