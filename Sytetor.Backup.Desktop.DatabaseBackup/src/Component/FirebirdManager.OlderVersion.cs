/*
 * Backs up Firebird databases into ".fbak" files and lists candidate databases. BackupDbAsync
 * first lets the base class prepare the file path. It then runs the Firebird backup service with a
 * connection string built from the server address, and finally lets the base class record size and
 * timestamp. CheckConnectionAsync tests credentials by opening and closing a connection.
 * GetDbListAsync does not query the server; it searches the file system for ".fdb" files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using FirebirdSql.Data.FirebirdClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FirebirdSql.Data.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class FirebirdManager : DbManagerBase
    {
        private readonly IFileSystemSearchService _fileSearch;

        public FirebirdManager(
            ILifetimeScope lifetimeScope,
            IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo,
            IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository,
            IFileSystemSearchService fileSearch) :
            base(lifetimeScope, taskDbRepo, fileRepository)
        {
            _fileSearch = fileSearch;
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
        {
            db = await CheckBackupFileAsync(db, "fbak");
            // The item's DbName overwrites DbPath on the caller's info object, so the connection
            // targets the database being backed up.
            info.DbPath = db.DbName;
            var fbBackup = new FbBackup
            {
                ConnectionString = GetConnectionString(info),
                Verbose = false,
                Options = FbBackupFlags.IgnoreLimbo
            };
            fbBackup.BackupFiles.Add(new FbBackupFile(db.BackupFile.Path, 2048));
            await fbBackup.ExecuteAsync(ct);
            // The fixed ten-second wait runs before UpdateBackupFileAsync reads the file's size
            // and write time.
            await Task.Delay(10000);
            return await UpdateBackupFileAsync(db);
        }

        public override async Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string dbPath = null)
        {
            try
            {
                // Any failure, including a non-numeric port in the address, is caught and reported
                // as false.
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
            var searchRequestData = _fileSearch.Context.MessageFactory.CreateSearchRequestData(new[] { ".fdb" }, true);
            var serviceRequest = _fileSearch.Context.MessageFactory.CreateServiceRequest(this, searchRequestData);
            // Only the paths of the found files are returned.
            return (await _fileSearch.SearchAsync(serviceRequest)).Data.ToList().Select(x => x.Path);
        }

        private string GetConnectionString(string serverAddress, string userName, string password, string dbPath)
        {
            var server = serverAddress;
            var port = 3050;
            if (serverAddress.Contains(':'))
            {
                var parts = serverAddress.Split(':');
                server = parts[0];
                port = int.Parse(parts[1]);
            }

            return new FbConnectionStringBuilder
            {
                UserID = userName,
                Port = port,
                DataSource = server,
                Database = dbPath,
                Password = password,
                Charset = "NONE",

            }.ToString();
        }

        private string GetConnectionString(DatabaseConnectionInfo info)
        {
            // Uses the same server parsing and builder as the connection test, with DbPath as the
            // database.
            return GetConnectionString(info.ServerAddress, info.UserName, info.Password, info.DbPath);
        }
    }
}
