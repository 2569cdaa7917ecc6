/*
 * Backs up a MongoDB database by running an external mongodump executable and packing its output
 * folder into a .tar.gz archive. It also uses the MongoDB driver to list databases and test
 * connections. BackupDbAsync splits the server address into host and port, then calls
 * BackupDatabase. BackupDatabase runs mongodump into the task's temporary directory and passes the
 * dumped folder to CreateGzip, which first writes a tar and then wraps it in gzip. The base-class
 * calls CheckBackupFileAsync and UpdateBackupFileAsync come before and after the dump.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using SharpCompress.Writers;
using SharpCompress.Common;
using SharpCompress.Archives;
using SharpCompress.Archives.Tar;
using System.IO;
using System.IO.Compression;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class MongoManager : DbManagerBase
    {
        public MongoManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository) : base(lifetimeScope, taskDbRepo, fileRepository)
        {
        }
        /// <summary>
        /// Credentials are escaped so that reserved characters cannot break the URI; a password
        /// "p@ss" becomes "p%40ss". The address is used as given, port included.
        /// </summary>
        private string GetConnectionString(string serverAddress, string userName, string password)
        {
            if (!string.IsNullOrEmpty(userName) &&
                !IsAnonymous(userName, password))
            {
                return $"mongodb://{Uri.EscapeDataString(userName)}:{Uri.EscapeDataString(password)}@{serverAddress}";
            }
            return "mongodb://" + serverAddress;
        }
        /// <summary>
        /// The port is optional: server "db1" with port "27018" gives "db1:27018", and an empty
        /// port leaves the host alone so the URI carries no port.
        /// </summary>
        private string GetConnectionString(string server, string port, string userName, string password)
        {
            var address = string.IsNullOrEmpty(port) ? server : $"{server}:{port}";
            if (!string.IsNullOrEmpty(userName) && !IsAnonymous(userName, password))
            {
                return $"mongodb://{Uri.EscapeDataString(userName)}:{Uri.EscapeDataString(password)}@{address}";
            }
            return "mongodb://" + address;
        }
        /// <summary>
        /// The match ignores case, so "Anonymous"/"ANONYMOUS" counts, but both values must match
        /// for the connection string to omit credentials.
        /// </summary>
        private bool IsAnonymous(string userName, string password)
        {
            if (userName.ToLower() == "anonymous" && password.ToLower() == "anonymous")
                return true;
            return false;
        }

        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
        {
            // The "tar.gz" extension passed here matches the archive CreateGzip produces.
            db = await CheckBackupFileAsync(db, "tar.gz");
            // "db1:27018" splits into host "db1" and port "27018". Without a colon the port
            // becomes empty, and only the first two pieces are used.
            var serverAddressInfo = info.ServerAddress.Split(':');
            var archivePath = BackupDatabase(serverAddressInfo[0], serverAddressInfo.Length > 1 ? serverAddressInfo[1] : string.Empty, info.UserName, info.Password,
                db.DbName, db.DatabaseBackupTask.BackupTempDirectory, Path.Join(AppDomain.CurrentDomain.BaseDirectory, "ExternalLibraries"), db.Id);
            // An empty path means CreateGzip found no dump folder. It becomes an exception instead
            // of an empty backup record.
            if (string.IsNullOrEmpty(archivePath))
                throw new InvalidOperationException($"mongodump produced no backup for database {db.DbName}.");
            return await UpdateBackupFileAsync(db);

        }

        public override Task<ConnectionTestResult> CheckConnectionAsync(DatabaseConnectionInfo info)
        {
            try
            {
                var connectionString = GetConnectionString(info.ServerAddress, info.UserName, info.Password);
                var client = new MongoClient(connectionString);
                var cluster = client.Cluster;
                client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                var state = cluster.Description.State;

                // The driver connects lazily, so a ping is sent first to reach the server; only
                // Connected counts as success, and any other state is reported as unreachable.
                if (state == MongoDB.Driver.Core.Clusters.ClusterState.Connected)
                {
                    return Task.FromResult(ConnectionTestResult.Ok());
                }

                return Task.FromResult(ConnectionTestResult.Fail(
                    ConnectionErrorCategory.ServerUnreachable,
                    $"Mongo cluster state: {state}"));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Mongo connection test error: {serverAddress}, User: {userName}", info.ServerAddress, info.UserName);
                // The message and exception are passed on, and the category comes from walking the
                // exception chain.
                return Task.FromResult(ConnectionTestResult.Fail(ClassifyMongoException(ex), ex.Message, ex));
            }
        }

        /// <summary>
        /// Each exception is checked from the outermost inward, and the first match wins. A
        /// "MongoConnectionException" returns ServerUnreachable before any inner authentication
        /// exception is reached. An "...AuthenticationException" returns AuthenticationFailed,
        /// because that test comes before the "Connection" test.
        /// </summary>
        private static ConnectionErrorCategory ClassifyMongoException(Exception exception)
        {
            var current = exception;
            while (current != null)
            {
                var typeName = current.GetType().Name;
                if (typeName.Contains("Authentication", StringComparison.OrdinalIgnoreCase))
                    return ConnectionErrorCategory.AuthenticationFailed;

                if (typeName.Contains("Connection", StringComparison.OrdinalIgnoreCase))
                    return ConnectionErrorCategory.ServerUnreachable;

                if (current is TimeoutException || current is System.Net.Sockets.SocketException)
                    return ConnectionErrorCategory.ServerUnreachable;

                current = current.InnerException;
            }

            // Reached when no exception in the chain matched any test.
            return ConnectionErrorCategory.Unknown;
        }


        /// <summary>
        /// The unsplit address goes straight into the URI here, and each name is also written to
        /// the console. A server with no databases yields an empty list.
        /// </summary>
        public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {

            var connectionString = GetConnectionString(info.ServerAddress, info.UserName, info.Password);
            var client = new MongoClient(connectionString);
            var databases = await client.ListDatabaseNamesAsync();
            var dbList = new List<string>();
            await databases.ForEachAsync(db =>
            {
                dbList.Add(db);
                Console.WriteLine(db);
            });
            return dbList;
        }

        public string BackupDatabase(string server, string port, string user, string password, string databaseName, string backupFilePath, string backupCommandDir, long fileId)
        {
            var connectionString = GetConnectionString(server, port, user, password);
            connectionString = connectionString + "/" + databaseName;
            var mongodumpPath = Path.Join(backupCommandDir, "mongodump.exe");
            var outputPath = backupFilePath;

            // ArgumentList passes each argument separately, so paths with spaces need no manual
            // quoting.
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = mongodumpPath,
                ArgumentList = { $"--uri={connectionString}", $"--out={outputPath}", "--gzip" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                // Standard error is drained asynchronously while standard output is read. Reading
                // both pipes one after the other could stall the child once the unread pipe's
                // buffer filled.
                var errorTask = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                var error = errorTask.GetAwaiter().GetResult();
                // The exit code is only logged. Whether a backup exists is decided afterwards by
                // CreateGzip finding the dump folder.
                process.WaitForExit();

                Logger.LogDebug("Mongo Output: {Output}", output);
                Logger.LogDebug("Error: {Error}", error);
                Logger.LogDebug("Exit Code: {Code}", process.ExitCode);
            }
            // mongodump writes its files into a subfolder named after the database under the --out
            // directory, which is the folder CreateGzip looks for.
            return CreateGzip(databaseName, outputPath, fileId);

        }
        private string CreateGzip(string databaseName, string backupPath, long fileId)
        {
            var folderPath = Path.Join(backupPath, databaseName);
            // Adding fileId keeps archives of the same database apart; database "sales" with id 42
            // gives "sales_42.tar" and "sales_42.tar.gz".
            var tarFilePatch = Path.Join(backupPath, $"{databaseName}_{fileId}.tar");
            var tarGzFilePatch = Path.Join(backupPath, $"{databaseName}_{fileId}.tar.gz");
            if (!System.IO.Directory.Exists(folderPath))
            {
                Logger.LogDebug("Backup directory not found.");
                return string.Empty;
            }

            // The tar must be complete and its stream closed before compression reads it. The
            // intermediate .tar stays next to the .tar.gz.
            CreateTarFromDirectory(folderPath, tarFilePatch);
            CompressTarToGzip(tarFilePatch, tarGzFilePatch);
            Logger.LogDebug("Stored in .tar.gz format after compressing the folder.");
            return tarGzFilePatch;
        }

        private void CreateTarFromDirectory(string sourceDirectory, string tarFile)
        {
            using (var tarFileStream = System.IO.File.OpenWrite(tarFile))
            {
                // No compression at the tar stage, since gzip is applied as a separate step.
                // AllDirectories includes files in nested folders.
                using (var writer = WriterFactory.Open(tarFileStream, ArchiveType.Tar, CompressionType.None))
                {
                    writer.WriteAll(sourceDirectory, "*", SearchOption.AllDirectories);
                }
            }
        }
        private void CompressTarToGzip(string tarFile, string gzipFile)
        {
            using (var fileToCompress = new FileStream(tarFile, FileMode.Open, FileAccess.Read))
            using (var compressedFileStream = new FileStream(gzipFile, FileMode.Create, FileAccess.Write))
            using (var compressionStream = new System.IO.Compression.GZipStream(compressedFileStream, System.IO.Compression.CompressionLevel.NoCompression))
            {
                fileToCompress.CopyTo(compressionStream);
            }
        }

    }
}
