/*
 * Backs up SQL Server databases to .bak files through SMO, and lists or checks the databases on a
 * server. BackupDbAsync sets up a full database backup to the item's backup file. It runs the
 * blocking SMO call on a worker task inside the synchronization helper's activity executor, whose
 * error callback asks for a retry. The item is then passed to the base class update. Database
 * names come from SMO with system objects filtered out; a second private lister queries
 * master.sys.databases directly.
 */
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Sytetor.Backup.Desktop.Interoperability.Base.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Microsoft.Extensions.Logging;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;


namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public class MsSqlManager : DbManagerBase
    {
        /// <summary>
        /// Supplies the CloudActivityExecutor that wraps the native backup run in BackupDbAsync.
        /// </summary>
        private readonly ISynchronizationHelper _synchronizationHelper;

        public MsSqlManager(ILifetimeScope lifetimeScope, IDataEntityRepository<DatabaseBackupItem, long> taskDbRepo, IDataEntityRepository<Interoperability.Domains.DataAccess.Model.File, long> fileRepository, ISynchronizationHelper synchronizationHelper) : base(lifetimeScope, taskDbRepo, fileRepository)
        {
            _synchronizationHelper = synchronizationHelper;
        }

        public override  async Task<DatabaseBackupItem> BackupDbAsync(DatabaseConnectionInfo info, DatabaseBackupItem db, CancellationToken ct = default)
        {
            // "bak" is passed as the extension, and the returned item's BackupFile.Path becomes
            // the backup target below.
            db = await CheckBackupFileAsync(db, "bak");
            Backup backup = new()
            {
                Action = BackupActionType.Database
            };

            // The target is a single file device at the item's backup file path. Initialize = true
            // writes the backup with INIT, so earlier backup sets in that file are overwritten
            // instead of appended to.
            backup.Devices.AddDevice(db.BackupFile.Path, DeviceType.File);
            backup.BackupSetName = "Database backup";
            backup.BackupSetDescription = "Full backup application";
            backup.Database = db.DbName;
            backup.Initialize = true;
            var sc = new ServerConnection(new SqlConnectionInfo(info.ServerAddress, info.UserName, info.Password)
            {

            });
            // A statement timeout of 0 means no limit, which a long full backup needs.
            sc.StatementTimeout = 0;
            var server = new Server(sc);
            Logger.LogDebug("Native SQL backup starting.. Db: {DbName}", db.DbName);
            (await _synchronizationHelper.CloudActivityExecutor
                .TryActivityAsync(token =>
                {
                    try
                    {
                        Logger.LogDebug("Native SQL backup starting in a separated thread.. Db: {DbName}", db.DbName);
                        // SqlBackup blocks until the server finishes, so it runs on its own task
                        // and is waited with the token. Cancellation makes Wait throw, and the
                        // catch below turns that into a false result, the same as any backup
                        // error.
                        var separatedTask = Task.Run(() => backup.SqlBackup(server), token);
                        separatedTask.Wait(token);
                        Logger.LogDebug("Separated backup thread is ended.. Db: {DbName}", db.DbName);

                    }
                    catch (Exception e)
                    {


                        e.Log("Native sql backup exception!", Logger, this);

                        return Task.FromResult(false);
                    }

                    return Task.FromResult(true);
                }, "SQL native backup for database: " + db.DbName, null, null,
                    exception =>
                    {
                        // This error callback logs the failure and returns a directive asking the
                        // executor to retry the same operation.
                        Logger.LogError(exception, "Native sql backup error! Db: {DatabaseBackupItemName}",
                            db.DbName);
                        return Task.FromResult(new ActivityDirective

                        {
                            Comments = ",",
                            SuggestedFlow = ActivityFlow.RetryingWithTheSameOperation

                        });
                    }, null, null, TimeSpan.FromHours(7), 0, (uint)TimeSpan.FromSeconds(5).TotalMilliseconds, cancellationToken: ct))
                .ThrowIfNot(true, "Native SQL backup failed!");

           // Reached only after the activity result has passed the ThrowIfNot check.
           return await UpdateBackupFileAsync(db);
        }

        public override Task<bool> CheckConnectionAsync(string serverAddress, string userName, string password, string dbPath = null)
        {
            try
            {
                var sc = new ServerConnection(new SqlConnectionInfo(serverAddress, userName, password));

                // The method connects and disconnects at once. Any failure, such as a wrong
                // address or login, is returned as false instead of being thrown.
                sc.Connect();
                sc.Disconnect();
                return Task.FromResult(true);
            }
            catch (Exception)
            {

                return Task.FromResult(false);
            }
        }

        public override Task<IEnumerable<string>> GetDbListAsync(DatabaseConnectionInfo info)
        {
            Logger.LogDebug(
                "Establishing sql connection... Server Address: {ServerAddress}, Username: {UserName}", info.ServerAddress, info.UserName
                );
            var myList = new List<string>();
            var serverConn = new ServerConnection(new SqlConnectionInfo(info.ServerAddress, info.UserName, info.Password));
            var server = new Server(serverConn);
            
            serverConn.Connect();
            Logger.LogDebug("Sql connection established. Creating database list. Server Address: {ServerAddress}, Username: {UserName}", info.ServerAddress, info.UserName);
            var before = DateTime.Now;
            // Asking SMO to load IsSystemObject in the initial fetch lets the loop read it without
            // a separate query for each database.
            server.SetDefaultInitFields(typeof(Database), "IsSystemObject");

            foreach (Database? item in server.Databases)
            {
                // Databases flagged IsSystemObject, such as master, model, msdb and tempdb, are
                // left out, so only user databases are returned.
                if (!item.IsSystemObject)
                    myList.Add(item.Name);
            }
            var after = DateTime.Now;
            Logger.LogDebug("Database list created. Server Address: {ServerAddress}, Username: {UserName}", info.ServerAddress, info.UserName);
            Logger.LogDebug("{Count} database names retrieved in {Time} using SMO...", myList.Count, after - before);
            return Task.FromResult<IEnumerable<string>>(myList);
        }

        private async Task<IEnumerable<string>> GetDatabaseListByDirectConnectionAsync(DatabaseConnectionInfo connectionInfo)
        {
            var databaseNameList = new List<string>();

            string connstring = $"server={connectionInfo.ServerAddress};uid={connectionInfo.UserName};pwd={connectionInfo.Password};";
            await using (var sqlconnection = new SqlConnection(connstring))
            {
                sqlconnection.Open();
                // The CASE yields 1 for the four system databases and is_distributor for all
                // others. Only rows where that bit is 0 remain: user databases that are not
                // distribution databases.
                var final = @"SELECT name FROM master.sys.databases WHERE Cast(CASE WHEN name IN ('master', 'model', 'msdb', 'tempdb') THEN 1 ELSE is_distributor END As bit) = 0";
                await using (var sqlcommand = new SqlCommand(final, sqlconnection))
                {
                    using (var sdr = await sqlcommand.ExecuteReaderAsync())
                    {
                        while (sdr.Read())
                        {
                            databaseNameList.Add(sdr[0].ToString());
                        }
                    }
                }
            }
            return databaseNameList;
        }
    }
}
