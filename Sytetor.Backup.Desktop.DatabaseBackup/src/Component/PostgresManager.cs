/*
 * Backs up PostgreSQL databases by running pg_dump, and uses Npgsql to test connections and list
 * databases. BackupDbAsync passes the item through the base class's CheckBackupFileAsync with
 * "pgsql", splits the server address into host and port, and has BackupDatabase build a connection
 * URI and run pg_dump into the item's backup file path. It then hands the item to
 * UpdateBackupFileAsync. CheckConnectionAsync and GetDbListAsync share BuildConnectionString.
 * Connection-test failures are sorted into categories by ClassifyPostgresException.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class PostgresManager : DbManagerBase
    {
        public PostgresManager(ILifetimeScope lifetimeScope,
            IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<File, long> fileRepository) : base(lifetimeScope, taskDbRepo, fileRepository)
        {
        }
        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, System.Threading.CancellationToken ct = new())
        {
            db = await CheckBackupFileAsync(db, "pgsql");
            try
            {
                // Only the first colon-separated part is the host: "db1:5433" gives server "db1"
                // and port "5433", while "db1" alone gives an empty port, which BackupDatabase
                // then leaves out of the URI.
                var infoSplit = info.ServerAddress.Split(':');
                string server = infoSplit[0];
                string port = infoSplit.Length > 1 ? infoSplit[1] : string.Empty;
                BackupDatabase(server, port, info.UserName, info.Password, db.DbName, db.BackupFile.Path, Path.Join(AppDomain.CurrentDomain.BaseDirectory, "ExternalLibraries"));
                return await UpdateBackupFileAsync(db);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Native postgres backup error! Db: {DatabaseBackupItemName}", db.DbName);
                // The error is logged with the database name, then rethrown with its original
                // stack, so callers still see the backup fail.
                throw;
            }
        }

        public override async Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
        {
            string connString = BuildConnectionString(info);
            var connection = new NpgsqlConnection(connString);
            try
            {
                await connection.OpenAsync();
                await connection.CloseAsync();
                return ConnectionTestResult.Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Postgres Sql connection test error: {serverAddress}, User: {userName}", info.ServerAddress, info.UserName);
                // Test failures are returned as a result with a category, message and exception
                // instead of being thrown.
                return ConnectionTestResult.Fail(ClassifyPostgresException(ex), ex.Message, ex);
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }
        private static ConnectionErrorCategory ClassifyPostgresException(Exception exception)
        {
            // Walks the exception and its inner exceptions outward-in, and the first recognised
            // type decides the category.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is PostgresException pgEx)
                {
                    // The SQL states are the standard codes 28P01 and 28000 for rejected logins
                    // and 3D000 for a missing database. Any other server-reported state counts as
                    // Unknown.
                    switch (pgEx.SqlState)
                    {
                        case PostgresErrorCodes.InvalidPassword:
                        case PostgresErrorCodes.InvalidAuthorizationSpecification:
                            return ConnectionErrorCategory.InvalidCredentials;
                        case PostgresErrorCodes.InvalidCatalogName:
                            return ConnectionErrorCategory.DatabaseNotFound;
                        default:
                            return ConnectionErrorCategory.Unknown;
                    }
                }

                if (current is SocketException)
                    return ConnectionErrorCategory.NetworkUnreachable;

                // A server-reported error has already returned above, so this only catches
                // client-side Npgsql failures, such as a refused or dropped connection, and treats
                // them as unreachable.
                if (current is NpgsqlException && current is not PostgresException)
                    return ConnectionErrorCategory.NetworkUnreachable;
            }

            return ConnectionErrorCategory.Unknown;
        }

        public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            var dbList = new List<string>();
            string connString = BuildConnectionString(info);
            var connection = new NpgsqlConnection(connString);
            try
            {
                await connection.OpenAsync();
                // Template databases such as template0 and template1 are left out, and the names
                // come back sorted alphabetically.
                var command = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datistemplate = false ORDER BY datname;", connection);
                try
                {
                    var reader = await command.ExecuteReaderAsync();
                    try
                    {
                        while (reader.Read())
                        {
                            string dbName = reader.GetString(0);
                            dbList.Add(dbName);
                        }
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            await reader.DisposeAsync();
                        }
                    }
                    // The list is returned from inside the try blocks, so the reader, command and
                    // connection are disposed in that order before the caller gets it.
                    return dbList;
                }
                finally
                {
                    if (command != null)
                    {
                        await command.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }

        private static string BuildConnectionString(DatabaseConnectionInfo info)
        {
            // The server address goes into Host unchanged, port part included. This is unlike the
            // backup path, which splits it.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = info.ServerAddress,
                Username = info.UserName,
                Password = info.Password,
                Database = "postgres"
            };
            return builder.ConnectionString;
        }

        public string BackupDatabase(string server, string port, string user, string password, string databaseName, string backupFilePath, string backupCommandDir)
        {
            // Percent-encoding keeps URI delimiters in credentials from breaking the URI. For
            // example, the password "p@ss:1" becomes "p%401" with the colon as "%3A". Null values
            // become empty strings.
            string escapedUser = Uri.EscapeDataString(user ?? string.Empty);
            string escapedPassword = Uri.EscapeDataString(password ?? string.Empty);
            string escapedDatabase = Uri.EscapeDataString(databaseName ?? string.Empty);
            string options = string.IsNullOrWhiteSpace(port) ? $"--dbname=postgresql://{escapedUser}:{escapedPassword}@{server}/{escapedDatabase} -F c -b -f \"{backupFilePath}\"" : $"--dbname=postgresql://{escapedUser}:{escapedPassword}@{server}:{port}/{escapedDatabase} -F c -b -f \"{backupFilePath}\"";
            // The Windows build ships pg_dump.exe beside the agent; elsewhere the client tools are on the path.
            var pgDump = Context.Runtime.CurrentPlatform == Interoperability.Domains.Common.Platform.Windows ? Path.Join(backupCommandDir, "pg_dump.exe") : "pg_dump";
            // The output path is returned unchanged. BackupDbAsync ignores it and relies on the
            // item's BackupFile instead.
            Context.Runtime.ExecuteProcess(pgDump, options, true, true);
            return backupFilePath;
        }
    }
}
