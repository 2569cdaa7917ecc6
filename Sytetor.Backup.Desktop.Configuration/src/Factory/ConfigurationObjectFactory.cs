/*
 * Turns loose values into configuration model objects, one create method per model, each returning
 * a new instance built by an object initializer. The methods do no validation and compute nothing,
 * apart from one derived id in CreateAccountPolicy; values go into the properties as passed. Every
 * method except CreateConfigurationItem also takes a source and two timestamps, so callers must
 * supply the update and refresh dates themselves. CreateGlobalConfiguration assembles the results
 * of several other methods into one object.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.TaskSchedulingModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Configuration.Factory
{
    public class ConfigurationObjectFactory : ObjectFactory, IConfigurationObjectFactory
    {
        /// <summary>
        /// The type is qualified because, inside this namespace, the simple name Configuration
        /// resolves first to the enclosing Sytetor.Backup.Desktop.Configuration namespace, before
        /// the imported DataAccess model type is considered.
        /// </summary>
        public Interoperability.Domains.DataAccess.Model.Configuration CreateConfigurationItem(string key, string value, string dataTypeName)
        {
            // Builds a key/value row in which the value is kept as text and dataTypeName records
            // its type; nothing checks that the value parses as that type.
            return new Interoperability.Domains.DataAccess.Model.Configuration() { Key = key, Value = value, DataType = dataTypeName };
        }

        /// <summary>
        /// Composes the policy, settings, feature, license, communication and file-system
        /// monitoring parts into one global configuration; its own source and dates are separate
        /// from those carried by each part.
        /// </summary>
        public IGlobalConfiguration CreateGlobalConfiguration(IGlobalPolicy globalPolicy, IClientPolicy clientPolicy, IAccountPolicy accountPolicy, IPolicyFolders policyFolders, IFeatureList featureList, ISystemSettings systemSettings, License license, CommunicationServiceConfiguration communicationConfiguration, FileSystemMonitoringConfiguration fileSystemMonitoringConfiguration, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            // The license argument is stored in ServiceLicense and communicationConfiguration in
            // Communication; null parts are accepted and stored as null.
            return new Interoperability.Domains.Configuration.Model.GlobalConfiguration()
            {
                GlobalPolicy = globalPolicy,
                ClientPolicy = clientPolicy,
                SystemSettings = systemSettings,
                AccountPolicy = accountPolicy,
                PolicyFolders = policyFolders,
                FeatureList = featureList,
                ServiceLicense = license,
                Communication = communicationConfiguration,
                FileSystemMonitoring = fileSystemMonitoringConfiguration,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Builds the global policy from the arguments as given; for example, a retry count of 0 or
        /// a zero refresh interval is stored without any check.
        /// </summary>
        public IGlobalPolicy CreateGlobalPolicy(string[] emailFileExtensions, int onInitializationErrorRetryCount, TimeSpan applicationStatusRefreshInterval, TimeSpan applicationStatusDeepRefreshInterval, string workspacePath, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            return new Interoperability.Domains.Configuration.Model.GlobalPolicy()
            {
                EmailFileExtensions = emailFileExtensions,
                OnInitializationErrorRetryCount = onInitializationErrorRetryCount,
                ApplicationStatusRefreshInterval = applicationStatusRefreshInterval,
                ApplicationStatusDeepRefreshInterval = applicationStatusDeepRefreshInterval,
                WorkspacePath = workspacePath,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Builds the per-client policy, including the bandwidth limits and the monitored-file
        /// backup mode, period, schedule times and schedule days.
        /// </summary>
        public IClientPolicy CreateClientPolicy(string languageCode, Bandwidth downloadBandwidth, Bandwidth uploadBandwidth, long activeInstallationId, bool autoEmailBackupEnabled, string sqlBackupDirectoryPath, long minFreeSpaceForDatabaseBackup, DateTime usernameChangeDate, bool shellExtensionsEnabled, bool anotherInstallationDetected, MonitoredFilesBackupMode monitoredFilesBackupMode, TimeSpan monitoredFilesBackupPeriod, TimeSpan[] monitoredFilesBackupSchedule, DayOfWeek[] monitoredFilesBackupScheduleDays, IExtensionFilter monitoredFilesInstantBackupExtensionsFilter, bool overrideOrganizationalBackupModeSettings, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            // The autoEmailBackupEnabled argument is stored in AllowEmailBackupIntervention; the
            // schedule times and schedule days are separate arrays, and nothing here checks their
            // lengths against each other.
            return new Interoperability.Domains.Configuration.Model.ClientPolicy()
            {
                LanguageCode = languageCode,
                DownloadBandwidth = downloadBandwidth,
                UploadBandwidth = uploadBandwidth,
                ActiveInstallationId = activeInstallationId,
                AllowEmailBackupIntervention = autoEmailBackupEnabled,
                SqlBackupDirectoryPath = sqlBackupDirectoryPath,
                MinFreeSpaceForDatabaseBackup = minFreeSpaceForDatabaseBackup,
                UsernameChangeDate = usernameChangeDate,
                ShellExtensionsEnabled = shellExtensionsEnabled,
                AnotherInstallationDetected = anotherInstallationDetected,
                MonitoredFilesBackupMode = monitoredFilesBackupMode,
                MonitoredFilesBackupPeriod = monitoredFilesBackupPeriod,
                MonitoredFilesBackupSchedule = monitoredFilesBackupSchedule,
                MonitoredFilesBackupScheduleDays = monitoredFilesBackupScheduleDays,
                MonitoredFilesInstantBackupExtensionsFilter = monitoredFilesInstantBackupExtensionsFilter,
                OverrideOrganizationalBackupModeSettings = overrideOrganizationalBackupModeSettings,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Builds system settings whose properties use snake_case names, so each argument maps to a
        /// differently named property; the mapping below is the only place that links the two
        /// naming styles.
        /// </summary>
        public ISystemSettings CreateSystemSettings(int maxInstallationsOnMacOs, int maxInstallationsOnLinux, int maxInstallationsOnWindows, long lowQuotaThreshold, string installationVersion, LogLevel logLevel, TimeSpan connectionErrorDurationThreshold, long lowFreeSpaceThreshold, TimeSpan heartbeatSendInterval, int numberOfVersionsLimit, long maxFileLength, TimeSpan pauseDays, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            // For example, lowQuotaThreshold goes to remaining_quota_limit_for_notification,
            // connectionErrorDurationThreshold to alert_stand_by_time_after_connection_error,
            // lowFreeSpaceThreshold to storage_exceed_limit and heartbeatSendInterval to
            // heart_beat_period; logLevel is the Microsoft.Extensions.Logging level.
            return new Interoperability.Domains.Configuration.Model.SystemSettings()
            {
                macos_limit = maxInstallationsOnMacOs,
                linux_limit = maxInstallationsOnLinux,
                windows_limit = maxInstallationsOnWindows,
                remaining_quota_limit_for_notification = lowQuotaThreshold,
                installation_version = installationVersion,
                log_level = logLevel,
                alert_stand_by_time_after_connection_error = connectionErrorDurationThreshold,
                storage_exceed_limit = lowFreeSpaceThreshold,
                heart_beat_period = heartbeatSendInterval,
                max_version_count = numberOfVersionsLimit,
                max_file_length = maxFileLength,
                pause_days = pauseDays,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Builds an account policy covering UI and uninstall protection, monitoring and archiving
        /// permissions, bandwidth limits and schedule, email and database backup, work schedule and
        /// monitored-file backup settings.
        /// </summary>
        public IAccountPolicy CreateAccountPolicy(long cloudId, string name, string description, bool isDefault, bool isGlobal, AccountPolicyStatus status, bool userInterfaceProtection, string userInterfacePassword, bool uninstallProtection, string uninstallPassword, long monitorableFileMaxSize, IExtensionFilter extensionFilter, bool allowMonitoringCustomization, bool allowArchiving, bool allowMonitoredFolderAutoArchiving, bool allowPermanentDeactivation, bool usePolicyDefinedBandwithLimits, Bandwidth downloadBandwidth, Bandwidth uploadBandwidth, BandwidthScheduleItem[] bandwithSchedule, bool allowEmailBackup, EmailBackupMethod emailBackupMethod, TimeSpan emailBackupFrequency, bool allowDatabaseBackup, bool agentDaemonMode, WorkScheduleItem[] workSchedule, MonitoredFilesBackupSettings monitoredFilesBackupSettings, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            // OrganizationalSettingsId comes from the settings object: with null settings it is 0,
            // and with settings whose Id is 42 it is 42. Elsewhere the names differ:
            // allowPermanentDeactivation is stored in AllowPermanentStop and
            // usePolicyDefinedBandwithLimits in UsePolicyDefinedBandwidths.
            return new Interoperability.Domains.Configuration.Model.AccountPolicy()
            {
                CloudId = cloudId,
                Name = name,
                Description = description,
                IsDefault = isDefault,
                IsGlobal = isGlobal,
                Status = status,
                UserInterfaceProtection = userInterfaceProtection,
                UserInterfacePassword = userInterfacePassword,
                UninstallProtection = uninstallProtection,
                UninstallPassword = uninstallPassword,
                MonitorableFileMaxSize = monitorableFileMaxSize,
                ExtensionFilter = extensionFilter,
                AllowMonitoringCustomization = allowMonitoringCustomization,
                AllowArchiving = allowArchiving,
                AllowMonitoredFolderAutoArchiving = allowMonitoredFolderAutoArchiving,
                AllowPermanentStop = allowPermanentDeactivation,
                UsePolicyDefinedBandwidths = usePolicyDefinedBandwithLimits,
                DownloadBandwidth = downloadBandwidth,
                UploadBandwidth = uploadBandwidth,
                BandwidthSchedule = bandwithSchedule,
                AllowEmailBackup = allowEmailBackup,
                EmailBackupMethod = emailBackupMethod,
                EmailBackupFrequency = emailBackupFrequency,
                AllowDatabaseBackup = allowDatabaseBackup,
                WorkSchedule = workSchedule,
                OrganizationalSettingsId = monitoredFilesBackupSettings?.Id ?? 0,
                MonitoredFiles = monitoredFilesBackupSettings,
                AgentDaemonMode = agentDaemonMode,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Wraps the given folder sequence with its source and dates; the sequence is stored as
        /// passed, without filtering or checks for duplicates.
        /// </summary>
        public IPolicyFolders CreatePolicyFolders(IEnumerable<Folder> list, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            return new Interoperability.Domains.Configuration.Model.PolicyFolders() { List = list, Source = source, UpdateDate = updateDate, LastRefreshDate = lastRefreshDate };
        }

        /// <summary>
        /// ServiceFeature is qualified to pick the configuration model type; agent and installation
        /// features are kept as two separate sequences.
        /// </summary>
        public IFeatureList CreateFeatureList(IEnumerable<Interoperability.Domains.Configuration.Model.ServiceFeature> agentFeatures, IEnumerable<InstallationFeature> installationFeatures, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            return new Interoperability.Domains.Configuration.Model.FeatureList() { AgentFeatures = agentFeatures, InstallationFeatures = installationFeatures, Source = source, UpdateDate = updateDate, LastRefreshDate = lastRefreshDate };
        }

        /// <summary>
        /// Holds one base address and a separate URI for each remote API; nothing here joins the
        /// URIs to the base address or checks that they are well formed.
        /// </summary>
        public CommunicationServiceConfiguration CreateCommunicationServiceConfiguration(string baseAddress, string authenticationServiceUri, string archiveApiServiceUri, string fileApiServiceUri, string fileCategoryApiServiceUri, string fileExtensionApiServiceUri, string folderApiServiceUri, string heartbeatApiServiceUri, string installationApiServiceUri, string policyApiServiceUri, string pstFileApiServiceUri, string ransomWareApiServiceUri, string shareApiServiceUri, string organizationApiServiceUri, string sqlFileApiServiceUri, string sqlScheduleApiServiceUri, string systemSettingsApiServiceUri, string commonProbeApiServiceUri, string usersApiServiceUri, string versionApiServiceUri, string licenseApiServiceUri, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            return new CommunicationServiceConfiguration()
            {
                BaseAddress = baseAddress,
                AuthenticationServiceUri = authenticationServiceUri,
                ArchiveApiServiceUri = archiveApiServiceUri,
                FileApiServiceUri = fileApiServiceUri,
                FileCategoryApiServiceUri = fileCategoryApiServiceUri,
                FileExtensionApiServiceUri = fileExtensionApiServiceUri,
                FolderApiServiceUri = folderApiServiceUri,
                HeartbeatApiServiceUri = heartbeatApiServiceUri,
                InstallationApiServiceUri = installationApiServiceUri,
                PolicyApiServiceUri = policyApiServiceUri,
                PstFileApiServiceUri = pstFileApiServiceUri,
                RansomWareApiServiceUri = ransomWareApiServiceUri,
                ShareApiServiceUri = shareApiServiceUri,
                OrganizationApiServiceUri = organizationApiServiceUri,
                SqlFileApiServiceUri = sqlFileApiServiceUri,
                SqlScheduleApiServiceUri = sqlScheduleApiServiceUri,
                SystemSettingsApiServiceUri = systemSettingsApiServiceUri,
                CommonProbeApiServiceUri = commonProbeApiServiceUri,
                UsersApiServiceUri = usersApiServiceUri,
                VersionApiServiceUri = versionApiServiceUri,
                LicenseApiServiceUri = licenseApiServiceUri,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Stores both an absolute expiry date and a separate expires-in value; neither is computed
        /// from the other or from the generation date, so the caller must keep them consistent.
        /// </summary>
        public TokenConfiguration CreateTokenConfiguration(TokenType tokenType, string tokenString, DateTime tokenGenerationDate, DateTime tokenExpireDate, long tokenExpiresIn, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            return new TokenConfiguration()
            {
                TokenType = tokenType,
                TokenString = tokenString,
                TokenGenerationDate = tokenGenerationDate,
                TokenExpireDate = tokenExpireDate,
                TokenExpiresIn = tokenExpiresIn,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Gathers the change types of interest, whether subdirectories are watched, four filters
        /// and the change-merging settings for file-system monitoring; any filter may be passed as
        /// null.
        /// </summary>
        public FileSystemMonitoringConfiguration CreateFileSystemMonitoringConfiguration(FileSystemChangeTypes changeTypesOfInterest, bool watchWithSubDirectories, INameFilter nameFilter, IExtensionFilter extensionFilter, IPathFilter pathFilter, ISizeFilter sizeFilter, bool changeMergingEnabled, TimeSpan mergedChangesInterval, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            // MergedChangesInterval is stored whether or not changeMergingEnabled is true, so a
            // disabled merge can still carry an interval.
            return new FileSystemMonitoringConfiguration()
            {
                ChangeTypesOfInterest = changeTypesOfInterest,
                WatchWithSubDirectories = watchWithSubDirectories,
                PathFilter = pathFilter,
                ExtensionFilter = extensionFilter,
                NameFilter = nameFilter,
                SizeFilter = sizeFilter,
                ChangeMergingEnabled = changeMergingEnabled,
                MergedChangesInterval = mergedChangesInterval,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }

        /// <summary>
        /// Builds the task scheduling retry settings from the given retry time and count, stored as
        /// passed.
        /// </summary>
        public TaskSchedulingConfiguration CreateTaskSchedulingConfiguration(int retryTime, int retryCount, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate)
        {
            return new TaskSchedulingConfiguration()
            {
                RetryTime = retryTime,
                RetryCount = retryCount,
                Source = source,
                UpdateDate = updateDate,
                LastRefreshDate = lastRefreshDate
            };
        }
    }
}
