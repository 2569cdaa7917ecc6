/*
 * Supplies the address, account and database name of the test database servers. Each value is read
 * from its environment variable on every access and falls back to a fixed default when the
 * variable is unset. Connection turns these values into the connection details that a database
 * backup task is created with.
 */
using System.Linq.Expressions;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Tests.DatabaseBackup;

/// <summary>
/// The test servers .ci/databases.sh starts (MariaDB and PostgreSQL on 127.0.0.1), read from the
/// same environment variables with the same defaults.
/// </summary>
public static class TestDatabases
{
    public static string User => Environment.GetEnvironmentVariable("SYTETOR_TEST_DB_USER") ?? "sytetor_test";
    public static string Password => Environment.GetEnvironmentVariable("SYTETOR_TEST_DB_PASSWORD") ?? "sytetor_test_pw";
    public static string Name => Environment.GetEnvironmentVariable("SYTETOR_TEST_DB_NAME") ?? "sytetor_test_db";
    public static string MariaDbAddress => Environment.GetEnvironmentVariable("SYTETOR_TEST_MARIADB_ADDRESS") ?? "127.0.0.1:3306";
    /// <summary>
    /// Unlike the MariaDB default, the PostgreSQL default carries no port.
    /// </summary>
    public static string PostgresAddress => Environment.GetEnvironmentVariable("SYTETOR_TEST_POSTGRES_ADDRESS") ?? "127.0.0.1";

    public static DatabaseConnectionInfo Connection(DatabaseServerType serverType, string? password = null) => new()
    {
        ServerType = serverType,
        ServerAddress = serverType == DatabaseServerType.Postgre ? PostgresAddress : MariaDbAddress,
        UserName = User,
        Password = password ?? Password
    };
}
