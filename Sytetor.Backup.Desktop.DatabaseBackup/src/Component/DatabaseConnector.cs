/*
 * Routes database operations to a per-engine manager. Each public method maps a DatabaseServerType
 * to one of seven injected DbManagerBase instances and forwards the call. Connection tests and
 * database listing accept either a ready DatabaseConnectionInfo or a saved DatabaseBackupTask; the
 * task overloads turn the task into connection info and then call the connection-info overloads.
 * Backup creation and encryption detection start from a DatabaseBackupItem, pick the manager from
 * its task's server type and build the connection info themselves. Any unmapped server type ends
 * in a component exception from Context.MessageFactory, thrown before any manager is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.DatabaseBackup.Component.Encapsulation.Interface.Facade.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Context, inherited from ComponentBase together with the lifetime scope handed to the base
    /// constructor, supplies the MessageFactory and ObjectFactory used by every method below.
    /// </summary>
    public class DatabaseConnector : ComponentBase<IDatabaseBackupContext>, IDatabaseConnector
    {
        /// <summary>
        /// Each manager field serves exactly one case in the four switch statements below;
        /// MsSqlServer and MsSqlServerUSN go to different managers even though both are SQL Server
        /// types.
        /// </summary>
        private readonly MsSqlManager _msSqlManager;
        private readonly MysqlManager _mysqlManager;
        private readonly FirebirdManager _firebirdManager;
        private readonly PostgresManager _postgresManager;
        private readonly MsSqlUSNManager _msSqlUSNManager;
        private readonly OracleManager _oracleManager;
        private readonly MongoManager _mongoManager;

        public DatabaseConnector(
            ILifetimeScope lifetimeScope,
            MsSqlManager msSqlManager,
            MysqlManager mysqlManager,
            FirebirdManager firebirdManager,
            PostgresManager postgresManager,
            MsSqlUSNManager msSqlUSNManager,
            OracleManager oracleManager,
            MongoManager mongoManager

            ) : base(lifetimeScope)
        {
            _msSqlManager = msSqlManager;
            _mysqlManager = mysqlManager;
            _firebirdManager = firebirdManager;
            _postgresManager = postgresManager;
            _msSqlUSNManager = msSqlUSNManager;
            _oracleManager = oracleManager;
            _mongoManager = mongoManager;
        }

        public async Task<ConnectionTestResult> TestDatabaseConnectionAsync(DatabaseConnectionInfo connectionInfo)
        {
            DbManagerBase dbManagerBase;
            // The same server-type-to-manager mapping is repeated in four methods, so a new
            // DatabaseServerType value must be added to every switch or that method will throw for
            // it.
            switch (connectionInfo.ServerType)
            {
                case DatabaseServerType.MsSqlServer:
                    dbManagerBase = _msSqlManager;
                    break;
                case DatabaseServerType.MySqlServer:
                    dbManagerBase = _mysqlManager;
                    break;
                case DatabaseServerType.Firebird:
                    dbManagerBase = _firebirdManager;
                    break;
                case DatabaseServerType.Oracle:
                    dbManagerBase = _oracleManager;
                    break;
                case DatabaseServerType.Postgre:
                    dbManagerBase = _postgresManager;
                    break;
                case DatabaseServerType.MsSqlServerUSN:
                    dbManagerBase = _msSqlUSNManager;
                    break;
                case DatabaseServerType.Mongo:
                    dbManagerBase = _mongoManager;
                    break;
                default:
                    // This is reached for any value outside the seven cases, for example an
                    // integer cast from a stored number with no matching enum member.
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Unknown server type!", null);
            }

            // The result is whatever the chosen manager's CheckConnectionAsync reports; this
            // method adds no checks of its own.
            return await dbManagerBase.CheckConnectionAsync(connectionInfo);
        }

        public async Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseConnectionInfo connectionInfo)
        {
            DbManagerBase dbManagerBase;
            switch (connectionInfo.ServerType)
            {
                case DatabaseServerType.MsSqlServer:
                    dbManagerBase = _msSqlManager;
                    break;
                case DatabaseServerType.MySqlServer:
                    dbManagerBase = _mysqlManager;
                    break;
                case DatabaseServerType.Firebird:
                    dbManagerBase = _firebirdManager;
                    break;
                case DatabaseServerType.Oracle:
                    dbManagerBase = _oracleManager;
                    break;
                case DatabaseServerType.Postgre:
                    dbManagerBase = _postgresManager;
                    break;
                case DatabaseServerType.MsSqlServerUSN:
                    dbManagerBase = _msSqlUSNManager;
                    break;
                case DatabaseServerType.Mongo:
                    dbManagerBase = _mongoManager;
                    break;
                default:
                    throw Context.MessageFactory.CreateComponentException(this,
                                   "Unknown server type!", null);
            }

            // The listing comes straight from the chosen manager's GetDbListAsync, so empty
            // results and errors are decided there.
            return await dbManagerBase.GetDbListAsync(connectionInfo);
        }

        public async Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseBackupTask databaseBackupTask)
        {
            // ServerType.Value is a string holding the numeric enum value; int.Parse throws
            // FormatException if it is not numeric, and an unknown number only fails later in the
            // switch. Example: a Value of "3" is parsed to 3 and cast to DatabaseServerType before
            // the lookup.
            var connectionInfo= Context.ObjectFactory.CreateDatabaseConnectionInfo(
                          (DatabaseServerType)int.Parse(databaseBackupTask.ServerType.Value),
                          databaseBackupTask.ServerAddress,
                          databaseBackupTask.UserName,
                          databaseBackupTask.Password,
                          databaseBackupTask.DatabaseFilePath);

            // Delegating to the connection-info overload keeps manager selection in one place for
            // this path.
            return await GetDatabaseListAsync(connectionInfo);
        }

        public async Task<ConnectionTestResult> TestDatabaseConnectionAsync(DatabaseBackupTask databaseBackupTask)
        {
            // The connection info is built the same way as in the listing overload, including
            // DatabaseFilePath as the last argument.
            var connectionInfo = Context.ObjectFactory.CreateDatabaseConnectionInfo(
                (DatabaseServerType)int.Parse(databaseBackupTask.ServerType.Value),
                databaseBackupTask.ServerAddress,
                databaseBackupTask.UserName,
                databaseBackupTask.Password,
                databaseBackupTask.DatabaseFilePath);

            return await TestDatabaseConnectionAsync(connectionInfo);
        }

        /// <summary>
        /// Returns the backup file produced by the manager, or null when the manager returns no
        /// result.
        /// </summary>
        public async Task<Interoperability.Domains.DataAccess.Model.File?> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
        {
            var databaseBackupTask = databaseBackupItem.DatabaseBackupTask;

            // Manager selection here reads ServerType through AsEnumeration, while the connection
            // info below parses the same Value with int.Parse; both must agree on the stored
            // value.
            var serverType = databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>();
            DbManagerBase databaseManagerBase;
            switch (serverType)
            {
                case DatabaseServerType.MsSqlServer:
                    databaseManagerBase = _msSqlManager;
                    break;
                case DatabaseServerType.MySqlServer:
                    databaseManagerBase = _mysqlManager;
                    break;
                case DatabaseServerType.Firebird:
                    databaseManagerBase = _firebirdManager;
                    break;
                case DatabaseServerType.Oracle:
                    databaseManagerBase = _oracleManager;
                    break;
                case DatabaseServerType.Postgre:
                    databaseManagerBase = _postgresManager;
                    break;
                case DatabaseServerType.MsSqlServerUSN:
                    databaseManagerBase = _msSqlUSNManager;
                    break;
                case DatabaseServerType.Mongo:
                    databaseManagerBase = _mongoManager;
                    break;
                default:
                    throw Context.MessageFactory.CreateComponentException(this,
                                   "Unknown server type!", null);
            }


            // Only Firebird gets the item's DbName in the last argument, the slot the task
            // overloads fill with DatabaseFilePath; every other engine gets an empty string and
            // relies on the manager receiving the item itself.
            var connectionInfo = Context.ObjectFactory.CreateDatabaseConnectionInfo(
                (DatabaseServerType)int.Parse(databaseBackupTask.ServerType.Value),
                databaseBackupTask.ServerAddress,
                databaseBackupTask.UserName,
                databaseBackupTask.Password,
                databaseManagerBase is FirebirdManager ? databaseBackupItem.DbName : String.Empty);

            // The item's Id and the cancellation token go to the manager, which is responsible for
            // honouring cancellation during the backup.
            var backupDb = await databaseManagerBase.BackupDbAsync(connectionInfo, databaseBackupItem.Id, ct);
            // The null-conditional access turns a null result from the manager into a null file
            // instead of an exception.
            return backupDb?.BackupFile;
        }

        /// <summary>
        /// Uses the same manager selection and connection info as CreateDatabaseBackupAsync; the
        /// nullable result is passed through unchanged from the manager.
        /// </summary>
        public async Task<bool?> DetectEncryptionAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
        {
            var databaseBackupTask = databaseBackupItem.DatabaseBackupTask;

            var serverType = databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>();
            DbManagerBase databaseManagerBase;
            switch (serverType)
            {
                case DatabaseServerType.MsSqlServer:
                    databaseManagerBase = _msSqlManager;
                    break;
                case DatabaseServerType.MySqlServer:
                    databaseManagerBase = _mysqlManager;
                    break;
                case DatabaseServerType.Firebird:
                    databaseManagerBase = _firebirdManager;
                    break;
                case DatabaseServerType.Oracle:
                    databaseManagerBase = _oracleManager;
                    break;
                case DatabaseServerType.Postgre:
                    databaseManagerBase = _postgresManager;
                    break;
                case DatabaseServerType.MsSqlServerUSN:
                    databaseManagerBase = _msSqlUSNManager;
                    break;
                case DatabaseServerType.Mongo:
                    databaseManagerBase = _mongoManager;
                    break;
                default:
                    throw Context.MessageFactory.CreateComponentException(this,
                                   "Unknown server type!", null);
            }


            var connectionInfo = Context.ObjectFactory.CreateDatabaseConnectionInfo(
                (DatabaseServerType)int.Parse(databaseBackupTask.ServerType.Value),
                databaseBackupTask.ServerAddress,
                databaseBackupTask.UserName,
                databaseBackupTask.Password,
                databaseManagerBase is FirebirdManager ? databaseBackupItem.DbName : String.Empty);

            // The whole item is passed along as well as the connection info, so the manager can
            // read item details not copied into the connection info.
            return await databaseManagerBase.DetectEncryptionAsync(connectionInfo, databaseBackupItem, ct);
        }
    }
}
