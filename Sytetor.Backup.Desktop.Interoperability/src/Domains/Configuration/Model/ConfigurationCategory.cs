namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Configuration category options
/// </summary>
public enum ConfigurationCategory
{
    /// <summary>
    /// System settings.
    /// </summary>
    SystemSettings = 0,

    /// <summary>
    /// Global policy.
    /// </summary>
    GlobalPolicy = 1,

    /// <summary>
    /// Account policy.
    /// </summary>
    AccountPolicy = 2,

    /// <summary>
    /// Policy folders.
    /// </summary>
    PolicyFolders = 3,

    /// <summary>
    /// Feature list.
    /// </summary>
    FeatureList = 4,
    
    /// <summary>
    /// Client Policy
    /// </summary>
    ClientPolicy = 5,
    
    /// <summary>
    /// Communication
    /// </summary>
    Communication = 6,
    
    /// <summary>
    /// FileSystemMonitoring
    /// </summary>
    FileSystemMonitoring = 7,
    
    /// <summary>
    /// Cloud token
    /// </summary>
    CloudToken = 8,
    
    /// <summary>
    /// Full configuration
    /// </summary>
    FullConfiguration = 9,

    /// <summary>
    /// Task scheduling
    /// </summary>
    TaskScheduling = 10,

    /// <summary>
    /// Service license model
    /// </summary>
    ServiceLicense = 11,
}
