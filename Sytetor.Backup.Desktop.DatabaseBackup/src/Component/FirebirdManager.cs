/*
 * Backs up Firebird databases through the Firebird services API, tests connections and lists
 * candidate database files. BackupDbAsync prepares the target through the base class, points the
 * connection at the item's database, runs the backup into the prepared path, then refreshes and
 * saves the file metadata. Connection strings for both the backup and the connection check come
 * from one builder that splits an optional port off the server address.
 */
using Autofac;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using System.Data;
using System.Data.Common;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class FirebirdManager : DbManagerBase

    {
        /// <summary>
        /// Used only by GetDbListAsync to find .fdb files.
        /// </summary>
        private readonly IFileSystemSearchService _fileSearch;

        public FirebirdManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<File, long> fileRepository, IFileSystemSearchService fileSearch)
            : base(lifetimeScope, taskDbRepo, fileRepository)
        {
            _fileSearch = fileSearch;
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info,
            DatabaseBackupItem db,
            CancellationToken ct = default)
        {
            // Must run first: it assigns BackupFile.Path, which the backup file list below reads.
            db = await CheckBackupFileAsync(db, "fbak");
            // Overwrites DbPath on the caller's info object, so the connection string targets this
            // item's database.
            info.DbPath = db.DbName;
            // IgnoreLimbo lets the backup pass over transactions left in limbo instead of stopping
            // on them.
            var backupSvc = new FbBackup
            {
                ConnectionString = GetConnectionString(info),
                Verbose = false,
                Options = FbBackupFlags.IgnoreLimbo,
            };
            backupSvc.BackupFiles.Add(new FbBackupFile(db.BackupFile.Path, 2048));
            await backupSvc.ExecuteAsync(ct);
            // A fixed ten-second pause sits between the backup finishing and reading the file's
            // size and write time from disk.
            await Task.Delay(10000);
            return await UpdateBackupFileAsync(db);
        }

        public override async Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
        {
            try
            {
                var dbCon = new FbConnection(GetConnectionString(info));
                await dbCon.OpenAsync();
                await dbCon.CloseAsync();
                return ConnectionTestResult.Ok();
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed port in the address, is mapped to a failure
                // category and returned rather than thrown.
                var failure = FirebirdManagerExtended.ClassifyFirebirdException(ex);
                return ConnectionTestResult.Fail(failure, ex.Message, ex);
            }
        }

        public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            // Searches for files with the .fdb extension; the path of each match becomes one entry
            // of the returned list.
            var searchRequestData = _fileSearch.Context.MessageFactory.CreateSearchRequestData(new[] { ".fdb" }, true);
            var searchRequest = _fileSearch.Context.MessageFactory.CreateServiceRequest(this, searchRequestData);
            var searchResult = (await _fileSearch.SearchAsync(searchRequest)).Data.ToList();
            return searchResult.Select(x => x.Path);
        }

        private string GetConnectionString(string serverAddress, string userName, string password, string dbPath)
        {
            var dataSource = serverAddress;
            // Port 3050 is used when the address has no colon. Example: db.local:3051 gives
            // DataSource db.local and port 3051; a non-numeric port makes int.Parse throw, and
            // parts after a second colon are ignored.
            var port = 3050;
            if (serverAddress.Contains(':'))
            {
                var serverInfos = serverAddress.Split(':');
                dataSource = serverInfos[0];
                port = int.Parse(serverInfos[1]);
            }

            // Charset NONE is set explicitly on every connection string built here.
            var connectionString = new FbConnectionStringBuilder
                {
                    UserID = userName,
                    Port = port,
                    DataSource = dataSource,
                    Database = dbPath,
                    Password = password,
                    Charset = "NONE",
                }
                .ToString();
            return connectionString;
        }

        private string GetConnectionString(DatabaseConnectionInfo info)
        {
            return GetConnectionString(info.ServerAddress, info.UserName, info.Password, info.DbPath);
        }
    }
