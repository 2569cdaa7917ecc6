/*
 * Backs up Firebird databases, tests connections to a Firebird server and lists database files
 * found on disk. BackupDbAsync first opens a connection only to read the server version, then uses
 * the client library's classic backup service for servers reporting "firebird 2.0/tcp" and its
 * streaming backup for the others. If that fails, it deletes the partial output and runs bundled
 * gbak executables one by one, starting with the one that matches the server version, until a
 * non-empty backup file exists. The connection paths all build their connection string through
 * GetConnectionString, which splits an optional port off the server address.
 */
using Autofac;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using FirebirdCore = FirebirdSql;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class FirebirdManagerExtended : FirebirdManager
    {
        /// <summary>
        /// Kept here for GetDbListAsync; the same instance is also passed to the base class.
        /// </summary>
        private readonly IFileSystemSearchService _fileSearch;

        /// <summary>
        /// Folder names under ExternalLibraries that hold gbak. Each must parse as a number once
        /// the "Firebird_" prefix is removed, because the fallback ordering parses them.
        /// </summary>
        private readonly string[] _backupUtilityPaths = new string[]
            {
                        "Firebird_2.0",
                        "Firebird_2.1",
                        "Firebird_2.5",
                        "Firebird_3.0",
                        "Firebird_4.0",
                        "Firebird_5.0",
            };

        public FirebirdManagerExtended(
            ILifetimeScope lifetimeScope,
            IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<File, long> fileRepository,
            IFileSystemSearchService fileSearch) :
            base(lifetimeScope, taskDbRepo, fileRepository, fileSearch)
        {
            _fileSearch = fileSearch;
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
        {
            // The returned item replaces db, and its BackupFile.Path is where every backup route
            // below writes.
            db = await CheckBackupFileAsync(db, "fbak");
            // Mutates the caller's info, so the connection strings and gbak arguments below target
            // this item's database.
            info.DbPath = db!.DbName;

            string r = string.Empty;
            string fireBirdVersion = string.Empty;

            try
            {
                var connection = new FbConnection(GetConnectionString(info));
                await connection.OpenAsync(ct);
                r = connection.ServerVersion.ToLowerInvariant();
                // Takes the three characters after "firebird ". For example, a lowercased version
                // "wi-v2.5.9 firebird 2.5" yields "2.5", which later puts Firebird_2.5 first in
                // the fallback order.
                fireBirdVersion = r.Substring(r.IndexOf("firebird ") + "firebird ".Length, 3).Trim();
                bool useOldVersionClient = connection.ServerVersion.ToLowerInvariant().Contains("firebird 2.0/tcp");
                await connection.CloseAsync();

                if (useOldVersionClient)
                {
                    FirebirdCore.Data.Services.FbBackup backup = new(null);

                    backup.ConnectionString = GetConnectionString(info);
                    backup.Verbose = false;
                    backup.Options = FirebirdCore.Data.Services.FbBackupFlags.IgnoreLimbo | FirebirdCore.Data.Services.FbBackupFlags.NoDatabaseTriggers;
                    backup.ServiceOutput += (_, e) => { Logger.LogDebug("Firebird service output: {Message}", e.Message); };

                    backup.BackupFiles.Add(new FirebirdCore.Data.Services.FbBackupFile(db.BackupFile.Path, default));
                    backup.Execute();
                }
                else
                {
                    // File.Create truncates any existing file. The stream is disposed once the
                    // streaming backup finishes, before the size checks and UpdateBackupFileAsync
                    // read the file.
                    await using (var output = System.IO.File.Create(db.BackupFile.Path))
                    {
                        FbStreamingBackup backup = new FbStreamingBackup();
                        backup.ConnectionString = GetConnectionString(info);
                        backup.OutputStream = output;
                        backup.Options = FbBackupFlags.IgnoreLimbo | FbBackupFlags.NoDatabaseTriggers;
                        backup.ServiceOutput += (_, e) => { Logger.LogDebug("Firebird service output: {Message}", e.Message); };
                        backup.InfoMessage += (_, e) => { Logger.LogDebug("Firebird info message: {Message}", e.Message); };
                        await backup.ExecuteAsync(ct);
                    }
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                Logger.LogError(ex, "Firebird backup failed! Db: {DatabaseBackupItemName}", db.DbName);

                // Removes partial output so the size checks below only see a file written by a
                // gbak run.
                TryBackupFileDelete(db);

                // Try the utility matching the server version first, then the others from newest to oldest.
                var search = _backupUtilityPaths.OrderByDescending(item =>
                {
                    // The matching version scores 100 and the others score their own number. With
                    // "2.5" the order is 2.5, 5.0, 4.0, 3.0, 2.1, 2.0. If no version was read, the
                    // order is simply newest first.
                    return item == $"Firebird_{fireBirdVersion}" ? 100.0f : float.Parse(item.Replace("Firebird_", ""));
                });

                string firebirdBackupUtilityPath = string.Empty;
                foreach (var item in search)
                {
                    firebirdBackupUtilityPath = Path.Join(Context.Runtime.ExecutionPath, "ExternalLibraries", item, "gbak");
                    var arguments = $"-backup -service {info.ServerAddress.Replace(':', '/')}:service_mgr -user {QuoteArgument(info.UserName)} -password {QuoteArgument(info.Password)} \"{info.DbPath}\" \"{db.BackupFile.Path}\"";

                    Logger.LogDebug("Trying alternative backup routine.. Db: {DbName}, Utility used: {FirebirdBackupUtilityPath}", db.DbName, firebirdBackupUtilityPath);
                    try
                    {
                        Context.Runtime.ExecuteProcess(firebirdBackupUtilityPath, arguments, true);

                        // Success is judged by a non-empty output file. A run that throws nothing
                        // but leaves no data simply moves on to the next utility.
                        if (System.IO.File.Exists(db.BackupFile.Path) && new FileInfo(db.BackupFile.Path).Length > 0)
                        {
                            Logger.LogDebug("Alternative backup routine succeeded.. Db: {DbName}, Utility used: {FirebirdBackupUtilityPath}", db.DbName, firebirdBackupUtilityPath);

                            break;
                        }
                    }
                    catch (Exception nex)
                    {
                        Logger.LogError(nex, "Firebird alternative backup routine failed! Db: {DatabaseBackupItemName}, Utility used: {firebirdBackupUtilityPath}", db.DbName, firebirdBackupUtilityPath);

                        // Clears whatever this utility left behind so the next attempt and the
                        // final check start clean.
                        TryBackupFileDelete(db);
                    }
                }

                // Reached after the loop, whether it broke early or ran out of utilities. Failure
                // is only logged and cleaned up, not thrown.
                if (!System.IO.File.Exists(db.BackupFile.Path) || new FileInfo(db.BackupFile.Path).Length == 0)
                {
                    Logger.LogError("Firebird backup failed! Db: " + db.DbName);

                    TryBackupFileDelete(db);
                }
            }

            // Runs on every non-cancelled path, including a failed fallback, so the caller gets
            // the item back whatever the outcome.
            return await UpdateBackupFileAsync(db);
        }

        /// <summary>
        /// Opens and closes one connection. Any exception becomes a Fail result carrying the
        /// category from ClassifyFirebirdException.
        /// </summary>
        public override async Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
        {
            try
            {
                var connection = new FbConnection(GetConnectionString(info));
                await connection.OpenAsync();
                await connection.CloseAsync();

                return ConnectionTestResult.Ok();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Firebird connection test error: {serverAddress}, File Path: {filePath}, User: {userName}", info.ServerAddress, info.DbPath, info.UserName);
                return ConnectionTestResult.Fail(ClassifyFirebirdException(ex), ex.Message, ex);
            }
        }

        // Walk the exception chain and recognize the common credential / network phrasings.
        internal static ConnectionErrorCategory ClassifyFirebirdException(Exception exception)
        {
            // The first exception in the chain that matches wins. At each level the credential
            // phrases are checked before the network ones, so "Your user name and password are not
            // defined" returns Credentials.
            for (var current = exception; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;

                if (message.Contains("user name and password", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("passwords are not defined", StringComparison.OrdinalIgnoreCase)
                    || (message.Contains("login", StringComparison.OrdinalIgnoreCase)
                        && message.Contains("denied", StringComparison.OrdinalIgnoreCase)))
                    return ConnectionErrorCategory.Credentials;

                if (message.Contains("network request", StringComparison.OrdinalIgnoreCase)
                    || current is System.Net.Sockets.SocketException)
                    return ConnectionErrorCategory.Network;
            }

            // Returned when no message or exception type in the chain matched.
            return ConnectionErrorCategory.Unknown;
        }

        /// <summary>
        /// Ignores info and searches the file system for .fdb and .srv files. The second request
        /// argument is true only when no preferred search provider is configured.
        /// </summary>
        public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            var searchRequest = _fileSearch.Context.MessageFactory.CreateSearchRequestData(new[] { ".fdb", ".srv" },
                                                                                            String.IsNullOrWhiteSpace(Context.Runtime.Configuration.PreferredFileSystemSearchProvider));
            var serviceRequest = _fileSearch.Context.MessageFactory.CreateServiceRequest(this, searchRequest);

            // Drops paths ending in a backslash, "security", optional digits and .fdb or .srv,
            // case-insensitively. For example, "C:\Firebird\security3.fdb" is excluded, while
            // "C:\data\security_old.fdb" is kept.
            return (await _fileSearch.SearchAsync(serviceRequest)).Data.ToList()
                .Where(x => !System.Text.RegularExpressions.Regex.IsMatch(x.Path, @"(?i)\\security[0-9]*\.(fdb|srv)$"))
                .Select(x => x.Path);
        }

        /// <summary>
        /// Follows Windows command-line quoting. Backslashes before a quote are doubled and the
        /// quote escaped, and trailing backslashes are doubled so they don't escape the closing
        /// quote. For example, pa"ss becomes "pa\"ss", a\ becomes "a\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var escaped = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Without a colon the port stays 3050. With "db.local:3051" the address splits into
        /// "db.local" and 3051. Only the first two parts of the split are used, and a non-numeric
        /// port makes int.Parse throw.
        /// </summary>
        private string GetConnectionString(string serverAddress, string userName, string password, string dbPath)
        {
            var ip = serverAddress;
            var port = 3050;
            if (serverAddress.Contains(':'))
            {
                var strList = serverAddress.Split(':');
                ip = strList[0];
                port = int.Parse(strList[1]);
            }

            FbConnectionStringBuilder cs = new FbConnectionStringBuilder
            {
                UserID = userName,
                Port = port,
                DataSource = ip,
                Database = dbPath,
                Password = password,
                Charset = "NONE",
                ServerType = FbServerType.Default
            };

            return cs.ToString();
        }

        /// <summary>
        /// Uses info.DbPath as the database; during a backup this has already been set to the
        /// item's DbName.
        /// </summary>
        private string GetConnectionString(DatabaseConnectionInfo info)
        {
            return GetConnectionString(info.ServerAddress, info.UserName, info.Password, info.DbPath);
        }

    }
}
