/*
 * Declares what a database connector must offer: a connection test, a list of database names (from
 * raw connection info or from a backup task), and a backup file for one item, with optional
 * cancellation.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Npgsql;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface IDatabaseConnector
{
    Task<ConnectionTestResult> TestDatabaseConnectionAsync(DatabaseConnectionInfo connectionInfo);
    Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseConnectionInfo connectionInfo);
    /// <summary>
    /// Same result as the overload above, but the connection details come from a stored backup
    /// task.
    /// </summary>
    Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseBackupTask databaseBackupTask);
    Task<File> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default);
}
