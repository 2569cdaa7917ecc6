/*
 * Stores and retrieves configuration objects in a database-backed configuration, either as one
 * JSON value per type under a key built from the type name, or as the flattened "Global" section
 * tree. Reads go through a lazily built IConfigurationRoot over the database source, after the
 * configuration provider has been reloaded. Writes persist items through the provider first and
 * then copy the same keys into that in-memory root, so this instance sees them at once.
 * GetGlobalConfigurationAsync rebuilds each policy object key by key, falling back to defaults for
 * missing or unparsable values, and takes the license fallback from
 * GetDefaultGlobalConfigurationAsync, which assembles hard-coded defaults.
 */
namespace Sytetor.Backup.Desktop.Configuration.Service;

#region Using Directives

using Autofac;
using Component.ConfigurationProvider;
using Interoperability.Base.Configuration;
using Interoperability.Base.Encapsulation.Service;
using Interoperability.Domains.Application.Model;
using Interoperability.Domains.Common;
using Interoperability.Domains.Common.Filter;
using Interoperability.Domains.Configuration.Context;
using Interoperability.Domains.Configuration.Model;
using Interoperability.Domains.Configuration.Service;
using Interoperability.Domains.Configuration.Model.CommunicationModule;
using Interoperability.Domains.Configuration.Model.FileSystemModule;
using Interoperability.Domains.DataAccess.Model;
using Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Interoperability.Domains.FolderBackup.Model;
using Interoperability.Domains.Installation.Model;
using Interoperability.Domains.Security;
using Interoperability.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IConfigurationProvider = Component.ConfigurationProvider.IConfigurationProvider;

#endregion

/// <summary>
///     A service that provides configuration storage, update and retrieval.
/// </summary>
public class ConfigurationService
  : ServiceBase<IConfigurationContext>, IConfigurationService
{
  #region Public Constructors

  /// <summary>
  ///     A service that provides configuration storage, update and retrieval.
  /// </summary>
  /// <param name="lifetimeScope">Autofac lifetime scope.</param>
  /// <param name="configurationProvider">Database backed JSON configuration provider.</param>
  /// <param name="databaseBackedConfigurationSource">Configuration source connecting to the database.</param>
  /// <param name="jsonSerializerSettings">Configuration serialization settings</param>
  public ConfigurationService(
    ILifetimeScope lifetimeScope,
    IConfigurationProvider configurationProvider,
    IDatabaseBackedConfigurationSource databaseBackedConfigurationSource,
    JsonSerializerSettings jsonSerializerSettings,
    IEncryptionManager encryptionManager)
    : base(lifetimeScope)
  {
    // The provider persists, deletes and reloads items, while the separate source is only used to
    // build the lazily created configuration root in Configuration.
    _configurationProvider = configurationProvider;
    _databaseBackedConfigurationSource = databaseBackedConfigurationSource;
    // These settings are only used when deserializing single typed configuration values in
    // GetConfigurationAsync.
    _jsonSerializerSettings = jsonSerializerSettings;
    // Used only to decrypt the two account policy passwords read in GetGlobalConfigurationAsync.
    _encryptionManager = encryptionManager;
  }

  /// <summary>
  ///     Configuration context.
  /// </summary>
  private IConfigurationRoot? _configuration;

  /// <summary>
  ///     Configuration context.
  /// </summary>
  /// <value>
  ///     A new object or created.
  /// </value>
  private IConfigurationRoot Configuration
  {
    // The root is built on the first access and then cached in _configuration, so every later read
    // and in-memory write in this class goes to that same root instance.
    get => _configuration ??= new ConfigurationBuilder()
      .Add(_databaseBackedConfigurationSource)
      .Build();
    // Assigning a non-null root replaces the cached one. Assigning null makes the next get build a
    // fresh root from the database source.
    set => _configuration = value;
  }
  #endregion

  #region Implementation of IConfigurationService

  /// <summary>
  ///     Gets the configuration by its type.
  ///     <para>Type must be <see cref="SerializableAttribute" />.</para>
  /// </summary>
  /// <returns>
  ///     <c>True</c> if configuration exists. <c>Otherwise</c> returns error.
  /// </returns>
  /// <param name="request">Service request.</param>
  /// <typeparam name="TConfiguration">
  ///     Configuration type to get the configuration object. Type must inherit from
  ///     <see cref="ConfigurationObject" />.
  /// </typeparam>
  public async Task<IServiceResponse<TConfiguration?>> GetConfigurationAsync<TConfiguration>(IServiceRequest request)
    where TConfiguration : ConfigurationObject =>
    await TryServiceResponseAsync(
      async () =>
      {
        // SerializableAttribute is not inherited, so each concrete ConfigurationObject subtype
        // must carry it itself. Otherwise the lambda throws and the caller gets an error response
        // instead of a value.
        if (!typeof(TConfiguration).IsSerializable)
          throw Context.MessageFactory.CreateComponentException(
            this,
            "Configuration type not supported!");

        // The reload is awaited before the key is looked up, so any refresh the provider performs
        // is complete before the value is read.
        await _configurationProvider.Reload();

        // For a type whose full name is "A.B.MyConfig" this yields "[A.B.MYCONFIG]". The key
        // contains no colon, so it is a single top-level key rather than a section path.
        var configurationItemKey = GenerateConfigurationItemKeyForType(typeof(TConfiguration));
        // The indexer returns null when the key is absent. Configuration keys are
        // case-insensitive, so the upper-cased key matches however the stored key is cased.
        var jsonConfigurationValue = Configuration[configurationItemKey];

        // A missing key gives default, which is null for this reference type, so "not stored"
        // comes back as a successful response with null data rather than as an error.
        return jsonConfigurationValue == null
          ? default
          : JsonConvert.DeserializeObject<TConfiguration>(jsonConfigurationValue, _jsonSerializerSettings);
      });

  /// <summary>
  ///     Creates or updates a configuration object based on its type.
  ///     <para>Type must be <see cref="SerializableAttribute" />.</para>
  /// </summary>
  /// <param name="request">Service request.</param>
  /// <typeparam name="TConfiguration">Serializable configuration type.</typeparam>
  /// <returns>
  ///     <c>True</c> configuration object could get creted or updated. <c>Otherwise</c> returns error.
  /// </returns>
  public async Task<IServiceResponse<bool>> CreateOrUpdateConfigurationAsync<TConfiguration>(
    IServiceRequest<TConfiguration> request)
    where TConfiguration : ConfigurationObject =>
    await TryServiceResponseAsync(
      async () =>
      {
        // Uses the same serializability rule as GetConfigurationAsync, so only types that can be
        // read back can be written.
        if (!typeof(TConfiguration).IsSerializable)
          throw Context.MessageFactory.CreateComponentException(
            this,
            "Configuration type not supported!");

        // Produces the same bracketed, upper-cased key that GetConfigurationAsync and
        // DeleteConfigurationAsync build, so all three operate on one item per type.
        var configurationItemKey = GenerateConfigurationItemKeyForType(typeof(TConfiguration));
        // The whole object is stored as a single unindented JSON string under one key, not as a
        // section tree like the global configuration.
        var  configurationValue  = request.Data.JsonSerialize(Formatting.None);

        // Persisting comes before the in-memory update. If the provider throws, the cached root
        // keeps its old value and the caller receives an error.
        await _configurationProvider.PersistConfigurationItemsAsync(
          new[]
          {
            new ConfigurationItem
            {
              // Every item written here is marked valid and carries an empty description.
              Key         = configurationItemKey,
              Value       = configurationValue,
              IsValid     = true,
              Description = string.Empty
            }
          });

        // Writes the same value into the cached root, so a later read in this instance sees it
        // without rebuilding the configuration.
        Configuration[configurationItemKey] = configurationValue;

        // Reaching this line means both the persist and the in-memory update succeeded.
        return true;
      },
      persistsChange: true);

  /// <summary>
  ///     Gets the default global configuration from installation files.
  /// </summary>
  /// <param name="request">Service request.</param>
  /// <returns>
  ///     A default global configuration object.
  /// </returns>
  public Task<IServiceResponse<IGlobalConfiguration?>>
    GetDefaultGlobalConfigurationAsync(IServiceRequest request)
  {
    // One shared value, DateTime.MinValue, is used as the last refresh date of every default
    // object, so all defaults look equally stale.
    var commonDefaultLastRefreshDateOfConfigurationObjects = DateTime.MinValue;

    // The builder runs synchronously inside TryServiceResponse, and AsTaskResult wraps the
    // response in a completed task to fit the async interface.
    return TryServiceResponse<IGlobalConfiguration>(() =>
        {
          // The positional arguments follow the order read back in GetGlobalConfigurationAsync:
          // email file extensions, initialization retry count, status refresh interval, deep
          // refresh interval, workspace path, source, update date and last refresh date.
          var globalPolicy = Context.ObjectFactory.CreateGlobalPolicy(
            new[]
            {
              "pst"
            },
            5,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromMinutes(5),
            Context.Runtime.WorkspacePath,
            ConfigurationSource.Default,
            DateTime.Now,
            commonDefaultLastRefreshDateOfConfigurationObjects);

          // The database directory is derived from the global policy's workspace path, so
          // globalPolicy must be created first. Bandwidths are converted from the runtime
          // defaults, and the instant-backup filter starts in Denied mode with no extensions.
          var clientPolicy = Context.ObjectFactory.CreateClientPolicy(
            Context.Runtime.Configuration.DefaultLanguageCode,
            IRuntimeInfo.DefaultDownloadBandwidth.ConvertTo(),
            IRuntimeInfo.DefaultUploadBandwidth.ConvertTo(),
            0,
            true,
            Path.Join(globalPolicy.WorkspacePath, "Database"),
            10485760L,
            DateTime.MinValue,
            false,
            false,
            MonitoredFilesBackupMode.Auto,
            TimeSpan.FromMinutes(5),
            Array.Empty<TimeSpan>(),
            null,
            Context.ObjectFactory.CreateExtensionFilter(
              "Monitored Files Instant Backup Extension Filter",
              Interoperability.Base.Filter.FilterMode.Denied,
              Array.Empty<string>()),
            false,
            ConfigurationSource.Default,
            DateTime.Now,
            commonDefaultLastRefreshDateOfConfigurationObjects);

          // The literals line up with the stored keys parsed in GetGlobalConfigurationAsync, from
          // macos_limit through pause_days. Unlike some sibling objects, the update date here is
          // DateTime.MinValue rather than DateTime.Now.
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
            21474836480L,
            TimeSpan.FromDays(60),
            ConfigurationSource.Default,
            DateTime.MinValue,
            commonDefaultLastRefreshDateOfConfigurationObjects);

          // The default account policy is built with an Allowed-mode extension filter holding five
          // extensions, empty protection passwords, the runtime default bandwidths and the
          // schedules defined below.
          var accountPolicy =
            Context.ObjectFactory.CreateAccountPolicy(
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
              10485760L,
              Context.ObjectFactory.CreateExtensionFilter(
                "Default Policy Extension Filter",
                Interoperability.Base.Filter.FilterMode.Allowed,
                new[]
                {
                  ".~doc",
                  ".~docx",
                  ".tmp",
                  ".exe",
                  ".dll"
                }),
              true,
              true,
              true,
              true,
              true,
              IRuntimeInfo.DefaultDownloadBandwidth,
              IRuntimeInfo.DefaultUploadBandwidth,
              new[]
              {
                new BandwidthScheduleItem
                {
                  // A single item from zero ticks to 24 hours covers the whole day, so the default
                  // bandwidths apply around the clock.
                  From              = TimeSpan.FromTicks(0),
                  To                = TimeSpan.FromHours(24),
                  DownloadBandwidth = IRuntimeInfo.DefaultDownloadBandwidth,
                  UploadBandwidth   = IRuntimeInfo.DefaultUploadBandwidth
                }
              },
              true,
              EmailBackupMethod.InputConnection,
              TimeSpan.FromDays(10),
              true,
              false,
              new[]
              {
                new WorkScheduleItem
                {
                  // One Active item spanning 0 to 24 hours makes the default work schedule active
                  // all day.
                  From = TimeSpan.FromTicks(0),
                  To   = TimeSpan.FromHours(24),
                  Mode = RunningMode.Active
                }
              },
              new MonitoredFilesBackupSettings
              {
                BackupMode   = MonitoredFilesBackupMode.Auto,
                BackupPeriod = TimeSpan.FromMinutes(5)
              },
              ConfigurationSource.Default,
              DateTime.MinValue,
              commonDefaultLastRefreshDateOfConfigurationObjects);

          // The default feature list enables no agent or installation features.
          var featureList = new FeatureList
          {
            AgentFeatures        = Array.Empty<ServiceFeature>(),
            InstallationFeatures = Array.Empty<InstallationFeature>(),
            UpdateDate           = DateTime.MinValue,
            LastRefreshDate      = commonDefaultLastRefreshDateOfConfigurationObjects
          };

          // The default license holds no license items and reports HasLicense as false.
          // GetGlobalConfigurationAsync uses this object as the fallback when no ServiceLicense
          // value is stored.
          var license = new License
          {
            Features   = null,
            Source     = ConfigurationSource.Default,
            Licenses   = Array.Empty<LicenseItem>(),
            UpdateDate = DateTime.MinValue,
            BucketExpireDate = DateTime.MinValue,
            BucketStatus        = BucketStatus.Normal,
            HasLicense          = false,
            LastRefreshDate = commonDefaultLastRefreshDateOfConfigurationObjects
          };

          // The default policy folder list is empty.
          var policyFolders = new PolicyFolders
          {
            List            = Array.Empty<Folder>(),
            Source          = ConfigurationSource.Default,
            UpdateDate      = DateTime.MinValue,
            LastRefreshDate = commonDefaultLastRefreshDateOfConfigurationObjects
          };

          // The communication configuration is built from a base URL followed by relative segment
          // strings, passed positionally to the factory.
          var communicationSettings =
            Context.ObjectFactory?.CreateCommunicationServiceConfiguration(
              "http://203.0.113.10:105/product/v1/",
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
              "licenses",
              ConfigurationSource.Default,
              DateTime.Now,
              commonDefaultLastRefreshDateOfConfigurationObjects);

          // The five change types are combined with bitwise OR into one flags value, so monitoring
          // reports creations, changes, deletions, renames and actions together.
          var fileSystemMonitoringSettings =
            Context.ObjectFactory.CreateFileSystemMonitoringConfiguration(
              FileSystemChangeTypes.Created
              | FileSystemChangeTypes.Changed
              | FileSystemChangeTypes.Deleted
              | FileSystemChangeTypes.Renamed
              | FileSystemChangeTypes.Action,
              true,
              null,
              null,
              null,
              null,
              true,
              TimeSpan.FromSeconds(3),
              ConfigurationSource.Default,
              DateTime.Now,
              commonDefaultLastRefreshDateOfConfigurationObjects);

          // All parts are combined into one global configuration marked as coming from the Default
          // source.
          return Context.ObjectFactory.CreateGlobalConfiguration(
            globalPolicy,
            clientPolicy,
            accountPolicy,
            policyFolders,
            featureList,
            systemSettings,
            license,
            communicationSettings,
            fileSystemMonitoringSettings,
            ConfigurationSource.Default,
            DateTime.Now,
            commonDefaultLastRefreshDateOfConfigurationObjects);
        },
        null)
      .AsTaskResult();
  }

  /// <summary>
  ///     Gets the global configuration from the database.
  /// </summary>
  /// <param name="request">Service request.</param>
  /// <returns>
  ///     An existing configuration, or <c>null</c> if none is stored.
  /// </returns>
  public async Task<IServiceResponse<IGlobalConfiguration?>> GetGlobalConfigurationAsync(
    IServiceRequest request) =>
    await TryServiceResponseAsync(
      async () =>
      {
        // The reload finishes before the Global section is inspected, so the existence check and
        // all reads below see the same refreshed state.
        await _configurationProvider.Reload();

        // Exists is true when the section has a value or any child key. Without one, the method
        // returns a successful null instead of defaults. Every indexer read below yields null for
        // a missing key, and TryParse fails on null, so the fallback after the colon is used.
        // Booleans combine TryParse with its result using &: "True" gives true & true, which is
        // true, while "yes" or a missing key gives false & false, which is false.
        if (!Configuration.GetSection("Global").Exists())
          return null;

        // Get the Global section
        var globalConfigurationSection = Configuration.GetSection("Global");

        // Get the Global Policy section
        var globalPolicySection = globalConfigurationSection
          .GetSection("GlobalPolicy");

        // Get the Client Policy section
        var clientPolicySection = globalConfigurationSection
          .GetSection("ClientPolicy");

        // Get the Account Policy section
        var accountPolicySection = globalConfigurationSection
          .GetSection("AccountPolicy");

        // Get the Account Policy's extension filter section
        var accountPolicyExtensionFilterSection = accountPolicySection
          .GetSection("ExtensionFilter");

        // Get the Policy Folders section
        var policyFoldersSection = globalConfigurationSection
          .GetSection("PolicyFolders");

        // Get the Feature List section
        var featureListSection = globalConfigurationSection
          .GetSection("FeatureList");

        // Get the System Settings section
        var systemSettingsSection = globalConfigurationSection
          .GetSection("SystemSettings");

        // Create a global policy object
        var globalPolicy = Context.ObjectFactory.CreateGlobalPolicy(
          globalPolicySection["EmailFileExtensions"]?.Split(';') ?? Array.Empty<string>(),
          int.TryParse(globalPolicySection["OnInitializationErrorRetryCount"],
            out var result0)
            ? result0
            : 0,
          TimeSpan.TryParse(globalPolicySection["ApplicationStatusRefreshInterval"],
            out var result1)
            ? result1
            : TimeSpan.FromSeconds(10),
          TimeSpan.TryParse(globalPolicySection["ApplicationStatusDeepRefreshInterval"],
            out var result2)
            ? result2
            : TimeSpan.FromMinutes(5),
          globalPolicySection["WorkspacePath"],
          ConfigurationSource.Local,
          DateTime.TryParse(globalPolicySection["UpdateDate"],
            out var result3)
            ? result3
            : DateTime.Now,
          DateTime.TryParse(globalPolicySection["LastRefreshDate"],
            out var result4)
            ? result4
            : DateTime.Now);

        // Create a client policy object
        var clientPolicy = Context.ObjectFactory.CreateClientPolicy(
          clientPolicySection["LanguageCode"],
          clientPolicySection["DownloadBandwidth"]
            ?.JsonDeserialize<Bandwidth>()
          ?? IRuntimeInfo.DefaultDownloadBandwidth.ConvertTo(),
          clientPolicySection["UploadBandwidth"]
            ?.JsonDeserialize<Bandwidth>()
          ?? IRuntimeInfo.DefaultUploadBandwidth.ConvertTo(),
          long.TryParse(clientPolicySection["ActiveInstallationId"],
            out var result5)
            ? result5
            : 0,
          bool.TryParse(clientPolicySection["AllowEmailBackupIntervention"],
                  out var result6)
                & result6,
          clientPolicySection["SqlBackupDirectoryPath"],
          long.TryParse(clientPolicySection["MinFreeSpaceForDatabaseBackup"],
            out var result7)
            ? result7
            : 0,
          DateTime.TryParse(clientPolicySection["UsernameChangeDate"],
            out var result8)
            ? result8
            : DateTime.MinValue,
          bool.TryParse(clientPolicySection["ShellExtensionsEnabled"],
                  out var result9)
                & result9,
          bool.TryParse(clientPolicySection["AnotherInstallationDetected"],
                  out var result10)
                & result10,
          Enum.TryParse(
                  clientPolicySection["MonitoredFilesBackupMode"],
                  out MonitoredFilesBackupMode
                    result11)
                ? result11
                : MonitoredFilesBackupMode.Auto,
          TimeSpan.TryParse(clientPolicySection["MonitoredFilesBackupPeriod"],
            out var result12)
            ? result12
            : TimeSpan.FromMinutes(5),
          string.IsNullOrWhiteSpace(clientPolicySection["MonitoredFilesBackupSchedule"])
            ? Array.Empty<TimeSpan>()
            : clientPolicySection["MonitoredFilesBackupSchedule"]
              ?.JsonDeserialize<TimeSpan[]>(),
          clientPolicySection["MonitoredFilesBackupScheduleDays"]
            ?.JsonDeserialize<DayOfWeek[]>(),
          string.IsNullOrWhiteSpace(clientPolicySection["MonitoredFilesInstantBackupExtensionsFilter"])
            ? Context.ObjectFactory.CreateExtensionFilter(
              "Monitored Files Instant Backup Extension Filter",
              Interoperability.Base.Filter.FilterMode.Denied,
              Array.Empty<string>())
            : clientPolicySection["MonitoredFilesInstantBackupExtensionsFilter"]
              .JsonDeserialize<ExtensionFilter>(),
          bool.TryParse(clientPolicySection["OverrideOrganizationalBackupModeSettings"],
                  out var result13)
                & result13,
          ConfigurationSource.Local,
          DateTime.TryParse(clientPolicySection["UpdateDate"],
            out var result14)
            ? result14
            : DateTime.Now,
          DateTime.TryParse(clientPolicySection["LastRefreshDate"],
            out var result15)
            ? result15
            : DateTime.Now);

        // System settings present in the service
        var systemSettings = Context.ObjectFactory.CreateSystemSettings(
          int.TryParse(systemSettingsSection["macos_limit"],
            out var result16)
            ? result16
            : 0,
          int.TryParse(systemSettingsSection["linux_limit"],
            out var result17)
            ? result17
            : 0,
          int.TryParse(systemSettingsSection["windows_limit"],
            out var result18)
            ? result18
            : 0,
          long.TryParse(systemSettingsSection["remaining_quota_limit_for_notification"],
            out var result19)
            ? result19
            : 0,
          systemSettingsSection["installation_version"],
          Enum.TryParse(systemSettingsSection["log_level"],
              out LogLevel
                result21)
            ? result21
            : LogLevel.Warning,
          TimeSpan.TryParse(systemSettingsSection["alert_stand_by_time_after_connection_error"],
            out var result22)
            ? result22
            : TimeSpan.MinValue,
          long.TryParse(systemSettingsSection["storage_exceed_limit"],
            out var result23)
            ? result23
            : 0L,
          TimeSpan.TryParse(systemSettingsSection["heart_beat_period"],
            out var result24)
            ? result24
            : TimeSpan.MinValue,
          int.TryParse(systemSettingsSection["max_version_count"],
            out var result25)
            ? result25
            : 0,
          long.TryParse(systemSettingsSection["max_file_length"],
            out var result26)
            ? result26
            : 0L,
          TimeSpan.TryParse(systemSettingsSection["pause_days"],
            out var result27)
            ? result27
            : TimeSpan.MinValue,
          ConfigurationSource.Local,
          DateTime.TryParse(systemSettingsSection["UpdateDate"],
            out var result28)
            ? result28
            : DateTime.MinValue,
          DateTime.TryParse(systemSettingsSection["LastRefreshDate"],
            out var result29)
            ? result29
            : DateTime.Now);

        // The extension list is stored as one semicolon-separated string. If "Value" is absent,
        // an empty list is used.
        var accountPolicyMonitorableFilesExtensionFilter =
          Context.ObjectFactory.CreateExtensionFilter(
            accountPolicyExtensionFilterSection["Name"],
            Enum.TryParse(accountPolicyExtensionFilterSection["Mode"],
                out Interoperability.Base.Filter.FilterMode
                  result20)
              ? result20
              : Interoperability.Base.Filter.FilterMode.Allowed,
            accountPolicyExtensionFilterSection["Value"]?.Split(';') ?? Array.Empty<string>());

        // The password is stored encrypted. If it is empty, if no key is present or if decryption
        // throws, the stored string is passed on to the account policy unchanged.
        var userInterfacePassword = accountPolicySection["UserInterfacePassword"];

        // Failures are caught and only logged, so a bad password value never prevents the rest of
        // the global configuration from loading.
        try
        {
          // Empty or whitespace values are passed on as they are, without any decryption attempt.
          if (!string.IsNullOrWhiteSpace(userInterfacePassword))
          {
            // Without an encryption key the manager cannot decrypt, so the check runs first and
            // only a warning is logged.
            if (!Context.Runtime.HasEncryptionKey)
            {
              Logger.LogWarning("Configuration item 'Global:AccountPolicy:ProtectionPassword' is not decrypted. " +
                                "Encryption manager is not ready! Unable to decrypt the security critical value!");
            }
            else
            {
              // Only a successful decryption replaces the encrypted value. If it throws, the
              // variable keeps the stored string.
              userInterfacePassword = await _encryptionManager.DecryptDataAsync(userInterfacePassword);
            }
          }
        }
        catch (Exception exception)
        {
          // Only the exception message is logged. The exception is not rethrown.
          Logger.LogWarning(
            "Couldn't decrypt the 'User Interface Password' data in the Account Policy! '{Message}'",
            exception.Message);
        }

        // Handled exactly like the user interface password: decrypted only when non-blank and a
        // key exists, and left as stored otherwise.
        var uninstallPassword = accountPolicySection["UninstallPassword"];

        // A decryption failure here is logged and swallowed, so loading continues.
        try
        {
          // Blank values skip decryption and reach the account policy unchanged.
          if (!string.IsNullOrWhiteSpace(uninstallPassword))
          {
            // The runtime's key flag is checked before each decryption attempt.
            if (!Context.Runtime.HasEncryptionKey)
            {
              // The value stays encrypted, and only a warning records that it could not be
              // decrypted.
              Logger.LogWarning("Configuration item 'Global:AccountPolicy:UninstallPassword' is not decrypted. " +
                                "Encryption manager is not ready! Unable to decrypt the security critical value!");
            }
            else
            {
              // The decrypted plain value replaces the stored one only when this call succeeds.
              uninstallPassword = await _encryptionManager.DecryptDataAsync(uninstallPassword);
            }
          }
        }
        catch (Exception exception)
        {
          // As above, the failure is logged with its message and loading continues with the stored
          // value.
          Logger.LogWarning(
            "Couldn't decrypt the 'Uninstall Password' data in the Account Policy! '{Message}'",
            exception.Message);
        }

        // Create the account policy object
        var accountPolicy = Context.ObjectFactory.CreateAccountPolicy(
          long.TryParse(accountPolicySection["CloudId"], out var result30) ? result30 : 0,
          accountPolicySection["Name"],
          accountPolicySection["Description"],
          bool.TryParse(accountPolicySection["IsDefault"],
                  out var result31)
                & result31,
          bool.TryParse(accountPolicySection["IsGlobal"],
                  out var result32)
                & result32,
          Enum.TryParse(accountPolicySection["Status"],
              out AccountPolicyStatus result33)
            ? result33
            : AccountPolicyStatus.Active,
          bool.TryParse(accountPolicySection["UserInterfaceProtection"],
                  out var result34)
                & result34,
          userInterfacePassword,
          bool.TryParse(accountPolicySection["UninstallProtection"],
                  out var result35)
                & result35,
          uninstallPassword,
          long.TryParse(accountPolicySection["MonitorableFileMaxSize"],
            out var result36)
            ? result36
            : 0L,
          accountPolicyMonitorableFilesExtensionFilter,
          bool.TryParse(accountPolicySection["AllowMonitoringCustomization"],
                  out var result37)
                & result37,
          bool.TryParse(accountPolicySection["AllowArchiving"],
                  out var result38)
                & result38,
          bool.TryParse(accountPolicySection["AllowMonitoredFolderAutoArchiving"],
                  out var result39)
                & result39,
          bool.TryParse(accountPolicySection["AllowPermanentStop"],
                  out var result40)
                & result40,
          bool.TryParse(accountPolicySection["UsePolicyDefinedBandwidths"],
                  out var result41)
                & result41,
          accountPolicySection["DownloadBandwidth"]
            ?.JsonDeserialize<Bandwidth>(),
          accountPolicySection["UploadBandwidth"]
            ?.JsonDeserialize<Bandwidth>(),
          accountPolicySection["BandwidthSchedule"]
            .JsonDeserialize<BandwidthScheduleItem[]>(),
          bool.TryParse(accountPolicySection["AllowEmailBackup"],
                  out var result42)
                & result42,
          Enum.TryParse(accountPolicySection["EmailBackupMethod"],
            out EmailBackupMethod result43)
            ? result43
            : default,
          TimeSpan.FromHours(int.TryParse(accountPolicySection["EmailBackupFrequency"],
            out var result44)
            ? result44
            : 0),
          bool.TryParse(accountPolicySection["AllowDatabaseBackup"],
                  out var result45)
                & result45,
          bool.TryParse(accountPolicySection["AgentDaemonMode"],
                  out var result46)
                & result46,
          accountPolicySection["WorkSchedule"]
            .JsonDeserialize<WorkScheduleItem[]>(),
          accountPolicySection["MonitoredFiles"]
            .JsonDeserialize<MonitoredFilesBackupSettings>(),
          ConfigurationSource.Local,
          DateTime.TryParse(accountPolicySection["UpdateDate"],
            out var result47)
            ? result47
            : DateTime.MinValue,
          DateTime.TryParse(accountPolicySection["LastRefreshDate"],
            out var result48)
            ? result48
            : DateTime.Now);

        // Create the policy folders
        var policyFolders = Context.ObjectFactory.CreatePolicyFolders(
          policyFoldersSection["List"]
            .JsonDeserialize<IEnumerable<Folder>>(),
          ConfigurationSource.Local,
          DateTime.TryParse(policyFoldersSection["UpdateDate"],
            out var result49)
            ? result49
            : DateTime.MinValue,
          DateTime.TryParse(policyFoldersSection["LastRefreshDate"],
            out var result50)
            ? result50
            : DateTime.Now);

        // Create the feature list
        var featureList = Context.ObjectFactory.CreateFeatureList(
          featureListSection["AgentFeatures"]
            .JsonDeserialize<IEnumerable<ServiceFeature>>(),
          featureListSection["InstallationFeatures"]
            .JsonDeserialize<IEnumerable<InstallationFeature>>(),
          ConfigurationSource.Local,
          DateTime.TryParse(featureListSection["UpdateDate"], out var result51)
            ? result51
            : DateTime.MinValue,
          DateTime.TryParse(featureListSection["LastRefreshDate"], out var result52)
            ? result52
            : DateTime.Now);

        // The defaults are built here only for their license, which backs up a missing
        // ServiceLicense value. Note that EmailBackupFrequency above is stored as whole hours, so
        // "24" becomes a one-day TimeSpan.
        var serviceResponse = await GetDefaultGlobalConfigurationAsync(request);

        // When the stored JSON yields no license, the default license is used. That default has no
        // items and HasLicense set to false.
        var serviceLicense = globalConfigurationSection["ServiceLicense"].JsonDeserialize<License>()
                             ?? serviceResponse.Data.ServiceLicense;

        // The communication settings are read as one JSON value, not as a section tree, and no
        // default is substituted here.
        var communicationSettings = globalConfigurationSection["Communication"]
          .JsonDeserialize<CommunicationServiceConfiguration>();

        // File system monitoring settings are likewise one JSON value, used as deserialized.
        var fileSystemMonitoringSettings = globalConfigurationSection["FileSystemMonitoring"]
          .JsonDeserialize<FileSystemMonitoringConfiguration>();

        // The assembled configuration is marked Local. Its dates fall back to DateTime.Now when
        // the stored values are missing or cannot be parsed.
        return Context.ObjectFactory.CreateGlobalConfiguration(
          globalPolicy,
          clientPolicy,
          accountPolicy,
          policyFolders,
          featureList,
          systemSettings,
          serviceLicense,
          communicationSettings,
          fileSystemMonitoringSettings,
          ConfigurationSource.Local,
          DateTime.TryParse(globalConfigurationSection["UpdateDate"], out var result53)
            ? result53
            : DateTime.Now,
          DateTime.TryParse(globalConfigurationSection["LastRefreshDate"], out var result54)
            ? result54
            : DateTime.Now);
      },
      null);

  /// <summary>
  ///     Creates or updates the global configuration with the latest policies and settings.
  /// </summary>
  /// <param name="request"></param>
  /// <returns>
  ///     <c>True</c> if operation completed successfully. <c>Otherwise</c> returns error.
  /// </returns>
  public async Task<IServiceResponse<bool>> CreateOrUpdateGlobalConfigurationAsync(
    IServiceRequest<IGlobalConfiguration> request) =>
    await TryServiceResponseAsync(async () =>
      {
        // The configuration is flattened into key/value items rooted at "Global", the same section
        // GetGlobalConfigurationAsync reads back. The items are materialized once so the same set
        // is persisted and mirrored.
        var configurationItems = request.Data
          .SerializeAsConfiguration(5, "Global", Logger)
          .ToArray();

        // All items are persisted in one call before any in-memory change. A failure leaves the
        // cached root untouched and produces an error response.
        await _configurationProvider.PersistConfigurationItemsAsync(configurationItems);

        // Each persisted key is copied into the cached root, so a following read in this instance
        // sees the new values.
        foreach (var configurationItem in configurationItems)
        {
          // Keys keep their section paths, so the values land under the Global subsections that
          // the reader walks.
          Configuration[configurationItem.Key] = configurationItem.Value;
        }

        // True is returned only after both the persist and the in-memory mirroring have completed.
        return true;
      },
      persistsChange: true);

  /// <summary>
  ///     Deletes all configuration items that is configured in configuration object.
  /// </summary>
  /// <param name="request"></param>
  /// <typeparam name="TConfiguration">The configuration object type based on <see cref="ConfigurationObject"/>.</typeparam>
  /// <returns>
  ///     <c>True</c> configuration object could get removed. <c>Otherwise</c> returns error.
  /// </returns>
  public async Task<IServiceResponse<bool>> DeleteConfigurationAsync<TConfiguration>(
    IServiceRequest<TConfiguration> request) =>
    await TryServiceResponseAsync(
      async () => await _configurationProvider.DeleteConfigurationItemsAsync(
        new[]
        {
          GenerateConfigurationItemKeyForType(typeof(TConfiguration))
        }), persistsChange: true);

  #endregion

  /// <summary>
  /// Wraps the upper-cased full type name in brackets. A type whose FullName is null gets a new
  /// GUID instead, so such a type receives a different key on every call.
  /// </summary>
  private string GenerateConfigurationItemKeyForType(Type type) => "[" + (type.FullName?.ToUpper()
                                                                          ?? Guid.NewGuid().ToString()) + "]";

  #region Private Fields
  /// <summary>
  /// Used for reloading, persisting and deleting items, and referenced by every public operation.
  /// </summary>
  private readonly IConfigurationProvider _configurationProvider;
  /// <summary>
  /// Consumed only when Configuration builds its cached root for the first time.
  /// </summary>
  private readonly IDatabaseBackedConfigurationSource _databaseBackedConfigurationSource;
  /// <summary>
  /// Applied only to JSON deserialization of single typed configuration values.
  /// </summary>
  private readonly JsonSerializerSettings _jsonSerializerSettings;
  /// <summary>
  /// Called only after Context.Runtime reports that an encryption key is available.
  /// </summary>
  private readonly IEncryptionManager _encryptionManager;
  #endregion
}
