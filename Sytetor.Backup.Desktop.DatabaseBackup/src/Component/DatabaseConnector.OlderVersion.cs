/*
 * Routes database operations to the manager for the configured server type. Each public method
 * maps a DatabaseServerType to one of seven injected managers through the same switch and forwards
 * the call. Any other value throws a component exception built by the context's message factory.
 * The backup path first builds a connection info from the stored task. The list overload that
 * takes a stored task converts it into a connection info and then reuses the connection-info
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Extension;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public class DatabaseConnector : ComponentBase<IDatabaseBackupContext>, IDatabaseConnector
{
    private readonly FirebirdManager _firebirdManager;
    private readonly MsSqlManager _msSqlManager;
    private readonly MongoManager _mongoManager;
    private readonly MysqlManager _mysqlManager;
    private readonly OracleManager _oracleManager;
    private readonly PostgresManager _postgresManager;
    private readonly MsSqlUSNManager _msSqlUSNManager;

    /// <summary>
    /// All seven managers come from the container, and the lifetime scope goes to the base class;
    /// Context, used below for factories and errors, is not declared here and comes from that base.
    /// </summary>
    public DatabaseConnector(ILifetimeScope lifetimeScope, MsSqlManager msSqlManager, MysqlManager mysqlManager, FirebirdManager firebirdManager, PostgresManager postgresManager, MsSqlUSNManager msSqlUSNManager, OracleManager oracleManager, MongoManager mongoManager) : base(lifetimeScope)
    {
        _msSqlManager = msSqlManager;
        _mysqlManager = mysqlManager;
        _firebirdManager = firebirdManager;
        _postgresManager = postgresManager;
        _msSqlUSNManager = msSqlUSNManager;
        _oracleManager = oracleManager;
        _mongoManager = mongoManager;
    }

    public async Task<bool> TestDatabaseConnectionAsync(DatabaseConnectionInfo connectionInfo)
    {
        DbManagerBase result = connectionInfo.ServerType switch
        {
            DatabaseServerType.MsSql => _msSqlManager,
            DatabaseServerType.MySql => _mysqlManager,
            DatabaseServerType.Firebird => _firebirdManager,
            DatabaseServerType.Oracle => _oracleManager,
            DatabaseServerType.PostgreSql => _postgresManager,
            DatabaseServerType.MsSqlUSN => _msSqlUSNManager,
            DatabaseServerType.MongoDb => _mongoManager,
            _ => throw Context.MessageFactory.CreateComponentException(this, "Unknown server type!")
        };

        // Only the address, credentials and DbPath are passed on, so the result is whatever the
        // chosen manager reports for them; ServerType itself is not forwarded.
        return await result.CheckConnectionAsync(connectionInfo.ServerAddress, connectionInfo.UserName, connectionInfo.Password, connectionInfo.DbPath);
    }

    public async Task<IEnumerable<string>> GetDatabaseListAsync(DatabaseConnectionInfo connectionInfo)
    {
        DbManagerBase result = connectionInfo.ServerType switch
        {
            DatabaseServerType.MsSql => _msSqlManager,
            DatabaseServerType.MySql => _mysqlManager,
            DatabaseServerType.Firebird => _firebirdManager,
            DatabaseServerType.Oracle => _oracleManager,
            DatabaseServerType.PostgreSql => _postgresManager,
            DatabaseServerType.MsSqlUSN => _msSqlUSNManager,
            DatabaseServerType.MongoDb => _mongoManager,
            _ => throw Context.MessageFactory.CreateComponentException(this, "Unknown server type!")
        };

        return await result.GetDbListAsync(connectionInfo);
    }

    public async Task<IEnumerable<string>> GetDatabaseListAsync(Interoperability.Domains.DataAccess.Model.DatabaseBackupTask databaseBackupTask)
    {
        // The stored ServerType holds the enum's numeric value as text, so "2" becomes
        // (DatabaseServerType)2. Non-numeric text makes int.Parse throw FormatException before any
        // manager is chosen.
        var info = Context.ObjectFactory.CreateDatabaseConnectionInfo((DatabaseServerType)int.Parse(databaseBackupTask.ServerType.Value), databaseBackupTask.ServerAddress, databaseBackupTask.UserName, databaseBackupTask.Password, databaseBackupTask.DatabaseFilePath);

        return await GetDatabaseListAsync(info);
    }

    public async Task<File> CreateDatabaseBackupAsync(DatabaseBackupItem databaseBackupItem, CancellationToken ct = default)
    {
        var task = databaseBackupItem.DatabaseBackupTask;

        // The manager is selected before any connection info is built, so an unknown type throws
        // without creating one.
        DbManagerBase manager = task.ServerType.AsEnumeration<DatabaseServerType>() switch
        {
            DatabaseServerType.MsSql => _msSqlManager,
            DatabaseServerType.MySql => _mysqlManager,
            DatabaseServerType.Firebird => _firebirdManager,
            DatabaseServerType.Oracle => _oracleManager,
            DatabaseServerType.PostgreSql => _postgresManager,
            DatabaseServerType.MsSqlUSN => _msSqlUSNManager,
            DatabaseServerType.MongoDb => _mongoManager,
            _ => throw Context.MessageFactory.CreateComponentException(this, "Unknown server type!")
        };
        // The type test also matches subclasses of FirebirdManager. Only a Firebird manager
        // receives the item's DbName as the database path; every other manager gets an empty
        // string.
        var connectionInfo = Context.ObjectFactory.CreateDatabaseConnectionInfo((DatabaseServerType)int.Parse(task.ServerType.Value), task.ServerAddress, task.UserName, task.Password, manager is FirebirdManager ? databaseBackupItem.DbName : string.Empty);

        var result = await manager.BackupDbAsync(connectionInfo, databaseBackupItem.Id, ct);

        // If the manager returns no item, the null-conditional operator yields null instead of
        // throwing; otherwise the item's BackupFile is returned.
        return result?.BackupFile;
    }
    
}
