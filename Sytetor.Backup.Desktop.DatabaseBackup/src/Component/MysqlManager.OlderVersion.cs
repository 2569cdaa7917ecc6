/*
 * Backs up MySQL databases to .sql dump files, and lists or probes a server's databases over
 * MySql.Data connections. Every connection string comes from the private GetConnectionString
 * overloads, which split an optional host:port address and default the port to 3306. BackupDbAsync
 * places the export between the base class's CheckBackupFileAsync and UpdateBackupFileAsync.
 * GetDbListAsync passes SHOW DATABASES results through ReadDataTable, which drops the server's own
 * schemas.
 */
using System.Data;
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.DataAccess.Repository.Backup;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Process = System.Diagnostics.Process;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class MysqlManager : DbManagerBase
{
    /// <summary>
    /// Schema names that GetDbListAsync hides; matching is exact and case-sensitive under the
    /// default string comparer.
    /// </summary>
    private HashSet<string> _systemTables = new()
    {
        "sys",
        "performance_schema",
        "mysql",
        "information_schema"
    };

    public MysqlManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository) : base(lifetimeScope, taskDbRepo, fileRepository)
    {
    }

    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {
        // Must run first: the item it returns supplies BackupFile.Path for the export below, so db
        // is reassigned.
        db = await CheckBackupFileAsync(db, "sql");

        // The database name is appended after the server part, for example
        // server=h;port=3306;...;CharSet=utf8;database=shop.
        string connectionString = GetConnectionString(info) + $";database={db.DbName}";

        using MySqlConnection connection = new(connectionString);
        using MySqlCommand command = new MySqlCommand();
        await connection.OpenAsync(ct);

        command.Connection = connection;
        // Raises the command timeout to its maximum so a long export is not cut off part way
        // through.
        command.CommandTimeout = int.MaxValue;
        using MySqlBackup backup = new MySqlBackup(command);
        backup.ExportToFile(db.BackupFile.Path);
        // Hands the item back to the base class only after the dump file has been written.
        return await UpdateBackupFileAsync(db);
    }

    public override async Task<bool> CheckConnectionAsync(string serverAddress, string userName,
        string password, string dbPath = null)
    {
        try
        {
            await using (MySqlConnection mySqlConnection = new MySqlConnection(GetConnectionString(serverAddress, userName, password)))
            {
                await mySqlConnection.OpenAsync();
                await mySqlConnection.CloseAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including bad credentials or an unreachable host, is logged and
            // reported as false rather than thrown.
            Logger.LogError(ex, "MySQL connection failed!");
            return false;
        }
    }

    public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        await using MySqlConnection connection = new(GetConnectionString(info));
        await using MySqlCommand command = new MySqlCommand("show databases;");

        await connection.OpenAsync();

        command.Connection = connection;

        await using MySqlDataAdapter da = new MySqlDataAdapter(command);
        using DataTable dtDbList = new DataTable();
        await da.FillAsync(dtDbList);
        return ReadDataTable(dtDbList);
    }

    private List<string> ReadDataTable(DataTable dbList)
    {
        List<string> dbNames = new();

        // Only the first column of each row is read, because it holds the database name in SHOW
        // DATABASES output.
        foreach (DataRow dr in dbList.Rows)
        {
            string dbName = dr[0].ToString();
            if (!_systemTables.Contains(dbName))
            {
                dbNames.Add(dr[0].ToString());
            }
        }

        return dbNames;
    }

    private string GetConnectionString(string serverAddress, string userName, string password)
    {
        string serverAddressOnly = serverAddress;
        string port = "3306";
        // Example: "db.local:3307" gives server=db.local and port=3307, while "db.local" keeps
        // port 3306; only the first two segments of the split are used.
        if (serverAddress.Contains(':'))
        {
            var serverAddressSplit = serverAddress.Split(':');
            serverAddressOnly = serverAddressSplit[0];
            port = serverAddressSplit[1];
        }

        return $"server={serverAddressOnly};port={port};user={userName};pwd={password};convert zero datetime=True;CharSet=utf8";
    }

    private string GetConnectionString(DatabaseConnectionInfo info)
    {
        return GetConnectionString(info.ServerAddress, info.UserName, info.Password);
    }
}
