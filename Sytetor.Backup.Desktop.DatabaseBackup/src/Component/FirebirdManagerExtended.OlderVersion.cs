/*
 * Backs up Firebird databases and lists Firebird database files found on disk. A backup first
 * reads the server version over a normal connection. It then runs a service-based backup, using an
 * older client library for 2.0 servers and a streamed backup otherwise. If that throws, it falls
 * back to bundled gbak executables in turn, trying the folder matching the detected version first,
 * until one leaves a non-empty backup file. The connection test, the version probe and the backup
 * all build their connection strings with the same private builder, and the database listing
 * relies on the injected file search service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class FirebirdManagerExtended : FirebirdManager
{
    /// <summary>
    /// Folder names under ExternalLibraries that may hold a gbak executable. The numeric suffix
    /// after "Firebird_" is also parsed to order the fallback attempts, so every entry must keep
    /// that form.
    /// </summary>
    private readonly string[] _backupUtilityPaths = {
        "Firebird_2.0",
        "Firebird_2.1",
        "Firebird_2.5",
        "Firebird_3.0",
        "Firebird_4.0",
        "Firebird_5.0"
    };

    /// <summary>
    /// Kept in addition to being passed to the base, so GetDbListAsync can reach the search
    /// service's own context.
    /// </summary>
    private readonly IFileSystemSearchService _fileSearch;

    public FirebirdManagerExtended(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
        IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository, IFileSystemSearchService fileSearch) : base(lifetimeScope, taskDbRepo,
        fileRepository, fileSearch)
    {
        _fileSearch = fileSearch;
    }

    public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
    {
        //Create empty '.fbak' file for shadow copy service to work
        //because if no file exists, shadow copy service wouldn't return any file metadata.
        db = await CheckBackupFileAsync(db, "fbak");

        // From here on the connection strings target the item's database, because
        // GetConnectionString(info) reads DbPath.
        info.DbPath = db.DbName;

        // Declared outside the try so the fallback in catch can use the detected version. If the
        // probe fails first, the version stays empty and no folder gets priority.
        var serverVersion = string.Empty;
        string fireBirdVersion = string.Empty;
        try
        {
            //*Firebird version parameter doesn't exists in FirebirdSql.Data.FirebirdClient library
            //So adding a console extra parameter to solve this issue.
            var connection = new FbConnection(GetConnectionString(info));
            await connection.OpenAsync(ct);
            serverVersion = connection.ServerVersion.ToLowerInvariant();
            // Takes the three characters after "firebird ", so a version string containing
            // "firebird 2.5/tcp" yields "2.5". This must equal a folder suffix in
            // _backupUtilityPaths to give that folder priority. A string too short for the
            // computed range throws, which is caught below and leads to the fallback.
            fireBirdVersion = serverVersion.Substring(serverVersion.IndexOf("firebird ") + "firebird ".Length, 3).Trim();
            bool useOldVersionClient = connection.ServerVersion.ToLowerInvariant().Contains("firebird 2.0/tcp");
            // The probe connection is closed before the backup service opens its own.
            await connection.CloseAsync();

            if (useOldVersionClient)
            {
                //Manually releasing services resources is required
                //Otherwise second backup task will fail with access error
                var backupService = new FirebirdCore.Data.Services.FbBackup(null);
                backupService.ConnectionString = GetConnectionString(info);
                backupService.Verbose = false;
                backupService.Options = FirebirdCore.Data.Services.FbBackupFlags.IgnoreLimbo | FirebirdCore.Data.Services.FbBackupFlags.NoDatabaseTriggers;
                backupService.ServiceOutput += (_, e) =>
                {
                    Logger.LogDebug("Firebird service output: {Message}", e.Message);
                };
                backupService.BackupFiles.Add(new FirebirdCore.Data.Services.FbBackupFile(db.BackupFile.Path, null));
                backupService.Execute();
            }
            else
            {
                // File.Create truncates the placeholder made by CheckBackupFileAsync. await using
                // closes the stream when the else block ends, whether the backup completes or
                // throws.
                await using var output = System.IO.File.Create(db.BackupFile.Path);

                var backupService = new FbStreamingBackup(null);
                backupService.ConnectionString = GetConnectionString(info);
                backupService.OutputStream = output;
                backupService.Options = FbBackupFlags.IgnoreLimbo | FbBackupFlags.NoDatabaseTriggers;
                backupService.ServiceOutput += (_, e) =>
                {
                    Logger.LogDebug("Firebird service output: {Message}", e.Message);
                };
                backupService.InfoMessage += (_, e) =>
                {
                    Logger.LogDebug("Firebird info message: {Message}", e.Message);
                };
                // Cancelling ct during the streamed backup surfaces as OperationCanceledException,
                // which the catch filter lets escape instead of falling back.
                await backupService.ExecuteAsync(ct);
            }
        }
        catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Any failure other than a requested cancellation lands here, including a failed
            // version probe. The partial or placeholder file is removed before gbak writes a fresh
            // one.
            Logger.LogError(e, "Firebird backup failed! Db: {DatabaseBackupItemName}", db.DbName);
            TryBackupFileDelete(db);

            //Try other methods such as console utility.
            var firebirdBackupUtilityPaths = _backupUtilityPaths
                .OrderByDescending(item => item == "Firebird_" + fireBirdVersion ? 100 : float.Parse(item.Replace("Firebird_", "")));

            // The folder matching the detected version scores 100 and comes first, and the rest
            // follow by version descending. With "2.5" the order is 2.5, 5.0, 4.0, 3.0, 2.1, 2.0.
            foreach (var utilityFolder in firebirdBackupUtilityPaths)
            {
                var firebirdBackupUtilityPath = Path.Join(Context.Runtime.ExecutionPath, "ExternalLibraries", utilityFolder, "gbak");
                Logger.LogDebug("Trying alternative backup routine.. Db: {DbName}, Utility used: {FirebirdBackupUtilityPath}", db.DbName, firebirdBackupUtilityPath);
                // The address's colon becomes a slash to form gbak's host/port:service_mgr
                // argument, so "host:3051" gives "host/3051:service_mgr". Credentials go through
                // QuoteArgument so that spaces or quotes in them stay within one argument.
                var firebirdParameters = $"-backup -service {info.ServerAddress.Replace(':', '/')}:service_mgr -user {QuoteArgument(info.UserName)} -password {QuoteArgument(info.Password)} \"{info.DbPath}\" \"{db.BackupFile.Path}\"";
                try
                {
                    Context.Runtime.ExecuteProcess(firebirdBackupUtilityPath, firebirdParameters, true, false, default);
                    // Success is judged only by a non-empty output file, since the file may
                    // already exist empty; otherwise the loop moves on to the next folder.
                    if (System.IO.File.Exists(db.BackupFile.Path) && new FileInfo(db.BackupFile.Path).Length > 0)
                    {
                        Logger.LogDebug("Alternative backup routine succeeded.. Db: {DbName}, Utility used: {FirebirdBackupUtilityPath}", db.DbName, firebirdBackupUtilityPath);
                        break;
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogError(exception, "Firebird alternative backup routine failed! Db: {DatabaseBackupItemName}, Utility used: {firebirdBackupUtilityPath}", db.DbName, firebirdBackupUtilityPath);
                    // A thrown utility error removes its partial file before the next folder is
                    // tried.
                    TryBackupFileDelete(db);
                }
            }

            //If there is no 'backup' file after all actions, log and clean up.
            if(!System.IO.File.Exists(db.BackupFile.Path) || new FileInfo(db.BackupFile.Path).Length == 0)
            {
                // Reached when every attempt failed. The item is still passed to
                // UpdateBackupFileAsync below, so the caller receives it even without a backup
                // file.
                Logger.LogError("Firebird backup failed! Db: " + db.DbName);
                TryBackupFileDelete(db);
            }
        }

        return await UpdateBackupFileAsync(db);
    }

    public override async Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string? dbPath = null)
    {
        try
        {
            // Any exception, including a non-numeric port in serverAddress, is reported as false
            // rather than thrown.
            var connection = new FbConnection(GetConnectionString(serverAddress, userName, password, dbPath));
            await connection.OpenAsync();
            await connection.CloseAsync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
    {
        //Get database names 
        var fileSystemContext = ((IComponent<IFileSystemContext>)_fileSearch).Context;
        // Searches for .fdb and .srv files; the flag is true only when no preferred search
        // provider is configured.
        var searchRequestData = fileSystemContext.MessageFactory.CreateSearchRequestData(new[] { ".fdb", ".srv" },
            string.IsNullOrWhiteSpace(Context.Runtime.Configuration.PreferredFileSystemSearchProvider));
        var serviceRequest = fileSystemContext.MessageFactory.CreateServiceRequest(this, searchRequestData);

        var searchResponse = await _fileSearch.SearchAsync(serviceRequest);
        var databaseFiles = searchResponse.Data.ToList();

        //Select s.fdb and s.srv separately to prevent bad backup files!!!
        if (databaseFiles.Count > 0)
        {
            // Excludes files named security followed by optional digits, case-insensitively and
            // only after a backslash, such as C:\Firebird\security3.fdb. This sequence is
            // evaluated lazily, unlike the list returned below.
            return databaseFiles.Where(x => !Regex.IsMatch(x.Path, @"(?i)\\security[0-9]*\.(fdb|srv)$"))
                .Select(x => x.Path);
        }


        // Reached only when nothing was found, so this returns an empty list.
        return databaseFiles.Select(x => x.Path).ToList();
    }

    /// <summary>
    /// Quotes a value for a Windows command line. Backslashes before a quote are doubled and the
    /// quote is escaped, and trailing backslashes are doubled so they don't escape the closing
    /// quote. For example, a"b becomes "a\"b", dir\ becomes "dir\\", and null gives "".
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return $"\"{escaped}\"";
    }

    private string GetConnectionString(string serverAddress, string userName, string password, string dbPath)
    {
        var ipAddress = serverAddress;
        // 3050 is used when the address carries no port.
        var port = 3050;

        if (serverAddress.Contains(':'))
        {
            // Only the first two parts are used, so "host:3051" gives host and port 3051; a
            // non-numeric port makes int.Parse throw FormatException.
            var splittedServerAddress = serverAddress.Split(':');

            ipAddress = splittedServerAddress[0];
            port = int.Parse(splittedServerAddress[1]);
        };

        return new FbConnectionStringBuilder()
        {
            UserID = userName,
            Port = port,
            DataSource = ipAddress,
            Database = dbPath,
            Password = password,
            Charset = "NONE",
            ServerType = 0                                  //Must be 0 for full installed version (not embedded version)
        }.ToString();
    }

    private string GetConnectionString(DatabaseConnectionInfo info) => GetConnectionString(info.ServerAddress, info.UserName, info.Password, info.DbPath);
}
