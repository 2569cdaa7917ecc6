/*
 * Backs up a MongoDB database by running the mongodump executable from the ExternalLibraries
 * folder next to the application, then packing the dump folder it writes into a .tar file and
 * wrapping that in a .tar.gz. BackupDbAsync splits the server address into host and port.
 * BackupDatabase builds a connection URI, runs the tool and waits for it. CreateGzip checks that
 * the dump folder exists before archiving it. Connection checks and database listing use the
 * MongoDB driver, with a URI from the three-argument GetConnectionString.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using Sytetor.Backup.Desktop.Interoperability.Base.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using SharpCompress.Common;
using SharpCompress.Writers;
using System.Diagnostics;
using System.IO.Compression;


namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class MongoManager : DbManagerBase
    {

        public MongoManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository)
            : base(lifetimeScope, taskDbRepo, fileRepository)
        {
            
        }

        private string GetConnectionString(string serverAddress, string userName, string password)
        {
            if (!string.IsNullOrEmpty(userName) && !IsAnonymous(userName, password))
            {

                // The user name and password are escaped, so characters such as '@', ':' or '/'
                // in them cannot change how the URI is parsed.
                return $"mongodb://{Uri.EscapeDataString(userName)}:{Uri.EscapeDataString(password ?? string.Empty)}@{serverAddress}";
            }

            return $"mongodb://" + serverAddress;
        }


        private string GetConnectionString(string server, string port, string userName, string password)
        {
            // The port is appended only when present. Server "db1" with port "27017" gives host
            // "db1:27017"; with an empty port the host is just "db1".
            var host = string.IsNullOrEmpty(port) ? server : $"{server}:{port}";
            if (!string.IsNullOrEmpty(userName) && !IsAnonymous(userName, password))
            {
                return $"mongodb://{Uri.EscapeDataString(userName)}:{Uri.EscapeDataString(password ?? string.Empty)}@{host}";
            }

            return $"mongodb://" + host;
        }

        private bool IsAnonymous(string userName, string password)
        {
            // Both values are lower-cased before comparing, so "Anonymous" or "ANONYMOUS" also
            // counts as the anonymous pair.
            return userName.ToLower() == "anonymous" && password.ToLower() == "anonymous";
        }



        public override async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = new CancellationToken())
        {
            db = await CheckBackupFileAsync(db, "tar.gz");
            // An address such as "db1:27017" splits into host "db1" and port "27017". Without a
            // colon the port is passed as empty and only the host is used.
            var parsed =  info.ServerAddress.Split(':');
            var archivePath = BackupDatabase(parsed[0], parsed.Length > 1 ? parsed[1] : string.Empty, info.UserName, info.Password, db.DbName, db.DatabaseBackupTask.BackupTempDirectory, Path.Join(AppDomain.CurrentDomain.BaseDirectory, "ExternalLibraries"), db.Id);
            // Only the emptiness of the returned path is checked. CreateGzip returns empty when
            // mongodump left no folder for the database, and that case is raised as an exception
            // here.
            if (string.IsNullOrEmpty(archivePath))
                throw new InvalidOperationException($"mongodump produced no backup for database {db.DbName}.");
            return await UpdateBackupFileAsync(db);
        }

        public override async Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string dbPath = null)
        {
            var mongo = new MongoClient(GetConnectionString(serverAddress, userName, password));
            // A ping command proves the server is reachable and the credentials are accepted.
            try
            {
                await mongo.GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1));
                // The ping has already succeeded at this point, so both the Connected and
                // Disconnected cluster states count as success. Any exception from the ping yields
                // false.
                return mongo.Cluster.Description.State == ClusterState.Connected || mongo.Cluster.Description.State == ClusterState.Disconnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override async Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            string connectionString = GetConnectionString(info.ServerAddress, info.UserName, info.Password);

            IList<string> names= new List<string>();
            var mongo = new MongoClient(connectionString);
            // The cursor from ListDatabaseNamesAsync is drained with ForEachAsync, so the list
            // holds every name the server reports, system databases included.
            await (await mongo.ListDatabaseNamesAsync()).ForEachAsync(db =>
            {
                names.Add(db);
                Console.WriteLine(db);
            });
            return names;
        }


        public string BackupDatabase(string server, string port, string user, string password, string databaseName,string backupFilePath, string backupCommandDir, long fileId)
        {
            string connectionString = GetConnectionString(server, port, user, password);
            connectionString += "/" + databaseName;
            string path = Path.Join(backupCommandDir, "mongodump.exe");
            string talvoVelupName =backupFilePath;

            // ArgumentList passes each argument as a separate token, so spaces in the URI or
            // output path need no extra quoting. mongodump writes its files into a subfolder named
            // after the database under the --out path, and --gzip compresses each file on its own.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                ArgumentList = { $"--uri={connectionString}", $"--out={talvoVelupName}", "--gzip" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true

            });

           
          
                // Both pipes are read to the end before WaitForExit so a full output buffer cannot
                // block the child. Stderr is read concurrently with stdout.
                var errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorTask.Result;

                process.WaitForExit();

                Logger.LogDebug("Mongo Output: {Output}", output);
                Logger.LogDebug("Error: {Error}", error);
                // The exit code is only logged. Success is judged afterwards by whether the dump
                // folder exists.
                Logger.LogDebug("Exit Code: {Code}", process.ExitCode);

            return CreateGzip(databaseName, talvoVelupName, fileId);
        }

        private string CreateGzip(string databaseName, string backupPath, long fileId)
        {
            // Example: backupPath "C:\tmp", database "sales" and fileId 42 give source folder
            // C:\tmp\sales, C:\tmp\sales_42.tar and C:\tmp\sales_42.tar.gz. The file id keeps
            // archives of different backup items apart.
            string tarSourceFolder = Path.Join(backupPath, databaseName);
            string tarFileLocation = Path.Join(backupPath, $"{databaseName}_{fileId}.tar");
            string gzipFileLocation = Path.Join(backupPath, $"{databaseName}_{fileId}.tar.gz");
            if (!Directory.Exists(tarSourceFolder))
            {
                Logger.LogDebug("Backup directory not found.");
                return string.Empty;
            }

            CreateTarFromDirectory(tarSourceFolder, tarFileLocation);
            CompressTarToGzip(tarFileLocation, gzipFileLocation);
            Logger.LogDebug("Stored in .tar.gz format after compressing the folder.");

            return gzipFileLocation;
        }






        private void CreateTarFromDirectory(string sourceDirectory, string tarFile)
        {
            using (var fsOut = System.IO.File.OpenWrite(tarFile))
            using (var writer = WriterFactory.Open(fsOut, ArchiveType.Tar, CompressionType.None))
            {
                // Every file under the dump folder, at all depths, is written into a tar without
                // compression.
                writer.WriteAll(sourceDirectory, "*", SearchOption.AllDirectories);
            }
        }

        private void CompressTarToGzip(string tarFile, string gzipFile)
        {
            using (FileStream originalFileStream = new FileStream(tarFile, FileMode.Open, FileAccess.Read))
            using (FileStream gzipFileStream = new FileStream(gzipFile, FileMode.Create, FileAccess.Write))
            using (GZipStream gzipStream = new GZipStream(gzipFileStream, CompressionLevel.NoCompression))
            {
                originalFileStream.CopyTo(gzipStream);
            }
        }
    }
}
