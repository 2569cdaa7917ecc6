/*
 * Backs up PostgreSQL databases by building a pg_dump command line, and lists or probes databases
 * through Npgsql. BackupDbAsync places the dump between the base class's CheckBackupFileAsync and
 * UpdateBackupFileAsync. It splits the stored host:port address and passes the parts to
 * BackupDatabase, which targets pg_dump.exe in the ExternalLibraries folder under the application
 * base directory. Listing and connection checks connect to the postgres database and pass the
 * address unsplit.
 */
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Npgsql;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.DataAccess.Repository.Backup;
using Process = System.Diagnostics.Process;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class PostgresManager : DbManagerBase
{
    public PostgresManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository) : base(lifetimeScope, taskDbRepo, fileRepository)
    {
    }

    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {

        db = await CheckBackupFileAsync(db, "pgsql");
        try
        {
            var address = info.ServerAddress.Split(':');
            BackupDatabase(address[0], address.Length > 1 ? address[1] : string.Empty, info.UserName, info.Password, db.DbName, db.BackupFile.Path,
                Path.Join(AppDomain.CurrentDomain.BaseDirectory, "ExternalLibraries"));

            return await UpdateBackupFileAsync(db);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Native postgres backup error! Db: {DatabaseBackupItemName}", db.DbName);
            // Rethrows after logging the database name, so callers still see the failure.
            throw;
        }

    }

    public override async Task<bool> CheckConnectionAsync(string serverAddress, string userName,
        string password, string dbPath = null)
    {
        await using NpgsqlConnection connection = new NpgsqlConnection( $"Server={serverAddress};User Id={userName};Password={password};Database=postgres;");
        try
        {
            await connection.OpenAsync();
            await connection.CloseAsync();
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Postgres connection test failed!");
            // Failures are logged and then rethrown, so this method returns true or throws and
            // never returns false.
            throw;
        }
    }

    public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        List<string> dbList = new();
        await using NpgsqlConnection connection = new NpgsqlConnection($"Server={info.ServerAddress};User Id={info.UserName};Password={info.Password};Database=postgres;");
        await connection.OpenAsync();

        // Filtering on datistemplate = false leaves out template databases, and the names come
        // back sorted alphabetically.
        await using NpgsqlCommand command = new NpgsqlCommand(
            "SELECT datname FROM pg_database WHERE datistemplate = false ORDER BY datname;",
            connection);
        await using NpgsqlDataReader dataReader = await command.ExecuteReaderAsync();

        while (dataReader.Read())
        {
            dbList.Add(dataReader.GetString(0));
        }

        return dbList;
    }

    public string BackupDatabase(string server, string port, string user, string password, string databaseName, string backupFilePath, string backupCommandDir)
    {
        var encodedServer = Uri.EscapeDataString(server ?? string.Empty);
        var encodedDatabaseName = Uri.EscapeDataString(databaseName ?? string.Empty);
        // -F c selects pg_dump's custom archive format, -b includes large objects, and -f names
        // the output file, which is quoted so that paths with spaces work.
        var arguments = string.IsNullOrWhiteSpace(port) ?
            $"--dbname=postgresql://{Uri.EscapeDataString(user ?? string.Empty)}:{Uri.EscapeDataString(password ?? string.Empty)}@{encodedServer}/{encodedDatabaseName} -F c -b -f \"{backupFilePath}\"" :
            $"--dbname=postgresql://{Uri.EscapeDataString(user ?? string.Empty)}:{Uri.EscapeDataString(password ?? string.Empty)}@{encodedServer}:{Uri.EscapeDataString(port)}/{encodedDatabaseName} -F c -b -f \"{backupFilePath}\"";
        Context.Runtime.ExecuteProcess(Path.Join(backupCommandDir, "pg_dump.exe"), arguments, true, true, default(TimeSpan));
        return backupFilePath;
    }
}
