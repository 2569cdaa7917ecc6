namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

/// <summary>
/// Represents cloud server type
/// </summary>
public enum CloudDatabaseServerType
{
    /// <summary>
    /// Microsoft SQL Server
    /// </summary>
    MsSqlServer = 1,
    /// <summary>
    /// MySQL Server
    /// </summary>
    MySqlServer = 2,
    /// <summary>
    /// Firebird
    /// </summary>
    Firebird = 3,
    /// <summary>
    /// Oracle
    /// </summary>
    Oracle = 4,
    /// <summary>
    /// PostgreSQL
    /// </summary>
    Postgre = 5,
    /// <summary>
    /// Microsoft SQL Server
    /// </summary>
    MsSqlServerUSN = 6,
    /// <summary>
    /// MongoDB
    /// </summary>
    Mongo = 7
}
