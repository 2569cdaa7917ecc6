using System.Diagnostics;
using Autofac;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.DatabaseBackup;

/// <summary>
/// Connection test, database list and native backup against the MariaDB and PostgreSQL test
/// servers, through the connector and managers as the agent registers them.
/// </summary>
public class DatabaseConnectorTests : IDisposable
{
    private readonly DatabaseBackupTestHost _host = new();
    private readonly string _backupDirectory = Directory.CreateTempSubdirectory("dbbackup-").FullName;
    private IDatabaseConnector Connector => _host.Container.Resolve<IDatabaseConnector>();

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_backupDirectory, true);
    }

    [Fact]
    public async Task TestConnection_AcceptsTheTestUserAndRefusesAWrongPassword()
    {
        Assert.True((await Connector.TestDatabaseConnectionAsync(TestDatabases.Connection(DatabaseServerType.MySqlServer))).Success);

        var refused = await Connector.TestDatabaseConnectionAsync(TestDatabases.Connection(DatabaseServerType.MySqlServer, "wrong"));
        Assert.False(refused.Success);
        Assert.Equal(ConnectionErrorCategory.Authentication, refused.Category);
    }

    [Fact]
    public async Task TestConnection_PostgresWrongPasswordIsAnInvalidCredential()
    {
        var refused = await Connector.TestDatabaseConnectionAsync(TestDatabases.Connection(DatabaseServerType.Postgre, "wrong"));
        Assert.False(refused.Success);
        Assert.Equal(ConnectionErrorCategory.InvalidCredentials, refused.Category);
    }

    [Fact]
    public async Task DatabaseList_NamesTheTestDatabaseAndLeavesOutMariaDbSystemSchemas()
    {
        var mariaDb = (await Connector.GetDatabaseListAsync(TestDatabases.Connection(DatabaseServerType.MySqlServer))).ToList();
        Assert.Contains(TestDatabases.Name, mariaDb);
        Assert.DoesNotContain("mysql", mariaDb);
        Assert.DoesNotContain("information_schema", mariaDb);

        Assert.Contains(TestDatabases.Name, await Connector.GetDatabaseListAsync(TestDatabases.Connection(DatabaseServerType.Postgre)));
    }

    [Fact]
    public async Task UnknownServerType_IsRefused()
    {
        await Assert.ThrowsAnyAsync<Exception>(() => Connector.TestDatabaseConnectionAsync(TestDatabases.Connection(DatabaseServerType.Unknown)));
    }

    [Fact]
    public async Task Backup_MariaDbDumpHoldsTheRows()
    {
        var file = await Connector.CreateDatabaseBackupAsync(await StoredItemAsync(DatabaseServerType.MySqlServer));

        Assert.EndsWith(".sql", file.Path);
        Assert.StartsWith(_backupDirectory, file.Path);
        var dump = await System.IO.File.ReadAllTextAsync(file.Path);
        Assert.Contains("CREATE TABLE `customers`", dump);
        Assert.Contains("Grace Hopper", dump);
        Assert.Equal(new FileInfo(file.Path).Length, file.Length);
    }

    [Fact]
    public async Task Backup_PostgresArchiveRestoresTheRows()
    {
        var file = await Connector.CreateDatabaseBackupAsync(await StoredItemAsync(DatabaseServerType.Postgre));

        Assert.EndsWith(".pgsql", file.Path);
        // pg_dump's custom archive format: pg_restore turns it back into SQL.
        var restore = Process.Start(new ProcessStartInfo("pg_restore", ["-f", "-", file.Path]) { RedirectStandardOutput = true })!;
        var sql = await restore.StandardOutput.ReadToEndAsync();
        await restore.WaitForExitAsync();
        Assert.Equal(0, restore.ExitCode);
        Assert.Contains("CREATE TABLE public.customers", sql);
        Assert.Contains("Grace Hopper", sql);
    }

    /// <summary>
    /// A backup item of the test database as the task manager stores it, with the backups
    /// written to this test's folder.
    /// </summary>
    private async Task<DatabaseBackupItem> StoredItemAsync(DatabaseServerType serverType)
    {
        var connection = TestDatabases.Connection(serverType);
        var task = new DatabaseBackupTask
        {
            ServerType = new Lookup { Value = ((int)serverType).ToString() },
            ServerAddress = connection.ServerAddress,
            UserName = connection.UserName,
            Password = connection.Password,
            BackupTempDirectory = _backupDirectory
        };
        var item = new DatabaseBackupItem { DbName = TestDatabases.Name, DatabaseBackupTask = task };
        return await _host.Container.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>().CreateAsync(item);
    }
}
