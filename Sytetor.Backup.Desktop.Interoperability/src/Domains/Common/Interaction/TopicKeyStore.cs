/*
 * Declares the enumerations used as topic keys, one for each domain, in a file-scoped namespace.
 * No member sets an explicit value, so each member's number is its position counting from 0.
 * Inserting or reordering members therefore changes the numbers of every member after it, which
 * matters wherever a topic is stored or compared as an integer. Several domains hold only a single
 * key.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

// Groups the topic keys by domain; each enum is its own key space, so equal underlying
// values in different enums do not collide. TopicKeyStore is a namespace, as its users name it
// in their using directives.
    /// <summary>
    /// List of topics
    /// </summary>
    public enum GenericTopic
    {
        /// <summary>
        /// None is 0, which is also default(GenericTopic), so an unset GenericTopic reads as None.
        /// </summary>
        None
    }
    
    public enum ApplicationTopic
    {
        /// <summary>
        /// As the first member this is 0, so an ApplicationTopic field that was never assigned
        /// reads as ApplicationStatusChanged and not as a neutral value.
        /// </summary>
        ApplicationStatusChanged,
        CloudServiceStatusChanged,
        AuthenticationStatusChanged,
        InstallationStatusChanged,
        LicenseStatusChanged,
        CloudServiceQuotaStatusChanged,
        LocalResourcesStatusStatusChanged,
        GlobalPolicyConfigurationChanged,
        SystemSettingsConfigurationChanged,
        AccountPolicyConfigurationChanged,
        FeatureListConfigurationChanged,
        PolicyFoldersConfigurationChanged,
        ClientPolicyConfigurationChanged,
        CommunicationServiceConfigurationChanged,
        ExceptionOccurred,
        ManagementTaskRequested,
        ManagementTaskCompleted
    }
    
    public enum ArchiveTopic
    {
        /// <summary>
        /// This is the only member and its value is 0, so a defaulted ArchiveTopic cannot be told
        /// apart from ArchiveItemUpload.
        /// </summary>
        ArchiveItemUpload
    }

    public enum CommunicationTopic
    {
        LoginToOnlineBackupService,
        SetOnlineBackupServiceToken,
        GetOnlineBackupServiceToken,
        RefreshOnlineBackupServiceToken,
        ValidateCloudServiceStatusRequest,
        DownloadRequest
    }

    public enum ConfigurationTopic
    {
        GlobalConfigurationUpdated,
        AccountPolicyUpdated,
        FeatureListUpdated,
        SystemSettingsUpdated,
        ClientPolicyUpdated,
        GlobalPolicyUpdated,
        PolicyFoldersUpdated,
        CommunicationServiceConfigurationUpdated,
        FileSystemMonitoringConfigurationUpdated,
        TaskSchedulingConfigurationUpdated,
        TokenConfigurationUpdated,
        AuthenticationConfigurationUpdated,
        ServiceLicenseUpdated
    }
    
    public enum DataAccessTopic
    {
        ValidateLocalDatabaseRequest
    }

    public enum FileSystemTopic
    {
        /// <summary>
        /// The file system keys run from 0 here to 19 at FileSystemChange.
        /// </summary>
        FilesystemMonitoringRequested,
        IndexPhysicalFileSystemEntries,
        GetFileSystemEntryByPathString,
        GetFileSystemEntryByFileSystemEntryReference,
        FindFileSystemEntriesByEntryType,
        FindFileSystemEntriesByManagedEntryType,
        FindFileSystemEntriesByName,
        FindFileSystemEntriesByExtension,
        FindFileSystemEntriesByPath,
        FindFileSystemEntriesBySize,
        FindFileSystemEntriesByMonitoringStatus,
        FindFileSystemEntriesBySynchronizationStatus,
        FindFileSystemEntriesByPersistencyStatus,
        GetEmailFiles,
        GetLargeFiles,
        GetChangedFiles,
        GetMonitoredRootFileSystemEntries,
        GetUnmonitoredFileSystemEntries,
        GetMonitoredFileSystemEntries,
        FileSystemChange
    }
    
    public enum FolderBackupTopic
    {
        SynchronizationRequested
    }
    
    
    public enum InstallationTopic
    {
        ActiveInstallationIsSet,
        ActiveInstallationIsRemoved
    }

    public enum RWDetectionTopic
    {
        RWFeed,
        RWDetected
    }
    
    public enum SynchronizationTopic
    {
        VersionReady,
        SynchronizationResult
    }

    public enum TaskSchedulingTopic
    {
        TaskExecutionRequested
    }
    
    public enum VersionManagementTopic
    {
        DownloadResult
    }
