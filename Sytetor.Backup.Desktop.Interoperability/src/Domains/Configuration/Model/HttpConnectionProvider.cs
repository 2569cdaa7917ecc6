namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

/// <summary>
/// Http connection provider
/// </summary>
public enum HttpConnectionProvider
{
    /// <summary>
    /// create new HttpRequestProvider instance each time if needs new http client
    /// </summary>
    Default = 0,

    /// <summary>
    /// create one HttpRequestProvider instance for each context so client can share http client that uses static context
    /// </summary>
    Custom = 1
}
