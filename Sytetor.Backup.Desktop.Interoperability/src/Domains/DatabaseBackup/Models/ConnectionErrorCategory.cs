namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

/// <summary>
/// Why a connection test failed. The database managers name the same cause in several ways; those
/// names share one value, so ConnectionTestResult gives each cause a single error code.
/// </summary>
public enum ConnectionErrorCategory
{
    None,
    AuthenticationFailed,
    Authentication = AuthenticationFailed,
    Credentials = AuthenticationFailed,
    InvalidCredentials = AuthenticationFailed,
    NetworkUnreachable,
    Network = NetworkUnreachable,
    ServerUnreachable = NetworkUnreachable,
    InstanceNotFound,
    ServerNotFound = InstanceNotFound,
    DatabaseNotFound,
    InvalidDatabaseName = DatabaseNotFound,
    Generic,
    Unknown = Generic
}
