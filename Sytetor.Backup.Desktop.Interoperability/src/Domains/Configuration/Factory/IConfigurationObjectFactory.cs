/*
 * Declares the factory that builds each part of the agent's configuration: global, client and
 * account policy, system settings, policy folders, feature list, communication endpoints, tokens,
 * file system monitoring and task scheduling. Callers build the parts first and pass them into
 * CreateGlobalConfiguration, which takes them alongside a license. Task scheduling and token
 * configurations are not among its parameters, so they are built and kept apart from it. Most
 * members are abstract, but the refresh-token overload of CreateTokenConfiguration has a default
 * body built on its eight-argument sibling, so implementers get it without writing it.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.TaskSchedulingModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Factory;

/// <summary>
/// Builds configuration objects. Every part takes source, updateDate and lastRefreshDate, so the
/// origin of a setting and its age travel with it.
/// </summary>
public interface IConfigurationObjectFactory : IObjectFactory
{
    /// <summary>
    /// Creates configuration item
    /// </summary>
    DataAccess.Model.Configuration CreateConfigurationItem(string key, string value, string dataTypeName);

    /// <summary>
    /// Creates global configuration
    /// </summary>
    IGlobalConfiguration CreateGlobalConfiguration(
        IGlobalPolicy globalPolicy,
        IClientPolicy clientPolicy,
        IAccountPolicy accountPolicy,
        IPolicyFolders policyFolders,
        IFeatureList featureList,
        ISystemSettings systemSettings,
        License license,
        CommunicationServiceConfiguration communicationConfiguration,
        FileSystemMonitoringConfiguration fileSystemMonitoringConfiguration,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Global policy. onInitializationErrorRetryCount bounds retries when initialization fails. Two
    /// refresh intervals separate the normal status refresh from the deep refresh.
    /// </summary>
    IGlobalPolicy CreateGlobalPolicy(
        string[] emailFileExtensions,
        int onInitializationErrorRetryCount,
        TimeSpan applicationStatusRefreshInterval,
        TimeSpan applicationStatusDeepRefreshInterval,
        string workspacePath,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates client policy
    /// </summary>
    IClientPolicy CreateClientPolicy(
        string languageCode,
        Bandwidth downloadBandwidth,
        Bandwidth uploadBandwidth,
        long activeInstallationId,
        bool autoEmailBackupEnabled,
        string sqlBackupDirectoryPath,
        long minFreeSpaceForDatabaseBackup,
        DateTime usernameChangeDate,
        bool shellExtensionsEnabled,
        bool anotherInstallationDetected,
        MonitoredFilesBackupMode monitoredFilesBackupMode,
        TimeSpan monitoredFilesBackupPeriod,
        TimeSpan[] monitoredFilesBackupSchedule,
        DayOfWeek[] monitoredFilesBackupScheduleDays,
        IExtensionFilter monitoredFilesInstantBackupExtensionsFilter,
        bool overrideOrganizationalBackupModeSettings,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates system settings
    /// </summary>
    ISystemSettings CreateSystemSettings(
        int maxInstallationsOnMacOs,
        int maxInstallationsOnLinux,
        int maxInstallationsOnWindows,
        long lowQuotaThreshold,
        string installationVersion,
        LogLevel logLevel,
        TimeSpan connectionErrorDurationThreshold,
        long lowFreeSpaceThreshold,
        TimeSpan heartbeatSendInterval,
        int numberOfVersionsLimit,
        long maxFileLength,
        TimeSpan maxPauseDuration,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates account policy
    /// </summary>
    IAccountPolicy CreateAccountPolicy(
        long cloudId,
        string name,
        string description,
        bool isDefault,
        bool isGlobal,
        AccountPolicyStatus status,
        bool userInterfaceProtection,
        string userInterfacePassword,
        bool uninstallProtection,
        string uninstallPassword,
        long monitorableFileMaxSize,
        IExtensionFilter extensionFilter,
        bool allowMonitoringCustomization,
        bool allowArchiving,
        bool allowMonitoredFolderAutoArchiving,
        bool allowPermanentDeactivation,
        bool usePolicyDefinedBandwithLimits,
        Bandwidth downloadBandwidth,
        Bandwidth uploadBandwidth,
        BandwidthScheduleItem[] bandwithSchedule,
        bool allowEmailBackup,
        EmailBackupMethod emailBackupMethod,
        TimeSpan emailBackupFrequency,
        bool allowDatabaseBackup,
        bool agentDaemonMode,
        WorkScheduleItem[] workSchedule,
        MonitoredFilesBackupSettings monitoredFilesBackupSettings,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates policy folders
    /// </summary>
    IPolicyFolders CreatePolicyFolders(
        System.Collections.Generic.IEnumerable<Folder> list,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates feature list
    /// </summary>
    IFeatureList CreateFeatureList(
        System.Collections.Generic.IEnumerable<ServiceFeature> agentFeatures,
        System.Collections.Generic.IEnumerable<InstallationFeature> installationFeatures,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates communication configuration
    /// </summary>
    CommunicationServiceConfiguration CreateCommunicationServiceConfiguration(
        string baseAddress,
        string authenticationServiceUri,
        string archiveApiServiceUri,
        string fileApiServiceUri,
        string fileCategoryApiServiceUri,
        string fileExtensionApiServiceUri,
        string folderApiServiceUri,
        string heartbeatApiServiceUri,
        string installationApiServiceUri,
        string policyApiServiceUri,
        string pstFileApiServiceUri,
        string ransomWareApiServiceUri,
        string shareApiServiceUri,
        string organizationApiServiceUri,
        string sqlFileApiServiceUri,
        string sqlScheduleApiServiceUri,
        string systemSettingsApiServiceUri,
        string commonProbeApiServiceUri,
        string usersApiServiceUri,
        string versionApiServiceUri,
        string licenseApiServiceUri,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates token configuration
    /// </summary>
    TokenConfiguration CreateTokenConfiguration(
        TokenType tokenType,
        string tokenString,
        DateTime tokenGenerationDate,
        DateTime tokenExpireDate,
        long tokenExpiresIn,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Creates token configuration with the refresh token that renews it
    /// </summary>
    TokenConfiguration CreateTokenConfiguration(TokenType tokenType, string tokenString, DateTime tokenGenerationDate, DateTime tokenExpireDate,
        long tokenExpiresIn, ConfigurationSource source, DateTime updateDate, DateTime lastRefreshDate,
        string refreshTokenString, int refreshTokenTtl, DateTime refreshTokenExpireDate)
    {
        // Delegates to the eight-argument overload first, so the implementation's own handling of
        // the access token fields, source and dates is reused rather than repeated here. This
        // default body is a C# interface default member, so an implementer may leave it out or
        // replace it. Because the refresh fields are written onto whatever object that overload
        // returns, the overload must return a new or writable TokenConfiguration whose three
        // refresh properties can be set.
        var configuration = CreateTokenConfiguration(tokenType, tokenString, tokenGenerationDate, tokenExpireDate, tokenExpiresIn, source, updateDate, lastRefreshDate);
        (configuration.RefreshTokenString, configuration.RefreshTokenTtl, configuration.RefreshTokenExpireDate) = (refreshTokenString, refreshTokenTtl, refreshTokenExpireDate);
        // Returns the same object the overload created, now with its refresh fields filled in. The
        // three refresh values are stored exactly as passed, and none is worked out from another:
        // a refreshTokenTtl of 3600 with any refreshTokenExpireDate keeps both values side by
        // side, with no check that they agree. A caller that uses the eight-argument overload
        // instead gets nothing set in these fields by this method.
        return configuration;
    }

    /// <summary>
    /// Create file system monitoring configuration
    /// </summary>
    FileSystemMonitoringConfiguration CreateFileSystemMonitoringConfiguration(
        FileSystemChangeTypes changeTypesOfInterest,
        bool watchWithSubDirectories,
        INameFilter nameFilter,
        IExtensionFilter extensionFilter,
        IPathFilter pathFilter,
        ISizeFilter sizeFilter,
        bool changeMergingEnabled,
        TimeSpan mergedChangesInterval,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );

    /// <summary>
    /// Create task scheduling configuration
    /// </summary>
    /// <param name="retryTime">Retry time</param>
    /// <param name="retryCount">Retry count</param>
    /// <param name="source">Configuration source</param>
    /// <param name="updateDate">Update date</param>
    /// <param name="lastRefreshDate">Last refresh date</param>
    TaskSchedulingConfiguration CreateTaskSchedulingConfiguration(
        int retryTime,
        int retryCount,
        ConfigurationSource source,
        DateTime updateDate,
        DateTime lastRefreshDate
    );
}
