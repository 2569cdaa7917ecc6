/*
 * Backs up an Oracle schema by running the Data Pump tool expdp into the server's DATA_PUMP_DIR
 * and then moving the dump to the item's backup file path. The connection test, the schema list
 * and the backup all open ODP.NET connections from the same user/password/data source string. The
 * "databases" listed are open user accounts, and BackupDbAsync exports the account named by DbName
 * as a schema. Within a backup, the order is: locate the home directory, read DATA_PUMP_DIR, run
 * expdp, move the dump, remove the log, then update the file record.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Oracle.ManagedDataAccess.Client;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class OracleManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
        IDataEntityRepository<global::Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File, long> fileRepository)
    : DbManagerBase(lifetimeScope, taskDbRepo, fileRepository)
{
    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {
        db = await CheckBackupFileAsync(db, "dmp");
        try
        {
            var connectionString = $"User Id={info.UserName};Password={info.Password};Data Source={info.ServerAddress};";
            var oracleHome = GetOracleHome(connectionString);
            // expdp is located under the bin folder of the path that GetOracleHome returns; without
            // one it is started by name and found through PATH.
            var expdpPath = string.IsNullOrEmpty(oracleHome) ? "expdp.exe" : Path.Combine(oracleHome, "bin", "expdp.exe");

            var username = info.UserName;
            var password = info.Password;
            var tnsName = info.ServerAddress;
            // Both names come from the backup file name: for a path ending in HR_7.dmp, expdp
            // writes HR_7.dmp and HR_7.log inside DATA_PUMP_DIR.
            var dumpFileName = Path.GetFileName(db.BackupFile.Path);
            var logFileName = Path.GetFileNameWithoutExtension(db.BackupFile.Path) + ".log";

            var dataPumpPath = "";
            using (var connection = new OracleConnection(connectionString))
            {
                await connection.OpenAsync(ct);
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT DIRECTORY_PATH FROM DBA_DIRECTORIES WHERE DIRECTORY_NAME = 'DATA_PUMP_DIR'";
                    // If no row comes back, or the value is null, dataPumpPath stays empty and the
                    // backup throws below before expdp is started.
                    dataPumpPath = (await cmd.ExecuteScalarAsync(ct))?.ToString() ?? "";
                }
                await connection.CloseAsync();
            }

            if (string.IsNullOrEmpty(dataPumpPath))
            {
                throw new Exception("Oracle DATA_PUMP_DIR directory not found.");
            }

            var expdpProcess = new Process();
            expdpProcess.StartInfo.FileName = expdpPath;
            // ArgumentList passes each argument separately, so .NET handles the quoting. The first
            // argument is the user/password@data-source connect string that expdp expects.
            expdpProcess.StartInfo.ArgumentList.Add($"{username}/{password}@{tnsName}");
            expdpProcess.StartInfo.ArgumentList.Add($"schemas={db.DbName}");
            expdpProcess.StartInfo.ArgumentList.Add("directory=DATA_PUMP_DIR");
            expdpProcess.StartInfo.ArgumentList.Add($"dumpfile={dumpFileName}");
            expdpProcess.StartInfo.ArgumentList.Add($"logfile={logFileName}");
            expdpProcess.StartInfo.UseShellExecute = false;
            expdpProcess.StartInfo.RedirectStandardOutput = true;
            expdpProcess.StartInfo.RedirectStandardError = true;
            expdpProcess.StartInfo.CreateNoWindow = true;

            Logger.LogDebug("Starting oracle expdp backup process! Schema: {DbName}, DataPumpDir: {DataPumpPath}", db.DbName, dataPumpPath);

            expdpProcess.Start();

            // Both streams are read at the same time before waiting for exit. Otherwise expdp
            // could stall on a full output pipe and never exit.
            var outputTask = expdpProcess.StandardOutput.ReadToEndAsync();
            var errorTask = expdpProcess.StandardError.ReadToEndAsync();

            // Cancellation ends the wait with an exception, which the catch below logs and
            // rethrows.
            await expdpProcess.WaitForExitAsync(ct);

            var output = await outputTask;
            var error = await errorTask;

            Logger.LogDebug("Expdp Output: {Output}", output);
            // Text on standard error is only logged; success or failure is decided by the exit
            // code alone.
            if (!string.IsNullOrEmpty(error))
            {
                Logger.LogError("Expdp Error: {Error}", error);
            }

            if (expdpProcess.ExitCode != 0)
            {
                throw new Exception($"Oracle Data Pump export failed with exit code {expdpProcess.ExitCode}. Output: {output} Error: {error}");
            }

            // The directory path reported by the database is used as a local file path, so this
            // process must be able to reach DATA_PUMP_DIR at that same path.
            var sourceFile = Path.Combine(dataPumpPath, dumpFileName);
            var destinationFile = db.BackupFile.Path;

            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            // The destination directory is created first, and the move overwrites any file left by
            // an earlier backup at the same path.
            System.IO.File.Move(sourceFile, destinationFile, true);

            var oracleLogFilePath = Path.Combine(dataPumpPath, logFileName);
            // The Data Pump log is removed only after a successful move; on any earlier failure it
            // stays in DATA_PUMP_DIR.
            if (System.IO.File.Exists(oracleLogFilePath))
            {
                System.IO.File.Delete(oracleLogFilePath);
            }

            return await UpdateBackupFileAsync(db);
        }
        catch (Exception ex)
        {
            // Every failure is logged with the schema name and then rethrown unchanged to the
            // caller.
            Logger.LogError(ex, "Native oracle backup error! Db: {DatabaseBackupItemName}", db.DbName);
            throw;
        }
    }

    public override async Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
    {
        try
        {
            var connectionString = $"User Id={info.UserName};Password={info.Password};Data Source={info.ServerAddress};";
            using var connection = new OracleConnection(connectionString);
            await connection.OpenAsync();
            await connection.CloseAsync();
            return ConnectionTestResult.Ok();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Oracle connection test error: {serverAddress}, User: {userName}", info.ServerAddress, info.UserName);
            return ConnectionTestResult.Fail(
                ClassifyOracleException(ex),
                ex.Message,
                ex);
        }
    }

    /// <summary>
    /// The first OracleException in the inner-exception chain decides the category, whatever its
    /// number. An unlisted number, or a chain with no OracleException, gives Unknown.
    /// </summary>
    private static ConnectionErrorCategory ClassifyOracleException(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is OracleException oracleException)
            {
                return oracleException.Number switch
                {
                    1017 => ConnectionErrorCategory.Authentication,
                    12541 or 12545 or 12560 => ConnectionErrorCategory.Network,
                    12514 or 12154 => ConnectionErrorCategory.InvalidDatabaseName,
                    _ => ConnectionErrorCategory.Unknown
                };
            }
        }

        return ConnectionErrorCategory.Unknown;
    }

    public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        var connectionString = $"User Id={info.UserName};Password={info.Password};Data Source={info.ServerAddress};";
        // Errors are only logged at debug level, so a failed query returns whatever names were
        // read before it failed, possibly none.
        IList<string> databases = new List<string>();
        using (var connection = new OracleConnection(connectionString))
        {
            try
            {
                await connection.OpenAsync();
                using (var command =
                             new OracleCommand("SELECT username FROM dba_users WHERE account_status = 'OPEN' ORDER BY username", connection))
                {
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var userName = dataReader.GetString(0);
                            databases.Add(userName);
                        }
                    }
                }

                await connection.CloseAsync();
            }
            catch (Exception ex)
            {
                Logger.LogDebug("GetDbListAsync Error: {Error}", ex.Message);
            }
        }

        return databases;
    }

    /// <summary>
    /// Looks for a directory object named ORACLE_HOME on its own synchronously opened connection.
    /// If several rows come back, the last one wins. With no row, or on any error, the result is an
    /// empty string.
    /// </summary>
    private string GetOracleHome(string connectionString)
    {
        var query = "SELECT DIRECTORY_PATH FROM DBA_DIRECTORIES WHERE DIRECTORY_NAME = 'ORACLE_HOME'";
        var oracleHome = "";
        using (var conn1 = new OracleConnection(connectionString))
        {
            try
            {
                conn1.Open();
                using (var command = new OracleCommand(query, conn1))
                {
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            oracleHome = dataReader.GetString(0);
                        }
                    }
                }

                conn1.Close();
            }
            catch (Exception ex)
            {
                Logger.LogDebug("GetOracleHome Error: {Message}", ex.Message);
                oracleHome = "";
            }
        }

        return oracleHome;
    }
}
