/*
 * Backs up MySQL databases by exporting each one to a .sql file through MySqlBackup. It also tests
 * connections and lists the user databases on a server. One connection string, built from a
 * "host[:port]" address, serves all three operations; for a backup, the database name is added to
 * it. Failed connection tests are logged and reported as a categorized result rather than thrown.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class MysqlManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
        IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long> fileRepository)
    : DbManagerBase(lifetimeScope, taskDbRepo, fileRepository)
{
    /// <summary>
    /// Compared with the set's default comparer, so only exact, case-sensitive names are hidden
    /// from the list.
    /// </summary>
    private HashSet<string> _systemTables = ["sys", "performance_schema", "mysql", "information_schema"];

    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {
        db = await CheckBackupFileAsync(db, "sql");
        // Appending the database selects it on the connection, and MySqlBackup exports from that
        // selected database.
        var connectionString = GetConnectionString(info) + ";database=" + db.DbName;

        using var connection = new MySqlConnection(connectionString);
        using var command = new MySqlCommand();
        await connection.OpenAsync(ct);
        command.Connection = connection;
        // The largest possible timeout keeps long exports of large databases from being cut off by
        // the command timeout.
        command.CommandTimeout = int.MaxValue;

        using var backup = new MySqlBackup(command);
        // The target path is the BackupFile set up by CheckBackupFileAsync, and
        // UpdateBackupFileAsync is called only after the export has returned.
        backup.ExportToFile(db.BackupFile.Path);

        return await UpdateBackupFileAsync(db);
    }

    public override async Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
    {
        try
        {
            using var connection = new MySqlConnection(GetConnectionString(info));
            // Opening and immediately closing is the whole test; any exception along the way
            // becomes a Fail result with a category.
            await connection.OpenAsync();
            await connection.CloseAsync();
            return ConnectionTestResult.Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "MySql connection test error: {serverAddress}, User: {userName}", info.ServerAddress, info.UserName);
            return ConnectionTestResult.Fail(
                ClassifyMySqlException(ex),
                ex.Message,
                ex);
        }
    }

    private static ConnectionErrorCategory ClassifyMySqlException(Exception exception)
    {
        // The first MySqlException with a server error number in the inner-exception chain decides
        // the category (a failed sign-in arrives as number 0 wrapping the server's 1045). An
        // unlisted number gives Unknown without looking further down the chain.
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is MySqlException { Number: not 0 } mySqlException)
            {
                return mySqlException.Number switch
                {
                    1045 => ConnectionErrorCategory.Authentication,
                    1042 or 2002 or 2003 or 2005 => ConnectionErrorCategory.Network,
                    _ => ConnectionErrorCategory.Unknown
                };
            }
        }

        return ConnectionErrorCategory.Unknown;
    }

    public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        using var connection = new MySqlConnection(GetConnectionString(info));
        using var command = new MySqlCommand("show databases;");
        await connection.OpenAsync();
        command.Connection = connection;

        using var da = new MySqlDataAdapter(command);
        using var dtDbList = new DataTable();
        await da.FillAsync(dtDbList);

        // Rows from "show databases" are filtered here, so the caller only receives non-system
        // databases.
        return ReadDataTable(dtDbList);
    }

    private List<string> ReadDataTable(DataTable dbList)
    {
        var databaseList = new List<string>();
        foreach (DataRow row in dbList.Rows)
        {
            // Column 0 of each row holds the database name.
            if (!_systemTables.Contains(row[0].ToString()))
            {
                databaseList.Add(row[0].ToString());
            }
        }

        return databaseList;
    }

    /// <summary>
    /// "db.local:3307" gives host db.local and port 3307, while "db.local" alone uses port 3306.
    /// With more than one ':', only the first two parts are used, so "a:b:c" gives host a and port
    /// b.
    /// </summary>
    private string GetConnectionString(string serverAddress, string userName, string password)
    {
        var hostName = serverAddress;
        var port = "3306";
        if (serverAddress.Contains(':'))
        {
            var hostPort = serverAddress.Split(':');
            hostName = hostPort[0];
            port = hostPort[1];
        }

        return $"server={hostName};port={port};user={userName};pwd={password};convert zero datetime=True;CharSet=utf8";
    }

    private string GetConnectionString(DatabaseConnectionInfo info)
    {
        return GetConnectionString(info.ServerAddress, info.UserName, info.Password);
    }
}
