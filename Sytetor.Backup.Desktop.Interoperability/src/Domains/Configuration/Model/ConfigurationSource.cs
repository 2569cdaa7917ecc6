namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Origin of a setting. Default means built in memory, never loaded. Persisted means read from the
/// local database. Cloud means fetched from the service, the most current copy.
/// </summary>
public enum ConfigurationSource
{
    /// <summary>
    /// Setting created with default constructor.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Setting loaded from local db
    /// </summary>
    Persisted = 1,

    /// <summary>
    /// Setting fetched from cloud
    /// </summary>
    Cloud = 2
}
