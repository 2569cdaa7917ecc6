/*
 * Stores and reads application configuration as string key/value items. A typed object is kept as
 * one JSON string under a key built from its type's full name, while the global configuration is
 * spread over many keys under a "Global" prefix. Reads first ask the configuration provider to
 * reload and then read through a lazily built configuration root over a database-backed source.
 * Writes persist through the provider and then copy the same values into that root, so later reads
 * on this instance see them. The global read rebuilds each part field by field, filling missing or
 * unparsable values with fallbacks, and takes some parts from the built-in default configuration.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using IConfigurationProvider = Sytetor.Backup.Desktop.Configuration.Component.ConfigurationProvider.IConfigurationProvider;

namespace Sytetor.Backup.Desktop.Configuration.Service
{
    /// <summary>
    /// Implements the configuration service on top of the shared service base, so every public
    /// method runs its work inside TryServiceResponseAsync or TryServiceResponse and returns the
    /// result wrapped in a service response rather than as a bare value.
    /// </summary>
    public class ConfigurationService : Interoperability.Base.Encapsulation.Service.ServiceBase<IConfigurationContext>,
        IConfigurationService
    {
        /// <summary>
        /// Provider used for the reload before each read and for persisting and deleting items;
        /// reads themselves go through the Configuration root, not through this field.
        /// </summary>
        private readonly IConfigurationProvider _configurationProvider;

        /// <summary>
        /// Source the Configuration root is built from on first access; it is added as the root's
        /// single source.
        /// </summary>
        private readonly IDatabaseBackedConfigurationSource _databaseBackedConfigurationSource;

        /// <summary>
        /// Cached root behind the Configuration property; it stays null until the first read or
        /// write touches the property.
        /// </summary>
        private IConfigurationRoot _configuration;

        /// <summary>
        /// Used only when GetConfigurationAsync deserializes a stored value; writes serialize
        /// through the JsonSerialize extension instead, not through these settings.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        /// <summary>
        /// Decrypts the account policy passwords in GetGlobalConfigurationAsync; nothing in this
        /// class encrypts them.
        /// </summary>
        private readonly IEncryptionManager _encryptionManager;

        /// <summary>
        /// All dependencies come in through the constructor, and the lifetime scope goes to the
        /// base class; nothing is read or built here, so the configuration root is created later,
        /// on first use.
        /// </summary>
        public ConfigurationService(ILifetimeScope lifetimeScope, IConfigurationProvider configurationProvider,
            IDatabaseBackedConfigurationSource databaseBackedConfigurationSource,
            JsonSerializerSettings jsonSerializerSettings,
            IEncryptionManager encryptionManager) : base(lifetimeScope)
        {
            _configurationProvider = configurationProvider;

            _databaseBackedConfigurationSource = databaseBackedConfigurationSource;
            
            _jsonSerializerSettings = jsonSerializerSettings;

            _encryptionManager = encryptionManager;
        }

        /// <summary>
        /// Lazily created root shared by every read and write in this instance, so values written
        /// by the in-memory mirroring steps stay visible to later reads of the same key.
        /// </summary>
        private IConfigurationRoot Configuration
        {
            get
            {
                // The ??= builds the root only once; later calls reuse the same instance together
                // with any values already written into it.
                return _configuration ??= new ConfigurationBuilder()
                    .Add(_databaseBackedConfigurationSource)
                    .Build();
            }
            // Replacing the root drops every value mirrored into the old one; the next get returns
            // the new value and does not rebuild.
            set => _configuration = value;
        }

        /// <summary>
        /// Reads one typed configuration object stored as a single JSON string under the key from
        /// GenerateConfigurationItemKeyForType, or returns null data when no item exists for that
        /// key.
        /// </summary>
        public async Task<IServiceResponse<TConfiguration>> GetConfigurationAsync<TConfiguration>(IServiceRequest request)
            where TConfiguration : ConfigurationObject
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Type.IsSerializable is true only for types marked with the Serializable
                // attribute, so a configuration class without it fails here before any reload or
                // read takes place.
                if (typeof(TConfiguration).IsSerializable is false)
                    throw Context.MessageFactory.CreateComponentException(this, "Configuration type not supported!");

                // Make sure to get updated and persisted data from database otherwise we will not be able to get the latest configuration information
                await _configurationProvider.Reload();

                // The indexer returns null for a key that is not present, for example when no item
                // of this type was ever saved, and that null is turned into null data below.
                var configValue = Configuration[GenerateConfigurationItemKeyForType(typeof(TConfiguration))];

                // The stored string is deserialized with the injected settings; a value that does
                // not match TConfiguration throws inside the delegate given to
                // TryServiceResponseAsync.
                return configValue is null
                    ? null
                    : JsonConvert.DeserializeObject<TConfiguration>(configValue, _jsonSerializerSettings);
            });
        }

        /// <summary>
        /// Saves a typed configuration object as one JSON item, creating it or overwriting the
        /// existing value under the same type-derived key.
        /// </summary>
        public async Task<IServiceResponse<bool>> CreateOrUpdateConfigurationAsync<TConfiguration>(
            IServiceRequest<TConfiguration> request)
            where TConfiguration : ConfigurationObject
        {
            return await TryServiceResponseAsync(async () =>
            {
                // The same Serializable check as on read, so a type that could not be read back is
                // not written either.
                if (typeof(TConfiguration).IsSerializable is false)
                    throw Context.MessageFactory.CreateComponentException(this, "Configuration type not supported!");

                // For a type whose full name is App.Settings.MailOptions, the key becomes
                // [APP.SETTINGS.MAILOPTIONS].
                var configurationKey = GenerateConfigurationItemKeyForType(typeof(TConfiguration));

                // The whole object becomes one string, so a later read replaces the entire object
                // rather than merging individual fields.
                var serializedConfigurationValue = request.Data.JsonSerialize();

                // Persisting comes first; if it throws, the in-memory write below never runs, and
                // the root keeps its old value.
                await _configurationProvider.PersistConfigurationItemsAsync([
                    new ConfigurationItem
                    {
                        Key = configurationKey,
                        Value = serializedConfigurationValue,
                        IsValid = true,
                        Description = string.Empty
                    }
                ]);

                // Mirrors the saved string into the shared root, so a read on this instance sees
                // the new value even before the provider reloads.
                Configuration[configurationKey] = serializedConfigurationValue;

                // True is returned only once both the persist and the in-memory write have
                // finished without throwing.
                return true;
            }, false, null, true);
        }
        /// <summary>
        /// Builds a complete global configuration from built-in values without touching storage;
        /// GetGlobalConfigurationAsync also calls it to fill the parts it cannot read.
        /// </summary>
        public Task<IServiceResponse<IGlobalConfiguration>> GetDefaultGlobalConfigurationAsync(IServiceRequest request)
        {
            // Default MinValue for the common timestamps
            DateTime commonDefaultLastRefreshDateOfConfigurationObjects = DateTime.MinValue;

            // Runs synchronously and is wrapped into a finished task by AsTaskResult, so awaiting
            // it never waits on I/O.
            return TryServiceResponse<IGlobalConfiguration>(() =>
            {
                // UpdateDate here uses DateTime.Now, so two calls give different update dates,
                // while LastRefreshDate stays at DateTime.MinValue.
                var globalPolicy = Context.ObjectFactory.CreateGlobalPolicy(
                    ["pst"],
                    5,
                    TimeSpan.FromSeconds(10),
                    TimeSpan.FromMinutes(5),
                    Context.Runtime.WorkspacePath, ConfigurationSource.Default, DateTime.Now, commonDefaultLastRefreshDateOfConfigurationObjects);

                // The client policy bandwidths are converted to KBps, whereas the account policy
                // below uses the runtime defaults as they are; the SQL backup folder is a Database
                // subfolder of the global policy's workspace path.
                var clientPolicy = Context.ObjectFactory.CreateClientPolicy(
                    Context.Runtime.Configuration.DefaultLanguageCode,
                    IRuntimeInfo.DefaultDownloadBandwidth.ConvertTo(BandwidthUnit.KBps),
                    IRuntimeInfo.DefaultUploadBandwidth.ConvertTo(BandwidthUnit.KBps),
                    0,
                    true,
                    Path.Join(globalPolicy.WorkspacePath, "Database"),
                    10485760,
                    DateTime.MinValue,
                    false,
                    false,
                    MonitoredFilesBackupMode.Default,
                    TimeSpan.FromMinutes(5),
                    [],
                    null,
                    Context.ObjectFactory.CreateExtensionFilter("Monitored Files Instant Backup Extension Filter", FilterMode.WhiteList, []),
                    false, ConfigurationSource.Default, DateTime.Now, commonDefaultLastRefreshDateOfConfigurationObjects);

                // UpdateDate is DateTime.MinValue here, unlike the global and client policies,
                // which use DateTime.Now.
                var systemSettings = Context.ObjectFactory.CreateSystemSettings(
                    1,
                    1,
                    3,
                    10,
                    "2.0",
                    LogLevel.Warning,
                    TimeSpan.FromMinutes(120),
                    10,
                    TimeSpan.FromMinutes(5),
                    50,
                    21474836480,
                    TimeSpan.FromDays(60),
                    ConfigurationSource.Default, DateTime.MinValue, commonDefaultLastRefreshDateOfConfigurationObjects);

                // The default account policy is marked active and both default and global, and its
                // extension filter is a blacklist of temporary, executable and library file
                // extensions.
                var accountPolicy = Context.ObjectFactory.CreateAccountPolicy(
                    1,
                    "Default Account Policy",
                    "Default Account Policy",
                    true,
                    true,
                    AccountPolicyStatus.Active,
                    false,
                    string.Empty,
                    false,
                    string.Empty,
                    10485760,
                    Context.ObjectFactory.CreateExtensionFilter("Default Policy Extension Filter", FilterMode.BlackList, [
                        ".~doc", ".~docx", ".tmp", ".exe", ".dll"
                    ]),
                    true,
                    true,
                    true,
                    true,
                    true,
                    IRuntimeInfo.DefaultDownloadBandwidth,
                    IRuntimeInfo.DefaultUploadBandwidth,
                    [
                        new BandwidthScheduleItem
                        {
                            // This single bandwidth item spans 0 to 24 hours, so the default
                            // download and upload bandwidths apply for the whole day.
                            From = TimeSpan.FromTicks(0),
                            To = TimeSpan.FromHours(24),
                            DownloadBandwidth = IRuntimeInfo.DefaultDownloadBandwidth,
                            UploadBandwidth = IRuntimeInfo.DefaultUploadBandwidth
                        }
                    ],
                    true,
                    EmailBackupMethod.Automatic,
                    TimeSpan.FromDays(10),
                    true,
                    false,
                    [
                        new WorkScheduleItem
                        {
                            // The single item from 0 to 24 hours keeps Online in force for the
                            // whole day.
                            From = TimeSpan.FromTicks(0),
                            To = TimeSpan.FromHours(24),
                            Mode = RunningMode.Online
                        }
                    ],
                    new MonitoredFilesBackupSettings
                    {
                        BackupMode = MonitoredFilesBackupMode.Default,
                        BackupPeriod = TimeSpan.FromMinutes(5)
                    }, ConfigurationSource.Default, DateTime.MinValue, commonDefaultLastRefreshDateOfConfigurationObjects);

                // Built directly rather than through the object factory, with both feature
                // collections empty.
                var featureList = new FeatureList
                    {
                        AgentFeatures = []
                    , 
                        InstallationFeatures = [],
                        UpdateDate = DateTime.MinValue, // This is important. 
                                                        // This will be updated to the client on refresh if it doesn't have a real valid value by setting the current time. 
                                                        // If we set a valid override default value, it will cause some issues also on refreshing configuration objects.
                        LastRefreshDate = commonDefaultLastRefreshDateOfConfigurationObjects
                };

                // The default license reports no license, an expired bucket and a null Features
                // value, so a client with no stored license starts in that state.
                var serviceLicense = new License
                {
                    Features = null,
                    BucketExpireDate = DateTime.MinValue, // This is important.
                                                          // This will be updated to the client on refresh if it doesn't have a real valid value by setting the current time. 
                                                          // If we set a valid override default value, it will cause some issues also on refreshing configuration objects. 
                    BucketStatus = BucketStatus.Expired,
                    HasLicense = false,
                    Source = ConfigurationSource.Default,
                    UpdateDate = DateTime.MinValue,
                    LastRefreshDate = commonDefaultLastRefreshDateOfConfigurationObjects,
                    Licenses = []
                };

                // Default policy folders hold an empty list and carry MinValue dates like the
                // other default objects.
                var policyFolders = new PolicyFolders
                {
                    List = [],
                    Source = ConfigurationSource.Default,
                    UpdateDate = DateTime.MinValue,
                    LastRefreshDate = commonDefaultLastRefreshDateOfConfigurationObjects
                };

                // SYTETOR_CLOUD_BASE_URL (e.g. http://127.0.0.1:6800/), when set, points the default
                // cloud address at that host, as it does every Communication.Constants address.
                var communicationConfiguration = Context.ObjectFactory?.CreateCommunicationServiceConfiguration(
                    Environment.GetEnvironmentVariable("SYTETOR_CLOUD_BASE_URL") is { Length: > 0 } cloudBaseUrl
                        ? cloudBaseUrl.TrimEnd('/') + "/product/v1/"
                        : "http://203.0.113.10:105/product/v1/",
                    "auth",
                    "...",
                    "files",
                    "...",
                    "...",
                    "folders",
                    "heartbeats",
                    "installations",
                    "policies",
                    "...",
                    "...",
                    "shares",
                    "organization",
                    "sql/files",
                    "sql/schedules/tasks",
                    "...",
                    "...",
                    "users",
                    "versions",
                    "licenses", ConfigurationSource.Default, DateTime.Now, commonDefaultLastRefreshDateOfConfigurationObjects);

                // Change detection defaults to a three-second value together with the fixed
                // change-type mask shown, and UpdateDate is taken from DateTime.Now.
                var fileSystemMonitoringConfiguration = Context.ObjectFactory.CreateFileSystemMonitoringConfiguration(
                    (FileSystemChangeTypes)347, // To monitor everything
                    true, 
                    null,
                    null,
                    null,
                    null,
                    true,
                    TimeSpan.FromSeconds(3), ConfigurationSource.Default, DateTime.Now, commonDefaultLastRefreshDateOfConfigurationObjects);

                // Every default part is combined into one global configuration marked
                // ConfigurationSource.Default, which is how callers can tell it apart from the
                // persisted one.
                return Context.ObjectFactory.CreateGlobalConfiguration(
                    globalPolicy,
                    clientPolicy,
                    accountPolicy,
                    policyFolders, featureList, systemSettings, serviceLicense, communicationConfiguration, fileSystemMonitoringConfiguration, ConfigurationSource.Default, DateTime.Now, commonDefaultLastRefreshDateOfConfigurationObjects);
            }, null).AsTaskResult();
        }

        /// <summary>
        /// Rebuilds the global configuration from the flattened keys under "Global". Scalar values
        /// are parsed one by one with fallbacks, and some parts are taken from the default
        /// configuration when their stored JSON is missing or cannot be read.
        /// </summary>
        public async Task<IServiceResponse<IGlobalConfiguration>> GetGlobalConfigurationAsync(IServiceRequest request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Make sure to get updated and persisted data from database otherwise we will not be able to get the latest configuration information
                await _configurationProvider.Reload();

                // When no Global section exists, as after a fresh install with nothing saved, the
                // response carries null data rather than the defaults.
                if (Equals(Configuration.GetSection("Global")
                        .Exists(), false))
                    return null;

                // Each sub-section below is addressed by the interface property name, so the
                // stored keys must match those names exactly, for example
                // Global:ClientPolicy:LanguageCode.
                var globalConfigurationSection = Configuration.GetSection("Global");

                var globalPolicySection = globalConfigurationSection.GetSection(nameof(IGlobalConfiguration.GlobalPolicy));

                var clientPolicySection = globalConfigurationSection.GetSection(nameof(IGlobalConfiguration.ClientPolicy));

                var accountPolicySection = globalConfigurationSection.GetSection(nameof(IGlobalConfiguration.AccountPolicy));

                var accountPolicyExtensionFilterSection = accountPolicySection.GetSection(nameof(IAccountPolicy.ExtensionFilter));

                var policyFoldersSection = globalConfigurationSection.GetSection(nameof(IGlobalConfiguration.PolicyFolders));
                
                var featureListSection = globalConfigurationSection.GetSection(nameof(IGlobalConfiguration.FeatureList));

                var systemSettingsSection = globalConfigurationSection.GetSection(nameof(IGlobalConfiguration.SystemSettings));

                // Extensions are stored as one semicolon-separated string: "pst;ost" becomes
                // ["pst", "ost"], and the default ["pst"] is used when ToNullIfEmpty yields null.
                // A WorkspacePath that ToValidLocalPathOrNull rejects falls back to the runtime's
                // workspace path.
                var globalPolicy = Context.ObjectFactory.CreateGlobalPolicy(
                    globalPolicySection["EmailFileExtensions"].ToNullIfEmpty()?.Split(';') ?? ["pst"],
                    int.TryParse(globalPolicySection["OnInitializationErrorRetryCount"], out var onInitializationErrorRetryCount) ? onInitializationErrorRetryCount : 5,
                    TimeSpan.TryParse(globalPolicySection["ApplicationStatusRefreshInterval"], out var applicationStatusRefreshInterval) ? applicationStatusRefreshInterval : TimeSpan.FromSeconds(10),
                    TimeSpan.TryParse(globalPolicySection["ApplicationStatusDeepRefreshInterval"], out var applicationStatusDeepRefreshInterval) ? applicationStatusDeepRefreshInterval : TimeSpan.FromMinutes(5),
                    globalPolicySection["WorkspacePath"].ToValidLocalPathOrNull() ?? Context.Runtime.WorkspacePath,
                    ConfigurationSource.Persisted,
                    DateTime.TryParse(globalPolicySection["UpdateDate"], out var globalPolicyUpdateDate) ? globalPolicyUpdateDate : DateTime.Now,
                    DateTime.TryParse(globalPolicySection["LastRefreshDate"], out var globalPolicyLastRefreshDate) ? globalPolicyLastRefreshDate : DateTime.Now);

                // For each bool read with the TryParse && value pattern, a missing or unparsable
                // value gives false. "True" gives true, but "yes" gives false.
                // AllowEmailBackupIntervention is read with a ternary instead and falls back to
                // true. A blank MonitoredFilesBackupSchedule gives an empty array without calling
                // the JSON reader.
                var clientPolicy = Context.ObjectFactory.CreateClientPolicy(
                    clientPolicySection["LanguageCode"].ToNullIfEmpty() ?? Context.Runtime.Configuration.DefaultLanguageCode,
                    clientPolicySection["DownloadBandwidth"].TryJsonDeserialize<Bandwidth>(Logger, $"Global:{nameof(IGlobalConfiguration.ClientPolicy)}:{nameof(IClientPolicy.DownloadBandwidth)}") ?? IRuntimeInfo.DefaultDownloadBandwidth.ConvertTo(BandwidthUnit.KBps),
                    clientPolicySection["UploadBandwidth"].TryJsonDeserialize<Bandwidth>(Logger, $"Global:{nameof(IGlobalConfiguration.ClientPolicy)}:{nameof(IClientPolicy.UploadBandwidth)}") ?? IRuntimeInfo.DefaultUploadBandwidth.ConvertTo(BandwidthUnit.KBps),
                    long.TryParse(clientPolicySection["ActiveInstallationId"], out var activeInstallationId) ? activeInstallationId : 0,
                    bool.TryParse(clientPolicySection["AllowEmailBackupIntervention"], out var allowEmailBackupIntervention) ? allowEmailBackupIntervention : true,
                    clientPolicySection["SqlBackupDirectoryPath"].ToNullIfEmpty() ?? Path.Join(globalPolicy.WorkspacePath, "Database"),
                    long.TryParse(clientPolicySection["MinFreeSpaceForDatabaseBackup"], out var minFreeSpaceForDatabaseBackup) ? minFreeSpaceForDatabaseBackup : 10485760,
                    DateTime.TryParse(clientPolicySection["UsernameChangeDate"], out var usernameChangeDate) ? usernameChangeDate : DateTime.MinValue,
                    bool.TryParse(clientPolicySection["ShellExtensionsEnabled"], out var shellExtensionsEnabled) && shellExtensionsEnabled,
                    bool.TryParse(clientPolicySection["AnotherInstallationDetected"], out var anotherInstallationDetected) && anotherInstallationDetected,
                    Enum.TryParse<MonitoredFilesBackupMode>(clientPolicySection["MonitoredFilesBackupMode"], out var monitoredFilesBackupMode) ? monitoredFilesBackupMode : MonitoredFilesBackupMode.Default,
                    TimeSpan.TryParse(clientPolicySection["MonitoredFilesBackupPeriod"], out var monitoredFilesBackupPeriod) ? monitoredFilesBackupPeriod : TimeSpan.FromMinutes(5),
                    !string.IsNullOrWhiteSpace(clientPolicySection["MonitoredFilesBackupSchedule"]) ? clientPolicySection["MonitoredFilesBackupSchedule"].TryJsonDeserialize<TimeSpan[]>(Logger, $"Global:{nameof(IGlobalConfiguration.ClientPolicy)}:{nameof(IClientPolicy.MonitoredFilesBackupSchedule)}") : [],
                    clientPolicySection["MonitoredFilesBackupScheduleDays"].TryJsonDeserialize<DayOfWeek[]>(Logger, $"Global:{nameof(IGlobalConfiguration.ClientPolicy)}:{nameof(IClientPolicy.MonitoredFilesBackupScheduleDays)}"),
                    // If there is no valid extension filter saved in client policy, so it can use the default one
                    string.IsNullOrWhiteSpace(clientPolicySection["MonitoredFilesInstantBackupExtensionsFilter"])
                        ? Context.ObjectFactory.CreateExtensionFilter("Monitored Files Instant Backup Extension Filter", FilterMode.WhiteList, [])
                        : clientPolicySection["MonitoredFilesInstantBackupExtensionsFilter"].TryJsonDeserialize<ExtensionFilter>(Logger, $"Global:{nameof(IGlobalConfiguration.ClientPolicy)}:{nameof(IClientPolicy.MonitoredFilesInstantBackupExtensionsFilter)}"),
                    bool.TryParse(clientPolicySection["OverrideOrganizationalBackupModeSettings"], out var overrideOrganizationalBackupModeSettings) && overrideOrganizationalBackupModeSettings,
                    ConfigurationSource.Persisted,
                    DateTime.TryParse(clientPolicySection["UpdateDate"], out var clientPolicyUpdateDate) ? clientPolicyUpdateDate : DateTime.Now,
                    DateTime.TryParse(clientPolicySection["LastRefreshDate"], out var clientPolicyLastRefreshDate) ? clientPolicyLastRefreshDate : DateTime.Now);

                // Missing or unparsable system settings fall back to 0 or TimeSpan.MinValue, not
                // to the values that GetDefaultGlobalConfigurationAsync uses, and these keys use
                // snake_case names such as heart_beat_period. The installation version is passed
                // through as stored, including null.
                var systemSettings = Context.ObjectFactory.CreateSystemSettings(
                    int.TryParse(systemSettingsSection["macos_limit"], out var MacOsLimit)
                        ? MacOsLimit
                        : 0,
                    int.TryParse(systemSettingsSection["linux_limit"], out var LinuxLimit)
                        ? LinuxLimit
                        : 0,
                    int.TryParse(systemSettingsSection["windows_limit"], out var WindowsLimit)
                        ? WindowsLimit
                        : 0,
                    long.TryParse(systemSettingsSection["remaining_quota_limit_for_notification"],
                        out var RemainingQuotaLimitForNotification)
                        ? RemainingQuotaLimitForNotification
                        : 0,
                    systemSettingsSection["installation_version"],
                    Enum.TryParse<LogLevel>(systemSettingsSection["log_level"], out var logLevel)
                        ? (LogLevel)logLevel
                        : LogLevel.Warning,
                    TimeSpan.TryParse(systemSettingsSection["alert_stand_by_time_after_connection_error"],
                        out var connectionErrorAlertDelay)
                        ? connectionErrorAlertDelay
                        : TimeSpan.MinValue,
                    long.TryParse(systemSettingsSection["storage_exceed_limit"], out var storage_exceed_limit)
                        ? storage_exceed_limit
                        : 0,
                    TimeSpan.TryParse(systemSettingsSection["heart_beat_period"], out var heart_beat_period)
                        ? heart_beat_period
                        : TimeSpan.MinValue,
                    int.TryParse(systemSettingsSection["max_version_count"], out var maxVersionCount)
                        ? maxVersionCount
                        : 0,
                    long.TryParse(systemSettingsSection["max_file_length"], out var maxFileLength) ? maxFileLength : 0,
                    TimeSpan.TryParse(systemSettingsSection["pause_days"], out var pause_days)
                        ? pause_days
                        : TimeSpan.MinValue,
                    ConfigurationSource.Persisted, 
                    DateTime.TryParse(systemSettingsSection["UpdateDate"], out var systemSettingsUpdateDate) ? systemSettingsUpdateDate : DateTime.MinValue,
                    DateTime.TryParse(systemSettingsSection["LastRefreshDate"], out var systemSettingsLastRefreshDate) ? systemSettingsLastRefreshDate : DateTime.Now);

                // The filter's Value holds semicolon-separated extensions, so ".tmp;.exe" gives
                // two entries, and the mode falls back to BlackList when it cannot be parsed.
                var extensionFilter = Context.ObjectFactory.CreateExtensionFilter(
                    accountPolicyExtensionFilterSection["Name"],
                    Enum.TryParse<FilterMode>(accountPolicyExtensionFilterSection["Mode"], out var mode)
                        ? mode
                        : FilterMode.BlackList,
                    accountPolicyExtensionFilterSection["Value"]?.Split(';') ?? []
                );
                
                // The stored password text is encrypted; decryption happens only for a non-blank
                // value while the runtime reports an encryption key.
                var userInterfacePassword = accountPolicySection["UserInterfacePassword"];
                // A failed decryption is logged and ignored, so the policy is still built.
                try
                {
                    // A blank or missing value skips decryption and passes through unchanged.
                    if (!string.IsNullOrWhiteSpace(userInterfacePassword))
                    {
                        // Without an encryption key, the encrypted text is kept as the password
                        // value and only a warning is logged.
                        if (!Context.Runtime.HasEncryptionKey)
                        {
                            Logger.LogWarning("Configuration item 'Global:AccountPolicy:ProtectionPassword' is not decrypted. Encryption manager is not ready! Unable to decrypt the security critical value!");
                        }
                        else userInterfacePassword = await _encryptionManager.DecryptDataAsync(userInterfacePassword);
                    }
                }
                catch (Exception e)
                {
                    // The assignment never ran, so the variable still holds the encrypted text
                    // read from storage.
                    Logger.LogWarning("Couldn't decrypt the 'User Interface Password' data in the Account Policy! '{Message}'", e.Message);
                }
                
                // The uninstall password goes through the same steps as the user interface
                // password: decrypted only when non-blank and a key is present, and kept as
                // encrypted text otherwise.
                var uninstallPassword = accountPolicySection["UninstallPassword"];
                try
                {
                    if (!string.IsNullOrWhiteSpace(uninstallPassword))
                    {
                        if (!Context.Runtime.HasEncryptionKey)
                        {
                            Logger.LogWarning("Configuration item 'Global:AccountPolicy:UninstallPassword' is not decrypted. Encryption manager is not ready! Unable to decrypt the security critical value!");
                        }
                        else uninstallPassword = await _encryptionManager.DecryptDataAsync(uninstallPassword);
                    }
                }
                catch (Exception e)
                {
                    // As above, the stored encrypted text is kept when decryption throws.
                    Logger.LogWarning("Couldn't decrypt the 'Uninstall Password' data in the Account Policy! '{Message}'", e.Message);
                }
                
                // EmailBackupFrequency is stored as whole hours, so "10" gives a ten-hour TimeSpan
                // and a missing value gives zero. UpdateDate falls back to DateTime.MinValue while
                // LastRefreshDate falls back to DateTime.Now.
                var accountPolicy = Context.ObjectFactory.CreateAccountPolicy(
                    long.TryParse(accountPolicySection["CloudId"], out var cloudId) ? cloudId : 0,
                    accountPolicySection["Name"],
                    accountPolicySection["Description"],
                    bool.TryParse(accountPolicySection["IsDefault"], out var isDefault) && isDefault,
                    bool.TryParse(accountPolicySection["IsGlobal"], out var isGlobal) && isGlobal,
                    Enum.TryParse<AccountPolicyStatus>(accountPolicySection["Status"], out var accountPolicyStatus) ? accountPolicyStatus : AccountPolicyStatus.Active,
                    bool.TryParse(accountPolicySection["UserInterfaceProtection"], out var userInterfaceProtection) && userInterfaceProtection,
                    userInterfacePassword,
                    bool.TryParse(accountPolicySection["UninstallProtection"], out var uninstallProtection) && uninstallProtection,
                    uninstallPassword,
                    long.TryParse(accountPolicySection["MonitorableFileMaxSize"], out var monitorableFileMaxSize) ? monitorableFileMaxSize : 0,
                    extensionFilter,
                    bool.TryParse(accountPolicySection["AllowMonitoringCustomization"], out var allowMonitoringCustomization) && allowMonitoringCustomization,
                    bool.TryParse(accountPolicySection["AllowArchiving"], out var allowArchiving) && allowArchiving,
                    bool.TryParse(accountPolicySection["AllowMonitoredFolderAutoArchiving"], out var allowMonitoredFolderAutoArchiving) && allowMonitoredFolderAutoArchiving,
                    bool.TryParse(accountPolicySection["AllowPermanentStop"], out var allowPermanentStop) && allowPermanentStop,
                    bool.TryParse(accountPolicySection["UsePolicyDefinedBandwidths"], out var usePolicyDefinedBandwidths) && usePolicyDefinedBandwidths,
                    accountPolicySection["DownloadBandwidth"].TryJsonDeserialize<Bandwidth>(Logger, $"Global:{nameof(IGlobalConfiguration.AccountPolicy)}:{nameof(IAccountPolicy.DownloadBandwidth)}") ?? IRuntimeInfo.DefaultDownloadBandwidth,
                    accountPolicySection["UploadBandwidth"].TryJsonDeserialize<Bandwidth>(Logger, $"Global:{nameof(IGlobalConfiguration.AccountPolicy)}:{nameof(IAccountPolicy.UploadBandwidth)}") ?? IRuntimeInfo.DefaultUploadBandwidth,
                    accountPolicySection["BandwidthSchedule"].TryJsonDeserialize<BandwidthScheduleItem[]>(Logger, $"Global:{nameof(IGlobalConfiguration.AccountPolicy)}:{nameof(IAccountPolicy.BandwidthSchedule)}"),
                    bool.TryParse(accountPolicySection["AllowEmailBackup"], out var allowEmailBackup) && allowEmailBackup,
                    Enum.TryParse<EmailBackupMethod>(accountPolicySection["EmailBackupMethod"], out var emailBackupMethod) ? emailBackupMethod : default(EmailBackupMethod),
                    TimeSpan.FromHours(int.TryParse(accountPolicySection["EmailBackupFrequency"], out var emailBackupFrequency) ? emailBackupFrequency : 0),
                    bool.TryParse(accountPolicySection["AllowDatabaseBackup"], out var allowDatabaseBackup) && allowDatabaseBackup,
                    bool.TryParse(accountPolicySection["AgentDaemonMode"], out var agentDaemonMode) && agentDaemonMode,
                    accountPolicySection["WorkSchedule"].TryJsonDeserialize<WorkScheduleItem[]>(Logger, $"Global:{nameof(IGlobalConfiguration.AccountPolicy)}:{nameof(IAccountPolicy.WorkSchedule)}"),
                    accountPolicySection["MonitoredFiles"].TryJsonDeserialize<MonitoredFilesBackupSettings>(Logger, $"Global:{nameof(IGlobalConfiguration.AccountPolicy)}:{nameof(IAccountPolicy.MonitoredFiles)}"),
                    ConfigurationSource.Persisted,
                    DateTime.TryParse(accountPolicySection["UpdateDate"], out var accountPolicyUpdateDate) ? accountPolicyUpdateDate : DateTime.MinValue,
                    DateTime.TryParse(accountPolicySection["LastRefreshDate"], out var accountPolicyLastRefreshDate) ? accountPolicyLastRefreshDate : DateTime.Now
                );

                // The folder list is stored as a single JSON string under
                // Global:PolicyFolders:List.
                var policyFolders = Context.ObjectFactory.CreatePolicyFolders( 
                    policyFoldersSection["List"].TryJsonDeserialize<IEnumerable<Interoperability.Domains.DataAccess.Model.Folder>>(Logger, $"Global:{nameof(IGlobalConfiguration.PolicyFolders)}:{nameof(IPolicyFolders.List)}"),
                    ConfigurationSource.Persisted, 
                    DateTime.TryParse(policyFoldersSection["UpdateDate"], out var policyFoldersUpdateDate) ? policyFoldersUpdateDate : DateTime.MinValue,
                    DateTime.TryParse(policyFoldersSection["LastRefreshDate"], out var policyFoldersLastRefreshDate) ? policyFoldersLastRefreshDate : DateTime.Now);

                // Agent and installation features are each one JSON string, read through the same
                // logging JSON reader, with the key path passed for log context.
                var featureList = Context.ObjectFactory.CreateFeatureList(
                    featureListSection["AgentFeatures"].TryJsonDeserialize<IEnumerable<ServiceFeature>>(Logger, $"Global:{nameof(IGlobalConfiguration.FeatureList)}:{nameof(IFeatureList.AgentFeatures)}"),
                    featureListSection["InstallationFeatures"].TryJsonDeserialize<IEnumerable<Interoperability.Domains.Installation.Model.InstallationFeature>>(Logger, $"Global:{nameof(IGlobalConfiguration.FeatureList)}:{nameof(IFeatureList.InstallationFeatures)}"),
                    ConfigurationSource.Persisted, DateTime.TryParse(featureListSection["UpdateDate"], out var featureListUpdateDate) ? featureListUpdateDate : DateTime.MinValue,
                    DateTime.TryParse(featureListSection["LastRefreshDate"], out var featureListLastRefreshDate) ? featureListLastRefreshDate : DateTime.Now);

                // Default minimums for the required settings or getting values from resolved configuration
                var defaultGlobalConfiguration =
                    await GetDefaultGlobalConfigurationAsync(request);

                // License, communication and file system monitoring are stored as one JSON string
                // each directly under Global; if that string is missing or cannot be read, the
                // matching part of the default configuration built above is used.
                var serviceLicense =
                    globalConfigurationSection["ServiceLicense"].TryJsonDeserialize<License>(Logger, $"Global:{nameof(IGlobalConfiguration.ServiceLicense)}") ?? defaultGlobalConfiguration.Data.ServiceLicense;

                // Overriding default global communication settings
                var communication =
                    globalConfigurationSection["Communication"].TryJsonDeserialize<CommunicationServiceConfiguration>(Logger, $"Global:{nameof(IGlobalConfiguration.Communication)}") 
                    ?? defaultGlobalConfiguration.Data.Communication;

                // Falling back to the default monitoring part means its UpdateDate is the
                // DateTime.Now of the default build, not a stored date.
                var fileSystemMonitoring =
                    globalConfigurationSection["FileSystemMonitoring"].TryJsonDeserialize<FileSystemMonitoringConfiguration>(Logger, $"Global:{nameof(IGlobalConfiguration.FileSystemMonitoring)}") 
                    ?? defaultGlobalConfiguration.Data.FileSystemMonitoring;

                // The result is marked Persisted even when some of its parts came from the
                // defaults.
                return Context.ObjectFactory.CreateGlobalConfiguration(
                    globalPolicy,
                    clientPolicy,
                    accountPolicy,
                    policyFolders,
                    featureList,
                    systemSettings,
                    serviceLicense,
                    communication,
                    fileSystemMonitoring,
                    ConfigurationSource.Persisted, 
                    DateTime.TryParse(globalConfigurationSection["UpdateDate"], out var globalUpdateDate) ? globalUpdateDate : DateTime.Now,
                    DateTime.TryParse(globalConfigurationSection["LastRefreshDate"], out var globalLastRefreshDate) ? globalLastRefreshDate : DateTime.Now);
            });
        }

        /// <summary>
        /// Saves the whole global configuration as flattened items under the "Global" prefix. The
        /// ActiveInstallationId guard reads the in-memory root, without a reload, so it compares
        /// against whatever that root currently holds.
        /// </summary>
        public async Task<IServiceResponse<bool>> CreateOrUpdateGlobalConfigurationAsync(IServiceRequest<IGlobalConfiguration> request, bool allowActiveInstallationReset = false)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Unless the caller explicitly allows a reset, never persist
                // ActiveInstallationId=0 over an existing non-zero value. The
                // preserved value is mirrored into the request so both the
                // in-memory and the persisted value stay consistent.
                if (!allowActiveInstallationReset
                    && request.Data.ClientPolicy.ActiveInstallationId == 0
                    && long.TryParse(Configuration["Global:ClientPolicy:ActiveInstallationId"], out var persistedActiveInstallationId)
                    && persistedActiveInstallationId != 0)
                {
                    // The request object itself is changed, so the caller's instance also carries
                    // the preserved id after this call.
                    Logger.LogWarning(
                        "Refusing to persist ActiveInstallationId=0 over existing {PersistedActiveInstallationId} (not an explicit reset); preserving the installation link.",
                        persistedActiveInstallationId);

                    request.Data.ClientPolicy.ActiveInstallationId = persistedActiveInstallationId;
                }

                // SerializeAsConfiguration flattens the object into key/value items prefixed with
                // "Global", the same layout GetGlobalConfigurationAsync reads back.
                var configurationItems =
                    request.Data.SerializeAsConfiguration(5, "Global", Logger)
                        .ToArray();

                // All items go to the provider in one call before any in-memory update, so a
                // failed persist leaves the root unchanged.
                await _configurationProvider.PersistConfigurationItemsAsync(configurationItems);

                // Persiting all the configuration items to the memory as well to keep the configuration data store always up to date
                foreach (var configurationItem in configurationItems) Configuration[configurationItem.Key] = configurationItem.Value;

                // True comes back only after every item has been persisted and mirrored into the
                // root.
                return true;
            }, false, null, true);
        }
        /// <summary>
        /// Deletes the stored item for a type's key; unlike the get and save methods, there is no
        /// constraint on TConfiguration and no Serializable check. The request data is not used,
        /// only its type argument.
        /// </summary>
        public async Task<IServiceResponse<bool>> DeleteConfigurationAsync<TConfiguration>(IServiceRequest<TConfiguration> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                // Builds the same bracketed key as the save path, so it targets the item written
                // by CreateOrUpdateConfigurationAsync for the same type.
                var configurationKey = GenerateConfigurationItemKeyForType(typeof(TConfiguration));

                // The provider's result is returned as the response data; this method does not
                // clear the key from the in-memory root.
                return await _configurationProvider.DeleteConfigurationItemsAsync([configurationKey]);
            }, false, null, true);
        }

        /// <summary>
        /// Builds the storage key for a typed configuration object by upper-casing the type's full
        /// name and wrapping it in square brackets.
        /// </summary>
        private string GenerateConfigurationItemKeyForType(Type type)
        {
            // When FullName is null, a newly generated GUID is used instead, and it differs on
            // every call, so two calls for such a type produce different keys.
            return $"[{type.FullName?.ToUpper() ?? Guid.NewGuid().ToString()}]";
        }
    }
}
