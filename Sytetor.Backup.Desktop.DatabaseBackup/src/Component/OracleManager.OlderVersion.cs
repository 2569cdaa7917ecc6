/*
 * Backs up one Oracle tablespace by piping an RMAN script into rman.exe, and lists tablespaces and
 * tests logins through System.Data.OracleClient. BackupDbAsync first prepares the backup file
 * record with CheckBackupFileAsync, finds rman through GetOracleHome, runs the script and then
 * records the result with UpdateBackupFileAsync. Each method builds its own connection string from
 * user name, password and server address and opens its own connection.
 */
using System.Data.OracleClient;
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.DataAccess.Repository.Backup;
using Process = System.Diagnostics.Process;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class OracleManager : DbManagerBase
{
    public OracleManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository) : base(lifetimeScope, taskDbRepo, fileRepository)
    {
    }

    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {
        // The backup file gets the "dmp" extension, and its base name later forms the file name in
        // the RMAN format clause.
        db = await CheckBackupFileAsync(db, "dmp");
        try
        {
            var connectionString =
                $"User Id={info.UserName};Password={info.Password};Data Source={info.ServerAddress};";
            // GetOracleHome returns an empty string on any failure, and rman.exe is then started
            // by name and found through PATH.
            var oracleHome = GetOracleHome(connectionString);

            var rmanPath = string.IsNullOrEmpty(oracleHome) ? "rman.exe" : Path.Combine(oracleHome, @"bin\rman.exe");
            var username = info.UserName;
            var password = info.Password;
            var serverAddress = info.ServerAddress;
            var backupTempDirectory = db.DatabaseBackupTask.BackupTempDirectory;
            // The script shuts the database down, mounts it, backs up the tablespace named by
            // DbName and opens the database again. For a backup file "sales_9.dmp", the piece is
            // written as backupTempDirectory/sales_9.dmp.
            var rmanCommands = $@"
                    connect target {username}/{password}@{serverAddress};
                   shutdown immediate;
                    startup mount;
                    backup tablespace {db.DbName} format '{backupTempDirectory}/{Path.GetFileNameWithoutExtension(db.BackupFile.Path)}.dmp';
                    alter database open;
                    exit;
                ";

            var process = new Process();
            process.StartInfo.FileName = rmanPath;
            process.StartInfo.Arguments = "target /";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            Logger.LogDebug("Starting oracle backup process! Db: {DbName}", db.DbName);
            process.Start();
            // Disposing the writer closes standard input, which ends the script that rman reads.
            using (StreamWriter sw = process.StandardInput)
            {
                sw.WriteLine(rmanCommands);
            }

            // Standard error is read asynchronously while standard output is read to the end, so
            // neither redirected pipe can fill and block rman before WaitForExit.
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            var error = errorTask.Result;
            process.WaitForExit();
            Logger.LogDebug("RMAN Output: {Output}", output);
            // A nonzero exit code throws with the standard error text. With exit code zero, any
            // standard error text is only logged.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"RMAN exited with code {process.ExitCode}: {error}");
            }
            if (!string.IsNullOrEmpty(error))
            {
                Logger.LogDebug("RMAN Error: {Error}", error);
            }

            return await UpdateBackupFileAsync(db);
        }
        catch (Exception ex)
        {
            // Any failure, including the exit-code exception above, is logged and rethrown
            // unchanged.
            Logger.LogError(ex, "Native oracle backup error! Db: {DatabaseBackupItemName}", db.DbName);
            throw;
        }
    }

    /// <summary>
    /// Returns true when the connection opens and closes. Failures are logged and rethrown rather
    /// than returned as false, and dbPath is not read.
    /// </summary>
    public override async Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password,
        string dbPath = null)
    {
        try
        {
            var connectionString = $"User Id={userName};Password={password};Data Source={serverAddress};";

            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                await connection.OpenAsync();
                await connection.CloseAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Oracle connection test failed!");
            throw;
        }
    }

    public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        string connectionString = $"User Id={info.UserName};Password={info.Password};Data Source={info.ServerAddress};";
        IList<string> databaseList = new List<string>();

        using (OracleConnection connection = new OracleConnection(connectionString))
        {
            try
            {
                await connection.OpenAsync();
                // The tablespace names, sorted by name, are what this manager returns as its list
                // of databases.
                using (OracleCommand command = new OracleCommand("SELECT tablespace_name FROM dba_tablespaces ORDER BY tablespace_name", connection))
                {
                    using (OracleDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string databaseName = reader.GetString(0);
                            databaseList.Add(databaseName);
                        }
                    }
                }

                await connection.CloseAsync();
            }
            catch (Exception e)
            {
                // Errors are only logged at Debug level, so the caller gets whatever rows were
                // read so far, possibly an empty list.
                Logger.LogDebug("GetDbListAsync Error: {Error}", e.Message);
            }
        }

        return databaseList;
    }

    private string GetOracleHome(string connectionString)
    {
        // The Oracle home is read from a directory object named ORACLE_HOME. If several rows
        // match, the last row read wins.
        string query = "SELECT DIRECTORY_PATH FROM DBA_DIRECTORIES WHERE DIRECTORY_NAME = 'ORACLE_HOME'";
        string homeDirectory = "";
        using (OracleConnection connection = new OracleConnection(connectionString))
        {
            try
            {
                connection.Open();
                using (OracleCommand command = new OracleCommand(query, connection))
                {
                    using ( OracleDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            homeDirectory = reader.GetString(0);
                        }
                    }
                }
                connection.Close();
            }
            catch (Exception e)
            {
                Logger.LogDebug("GetOracleHome Error: {Message}", e.Message);
                // The reset makes every failure return an empty string, even one that happens
                // after a row was read.
                homeDirectory = "";
            }
        }
        return homeDirectory;
    }
}
