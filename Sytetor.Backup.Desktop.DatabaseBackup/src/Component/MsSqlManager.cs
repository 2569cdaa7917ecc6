/*
 * Backs up SQL Server databases and inspects the server for the backup program. It writes full
 * native backups through SMO, lists user databases, tests logins and decides whether a database or
 * its backup file uses Transparent Data Encryption. BackupDbAsync resolves the target file through
 * the base class and runs SMO's Backup on a worker thread inside the synchronization helper's
 * activity executor. It then refreshes the file record through the base class. Each encryption
 * probe opens its own SqlClient connection from BuildConnectionString. The SMO connections here
 * use the same trust-certificate, no-encryption settings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

#nullable enable

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// SQL Server implementation of DbManagerBase. The repositories and lifetime scope go to the
    /// base class, and the only state kept here is the synchronization helper.
    /// </summary>
    public class MsSqlManager : DbManagerBase
    {
        /// <summary>
        /// Used only for its CloudActivityExecutor, which wraps the native backup call in
        /// BackupDbAsync.
        /// </summary>
        private readonly ISynchronizationHelper _synchronizationHelper;

        public MsSqlManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<File, long> fileRepository, ISynchronizationHelper synchronizationHelper) : base(lifetimeScope, taskDbRepo, fileRepository)
        {
            _synchronizationHelper = synchronizationHelper;
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(
            DatabaseConnectionInfo info,
            DatabaseBackupItem db,
            CancellationToken ct = default)
        {
            // The item returned by the base class replaces db, and its BackupFile.Path becomes the
            // single file device of the backup below.
            db = await CheckBackupFileAsync(db, "bak");

            var backup = new Microsoft.SqlServer.Management.Smo.Backup()
            {
                Action = BackupActionType.Database,
            };

            backup.Devices.AddDevice(db.BackupFile.Path, DeviceType.File);
            backup.BackupSetName = "Database backup";
            backup.BackupSetDescription = "Full backup application";
            backup.Database = db.DbName;
            // Initialize set to true makes SMO write the backup with INIT, so earlier backup sets
            // in the same file are overwritten and not appended.
            backup.Initialize = true;

            var connection = new ServerConnection(new SqlConnectionInfo(info.ServerAddress, info.UserName, info.Password)
            {
                TrustServerCertificate = true,
                EncryptConnection = false
            });
            // A StatementTimeout of 0 lifts the SMO statement time limit, so a long BACKUP
            // DATABASE is not cut off by the client.
            connection.StatementTimeout = 0;
            var server = new Server(connection);

            Logger.LogDebug("Native SQL backup starting.. Db: {DbName}", db.DbName);
            (await _synchronizationHelper.CloudActivityExecutor.TryActivityAsync<bool>((CancellationToken token) =>
            {
                try
                {
                    Logger.LogDebug("Native SQL backup starting in a separated thread.. Db: {DbName}", db.DbName);
                    // SqlBackup blocks, so it runs on a pool thread while this delegate waits. If
                    // token is cancelled, Wait throws, and the catch below turns that into a false
                    // result as it does for any backup error.
                    Task.Run(() => backup.SqlBackup(server), token).Wait(token);
                    Logger.LogDebug("Separated backup thread is ended.. Db: {DbName}", db.DbName);
                }
                catch (Exception exception)
                {
                    exception.Log("Native sql backup exception!", Logger, this);
                    return Task.FromResult(false);
                }

                return Task.FromResult(true);
            }, $"SQL native backup for database: {db.DbName}",
                null,
                null,
                (exception) =>
                {
                    Logger.LogError(exception, "Native sql backup error! Db: {DatabaseBackupItemName}", db.DbName);
                    return Task.FromResult(new ActivityDirective()
                    {
                        Comments = ",",
                        SuggestedFlow = ActivityFlow.Abort
                    });
                },
                null,
                null,
                TimeSpan.FromHours(7),
                0u,
                (UInt32)TimeSpan.FromSeconds(5).TotalMilliseconds,
                null,
                Microsoft.Extensions.Logging.LogLevel.Trace,
                true,
                ct)).ThrowIfNot(true, "Native SQL backup failed!");
            // Runs only after ThrowIfNot has accepted a true result from the activity, so a failed
            // backup never reaches the file-record update.
            db = await UpdateBackupFileAsync(db);
            return db;
        }

        /// <summary>
        /// Detects Transparent Data Encryption (TDE) for a SQL Server backup.
        /// Runs three probes in order through the encryption probe cascade:
        /// <c>RESTORE FILELISTONLY FROM DISK = ...</c> (per-file
        /// <c>TDEThumbprint</c>), the <c>sys.databases.is_encrypted</c> flag and
        /// the <c>sys.dm_database_encryption_keys</c> encryption state.
        /// </summary>
        public override Task<bool?> DetectEncryptionAsync(
            DatabaseConnectionInfo info,
            DatabaseBackupItem db,
            CancellationToken ct = default)
        {
            // The connection string and backup path are captured once, and all three probes below
            // share them.
            var connectionString = BuildConnectionString(info);
            var backupFilePath = db.BackupFile?.Path;
            return RunEncryptionProbeCascadeAsync(
                // Strategy 1: FILELISTONLY TDEThumbprint per file.
                async () =>
                {
                    // File.Exists checks the machine running this code, while RESTORE FILELISTONLY
                    // reads the path on the server. Without a local copy the probe returns null
                    // without contacting the server.
                    if (string.IsNullOrEmpty(backupFilePath) || !System.IO.File.Exists(backupFilePath))
                        return null;

                    try
                    {
                        await using var connection = new SqlConnection(connectionString);
                        await connection.OpenAsync(ct);

                        await using var command = new SqlCommand(
                            "RESTORE FILELISTONLY FROM DISK = @path",
                            connection);
                        command.Parameters.AddWithValue("@path", backupFilePath);

                        await using var reader = await command.ExecuteReaderAsync(ct);
                        // tdeColIndex stays -1 until the first row shows whether a TDEThumbprint
                        // column exists. If it is missing, the loop breaks and the probe yields
                        // null.
                        int tdeColIndex = -1;
                        var anyTde = false;
                        var rowsSeen = false;
                        while (await reader.ReadAsync(ct))
                        {
                            rowsSeen = true;
                            if (tdeColIndex < 0)
                            {
                                // Locate the column once on the first row.
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    if (string.Equals(reader.GetName(i), "TDEThumbprint", StringComparison.OrdinalIgnoreCase))
                                    {
                                        tdeColIndex = i;
                                        break;
                                    }
                                }
                                if (tdeColIndex < 0) break; // engine doesn't expose the column
                            }
                            // One non-null thumbprint in any row makes the result true. For two
                            // file rows with thumbprints NULL and 0x1A…, the result is true. If
                            // every row is NULL, it is false.
                            if (!reader.IsDBNull(tdeColIndex))
                            {
                                anyTde = true;
                            }
                        }

                        Logger.LogDebug(
                            "FILELISTONLY TDE check: {Path} → encrypted={AnyTde} (rows seen: {RowsSeen}, column found: {ColumnFound})",
                            backupFilePath, anyTde, rowsSeen, tdeColIndex >= 0);

                        // No column or no rows: inconclusive, the cascade falls through.
                        return (tdeColIndex >= 0 && rowsSeen) ? (bool?)anyTde : null;
                    }
                    catch (SqlException exception) when (MatchesMissingTdeKey(exception.Message))
                    {
                        Logger.LogDebug(
                            "FILELISTONLY TDE detected via missing-key SqlException for {Path}: {Message}",
                            backupFilePath, exception.Message);
                        return true;
                    }
                },
                // Strategy 2: Catalog query.
                async () =>
                {
                    // Probes 2 and 3 query the live database named db.DbName, not the backup file,
                    // so they still work when no backup file exists locally.
                    await using var connection = new SqlConnection(connectionString);
                    await connection.OpenAsync(ct);

                    await using var command = new SqlCommand(
                        "SELECT is_encrypted FROM sys.databases WHERE name = @db",
                        connection);
                    command.Parameters.AddWithValue("@db", db.DbName);
                    var raw = await command.ExecuteScalarAsync(ct);
                    // ExecuteScalar yields null when no database has this name, and the probe then
                    // returns null. Otherwise is_encrypted 1 gives true and 0 gives false.
                    if (raw == null || raw == DBNull.Value) return (bool?)null;

                    return System.Convert.ToInt32(raw) == 1;
                },
                // Strategy 3: Database encryption key state.
                async () =>
                {
                    await using var connection = new SqlConnection(connectionString);
                    await connection.OpenAsync(ct);

                    await using var command = new SqlCommand(
                        "SELECT encryption_state FROM sys.dm_database_encryption_keys WHERE database_id = DB_ID(@db)",
                        connection);
                    command.Parameters.AddWithValue("@db", db.DbName);
                    var raw = await command.ExecuteScalarAsync(ct);
                    if (raw == null || raw == DBNull.Value) return (bool?)null;

                    var encryptionState = System.Convert.ToInt32(raw);
                    // Any state of 2 or above counts as encrypted. A value of 1 gives false and 3
                    // gives true. A database with no row in the view returns null above.
                    return encryptionState >= 2;
                }
            );
        }

        /// <summary>
        /// Connection string builder for the probe path, with
        /// <c>TrustServerCertificate=True</c> and <c>Encrypt=False</c>.
        /// </summary>
        internal static string BuildConnectionString(DatabaseConnectionInfo info)
        {
            // Null server, user or password become empty strings so the builder accepts them. The
            // trust and encryption flags match the SMO connections in this class.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = info.ServerAddress ?? string.Empty,
                UserID = info.UserName ?? string.Empty,
                Password = info.Password ?? string.Empty,
                TrustServerCertificate = true,
                Encrypt = false
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Does this message indicate that the backup is encrypted with a TDE key
        /// this instance doesn't own? Matches:
        ///
        ///   "Cannot find server certificate with thumbprint '0x...'."
        ///
        /// OR
        ///
        ///   "Cannot find server asymmetric key with thumbprint '0x...'."
        /// </summary>
        internal static bool MatchesMissingTdeKey(string? message)
        {
            // Null or empty messages never match. Otherwise either phrase may appear anywhere in
            // the message, in any letter case.
            if (string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("Cannot find server certificate with thumbprint",
                       StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Cannot find server asymmetric key with thumbprint",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
        {
            try
            {
                // Connect and Disconnect run synchronously, and the result is wrapped in a
                // completed task. Any exception, not only SqlException, becomes a failed result.
                var connection = new ServerConnection(new SqlConnectionInfo(info.ServerAddress, info.UserName, info.Password)
                {
                    TrustServerCertificate = true,
                    EncryptConnection = false
                });
                connection.Connect();
                connection.Disconnect();
                return Task.FromResult(ConnectionTestResult.Ok());
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Sql connection test error: {serverAddress}, User: {userName}", info.ServerAddress,
                    info.UserName);
                return Task.FromResult(ConnectionTestResult.Fail(ClassifySqlException(exception), exception.Message, exception));
            }
        }

        /// <summary>
        /// Classifies a connection failure by walking the inner-exception
        /// chain for a <see cref="SqlException"/> and matching its error
        /// number to a normalized cause:
        /// <list type="bullet">
        /// <item>login/access denied: 233, 4060, 18452, 18456, 18470</item>
        /// <item>wrong server / wrong address: 6, 26</item>
        /// <item>network unreachable: 17, 53, 10060, 11001</item>
        /// <item>unknown: anything else</item>
        /// </list>
        /// </summary>
        internal static ConnectionErrorCategory ClassifySqlException(Exception exception)
        {
            // Walks outward-in through InnerException. For example, an SMO wrapper around a
            // SqlException numbered 18456 yields AuthenticationFailed. A chain with no
            // SqlException falls out of the loop as Unknown.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is SqlException sqlException)
                {
                    // Only the first SqlException found is checked. An unlisted number returns
                    // Unknown at once, and deeper inner exceptions are not examined.
                    switch (sqlException.Number)
                    {
                        case 233:
                        case 4060:
                        case 18452:
                        case 18456:
                        case 18470:
                            return ConnectionErrorCategory.AuthenticationFailed;
                        case 6:
                        case 26:
                            return ConnectionErrorCategory.ServerNotFound;
                        case 17:
                        case 53:
                        case 10060:
                        case 11001:
                            return ConnectionErrorCategory.NetworkUnreachable;
                        default:
                            return ConnectionErrorCategory.Unknown;
                    }
                }
            }

            return ConnectionErrorCategory.Unknown;
        }

        public override Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            Logger.LogDebug("Establishing sql connection... Server Address: {ServerAddress}, Username: {UserName}", info.ServerAddress,
                info.UserName);


#pragma warning disable CS0612, CS0618
            var dbList = new List<string>();
            var connection = new ServerConnection(new SqlConnectionInfo(info.ServerAddress, info.UserName, info.Password)
            {
                TrustServerCertificate = true,
                EncryptConnection = false
            });
            var server = new Server(connection);

            connection.Connect();

            Logger.LogDebug("Sql connection established. Creating database list. Server Address: {ServerAddress}, Username: {UserName}", info.ServerAddress,
                info.UserName);

            // The DateTime.Now pair only times the enumeration for the debug log and does not
            // affect the returned list.
            var start = DateTime.Now;

            // Asks SMO to load IsSystemObject together with the database collection, so the filter
            // below reads a preloaded property for each database.
            server.SetDefaultInitFields(typeof(Database), "IsSystemObject");
            foreach (Database database in server.Databases)
            {
                if (!database.IsSystemObject)
                {
                    dbList.Add(database.Name);
                }
            }

            var finish = DateTime.Now;

            Logger.LogDebug("Database list created. Server Address: {ServerAddress}, Username: {UserName}", info.ServerAddress,
                info.UserName);
            Logger.LogDebug("{Count} database names retrieved in {Time} using SMO...", dbList.Count, finish - start);
#pragma warning restore CS0612, CS0618

            // The list is built synchronously and returned as a completed task. It holds only
            // non-system database names in the order SMO enumerates them.
            return Task.FromResult<IEnumerable<string>>(dbList);
        }

        private async Task<IEnumerable<string>> GetDatabaseListByDirectConnectionAsync(DatabaseConnectionInfo connectionInfo)
        {
            var dbList = new List<string>();
            // This builder sets neither TrustServerCertificate nor Encrypt, so SqlClient's
            // defaults apply, unlike BuildConnectionString.
            var connectionString = new SqlConnectionStringBuilder
            {
                DataSource = connectionInfo.ServerAddress ?? string.Empty,
                UserID = connectionInfo.UserName ?? string.Empty,
                Password = connectionInfo.Password ?? string.Empty
            }.ConnectionString;
            await using var connection = new SqlConnection(connectionString);
            connection.Open();
            await using var sqlCommand =
                new SqlCommand(
                    "SELECT name FROM master.sys.databases WHERE Cast(CASE WHEN name IN ('master', 'model', 'msdb', 'tempdb') THEN 1 ELSE is_distributor END As bit) = 0",
                    connection);
            using var reader = await sqlCommand.ExecuteReaderAsync();
            while (reader.Read())
            {
                // The null-forgiving ToString assumes each name column value is non-null.
                dbList.Add(reader[0].ToString()!);
            }
            return dbList;
        }
    }
}
