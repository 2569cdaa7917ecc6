/*
 * Prepares and maintains two SQLite databases: the main one behind DefaultDbContext and a
 * quartz.db file in the same folder. EnsureDatabaseAsync creates the folder, migrates and
 * index-checks the main database, and builds the Quartz schema when it is missing. It then opens
 * read handles on both files, writes the Quartz path into quartz.config and seeds lookup data. The
 * shared list of open handles is filled by EnsureDatabaseAsync and LockDatabaseFilesAsync and
 * emptied by UnlockDatabaseFilesAsync. RestoreDataFromFileAsync chains these calls around a file
 * copy.
 */
using Autofac;
using Autofac.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.DataAccess.Component;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.DataAccess.Migrations;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using TaskExtensions = Sytetor.Backup.Desktop.Interoperability.Extensions.TaskExtensions;
using File = System.IO.File;

namespace Sytetor.Backup.Desktop.DataAccess.Service;

public class DataAccessService : ServiceBase<IDataAccessContext>, IDataAccessService
{
    /// <summary>
    /// Read-only streams opened with FileShare.ReadWrite, so the database files stay open while
    /// other code can still read and write them.
    /// </summary>
    private readonly IList<FileStream> _databaseFileLocks = new List<FileStream>();
    private readonly ISqliteDatabaseUtility _sqliteDatabaseUtility;
    /// <summary>
    /// Not readonly because CommitJournalChangesAsync may replace it with a newly resolved context.
    /// </summary>
    private DefaultDbContext _defaultDbContext;

    public DataAccessService(ILifetimeScope lifetimeScope,
        ISqliteDatabaseUtility sqliteDatabaseUtility, DefaultDbContext defaultDbContext) : base(
        lifetimeScope)
    {
        _sqliteDatabaseUtility = sqliteDatabaseUtility;
        _defaultDbContext = defaultDbContext;
    }

    public async Task<IServiceResponse<bool>> EnsureDatabaseAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var physicalDatabaseFileLocation = Path.GetDirectoryName(_defaultDbContext.PhysicalDatabaseFilePath);

            // The whole preparation runs through TaskExtensions.TryAsync with RetryCount 3 and a 5
            // second interval; CanConnectAsync is evaluated only when that returns true.
            var isDatabaseReady = await TaskExtensions.TryAsync(async () =>
            {
                var isPhysicalDatabaseFileLocationAccessible = Directory.Exists(physicalDatabaseFileLocation) ||
                                                               Context.Runtime.CreateFolder(
                                                                   physicalDatabaseFileLocation!,
                                                                   "Database file location");

                // True when no file exists yet, meaning this run's migration creates the database;
                // false for an existing file.
                var isDatabaseCreated = !File.Exists(_defaultDbContext.PhysicalDatabaseFilePath);
                if (!isDatabaseCreated)
                {
                    // Only on an existing file, leftover ef_temp_ tables from EF Core's SQLite
                    // table rebuilds are dropped before migrating.
                    await _defaultDbContext.Database.ExecuteSqlRawAsync(
                        "DROP TABLE IF EXISTS ef_temp_File; DROP TABLE IF EXISTS ef_temp_Folder;");
                }

                await _defaultDbContext.Database.MigrateAsync();

                await _defaultDbContext.Database.ExecuteSqlRawAsync(
                    Context.ObjectFactory.LocalDatabaseIndexVerifyScript);

                if (isDatabaseCreated)
                {
                    // Only for a newly created file, the database is asked to grow to 524288000
                    // bytes in total. For example, a freshly migrated 204800 byte file requests
                    // 524083200 more bytes.
                    var requestedAllocatedDatabaseFileLength =
                        524288000L - new FileInfo(
                            _defaultDbContext.PhysicalDatabaseFilePath).Length;
                    await _sqliteDatabaseUtility.SetAllocatedDatabaseFileLengthAsync(
                        requestedAllocatedDatabaseFileLength);
                }

                // Success requires both a reachable folder and the database file actually present
                // after migration.
                return isPhysicalDatabaseFileLocationAccessible &&
                       File.Exists(_defaultDbContext.PhysicalDatabaseFilePath);
            }, options =>
            {
                options.RetryCount = 3;
                options.RetryInterval = TimeSpan.FromSeconds(5);
            }) && await _defaultDbContext.Database.CanConnectAsync();

            var quartzDatabaseFilePath = Path.Join(physicalDatabaseFileLocation, "quartz.db");

            using var quartzDatabaseContext = Context.Services.ServiceScope.Resolve<QuartzDbContext>();
            // Checking File.Exists first short-circuits the query, so a missing quartz.db is never
            // opened just to count tables. The schema is rebuilt when the file is missing or has
            // no QRTZ_LOCKS table.
            if (!File.Exists(quartzDatabaseFilePath) ||
                quartzDatabaseContext.Database.SqlQueryRaw<int>(
                        "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='QRTZ_LOCKS'")
                    .ToArray().First() < 1)
            {
                // Closes the checking context's connection before the file is deleted and
                // recreated.
                await quartzDatabaseContext.Database.CloseConnectionAsync();

                var isQuartzDatabaseFileCreated = await TaskExtensions.TryAsync(async () =>
                {
                    // Each attempt resolves its own context and removes any existing database and
                    // file, so the create script always runs on an empty file.
                    using var quartzDbContext = Context.Services.ServiceScope.Resolve<QuartzDbContext>();
                    await quartzDbContext.Database.EnsureDeletedAsync();

                    if (File.Exists(quartzDatabaseFilePath))
                    {
                        File.Delete(quartzDatabaseFilePath);
                    }

                    // The create script runs on a plain SqliteConnection, which creates the file
                    // on Open.
                    await using var quartzDbConnection = new SqliteConnection($"Data Source={quartzDatabaseFilePath}");
                    quartzDbConnection.Open();
                    await using var createScriptCommand = quartzDbConnection.CreateCommand();

                    createScriptCommand.CommandText = Context.ObjectFactory.QuartzDatabaseCreateScript;
                    createScriptCommand.ExecuteNonQuery();

                    // An attempt counts as successful only if a freshly resolved context can see
                    // the QRTZ_LOCKS table.
                    using var quartzDbCtx = Context.Services.ServiceScope.Resolve<QuartzDbContext>();
                    return quartzDbCtx.Database.SqlQueryRaw<int>(
                            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='QRTZ_LOCKS'")
                        .ToArray().First() > 0;
                }, options =>
                {
                    options.RetryCount = 3;
                    options.RetryInterval = TimeSpan.FromSeconds(5);
                });

                (isQuartzDatabaseFileCreated).ThrowIfNot(true, "Unable to create Quartz database!");
            }

            // FileMode.Open throws if either file is missing, which makes the service call fail.
            _databaseFileLocks.Add(new FileStream(_defaultDbContext.PhysicalDatabaseFilePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite));
            _databaseFileLocks.Add(new FileStream(quartzDatabaseFilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite));

            // quartz.config beside the executable gets its {QUARTZDATABASEFILEPATH} placeholder
            // replaced. Once replaced, later runs find no placeholder and write the same contents
            // back.
            var quartzConfigFilePath = Path.Join(AppDomain.CurrentDomain.BaseDirectory, "quartz.config");
            var quartzConfigFileContents = await File.ReadAllTextAsync(quartzConfigFilePath);

            await File.WriteAllTextAsync(quartzConfigFilePath,
                quartzConfigFileContents.Replace("{QUARTZDATABASEFILEPATH}", quartzDatabaseFilePath));

            // Lookup seeding runs only when the main database was reported ready.
            return isDatabaseReady && await InitialDataSeeder.SeedLookup(_defaultDbContext);
        });
    }

    /// <summary>
    /// Opens read handles on the main database and quartz.db. While any handle is already held it
    /// returns true at once, so repeated calls don't stack handles.
    /// </summary>
    public Task<IServiceResponse<bool>> LockDatabaseFilesAsync(IServiceRequest request)
    {
        return TryServiceResponse(() =>
        {
            if (_databaseFileLocks?.Count > 0)
            {
                return true;
            }

            var physicalDatabaseFileLocation = Path.GetDirectoryName(_defaultDbContext.PhysicalDatabaseFilePath);
            var asyncDatabaseFilePath = Path.Join(physicalDatabaseFileLocation, "quartz.db");

            _databaseFileLocks.Add(new FileStream(_defaultDbContext.PhysicalDatabaseFilePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite));
            _databaseFileLocks.Add(
                new FileStream(asyncDatabaseFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

            return true;
        }).AsTaskResult();
    }

    /// <summary>
    /// Closes and removes every held handle; with none held it returns true.
    /// </summary>
    public Task<IServiceResponse<bool>> UnlockDatabaseFilesAsync(IServiceRequest request)
    {
        return TryServiceResponse(() =>
        {
            if ((_databaseFileLocks?.Count ?? 0) == 0)
            {
                return true;
            }

            // Iterates over a copy because the loop removes items from the list it would otherwise
            // be enumerating.
            foreach (var fileStream in _databaseFileLocks.ToList())
            {
                fileStream.Close();
                fileStream.Dispose();

                _databaseFileLocks.Remove(fileStream);
            }

            return true;
        }).AsTaskResult();
    }

    /// <summary>
    /// Asks SQLite to checkpoint its write-ahead log into the main database file. Any exception is
    /// swallowed, so the response is always true.
    /// </summary>
    public async Task<IServiceResponse<bool>> CommitJournalChangesAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            try
            {
                // A missing context, or one that cannot connect, is replaced by one resolved from
                // the service scope.
                if (_defaultDbContext == null || !_defaultDbContext.Database.CanConnect())
                {
                    _defaultDbContext = Context.Services.ServiceScope.Resolve<DefaultDbContext>();
                }

                if (_defaultDbContext != null && !_defaultDbContext.Database.CanConnect())
                {
                    await _defaultDbContext.Database.ExecuteSqlAsync($"PRAGMA wal_checkpoint; ");
                }
                else
                {
                    // When the current context can connect, a separately resolved context runs the
                    // checkpoint and is disposed afterwards.
                    await using var dbContext = Context.Services.ServiceScope.Resolve<DefaultDbContext>();
                    await dbContext.Database.ExecuteSqlAsync($"PRAGMA wal_checkpoint; ");
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return true;
        });
    }

    /// <summary>
    /// Replaces the main database file with the file at request.Data while repository access is
    /// suspended.
    /// </summary>
    public async Task<IServiceResponse<bool>> RestoreDataFromFileAsync(IServiceRequest<string> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            try
            {
                var physicalDatabaseFileLocation = _defaultDbContext.PhysicalDatabaseFilePath;

                Logger.LogDebug(
                    "Starting data restore from file.. Source: {Data}, Destination: {PhysicalDatabaseFileLocation}",
                    request.Data, physicalDatabaseFileLocation);
                Logger.LogDebug("Blocking forthcoming data access requests..");
                Context.Runtime.DataRepositoriesWorkMode = DataRepositoryWorkMode.Forbidden;
                // A fixed 60 second wait follows the switch to Forbidden, before any file is
                // touched.
                await Task.Delay(TimeSpan.FromSeconds(60));

                Logger.LogDebug("Committing journal changes..");
                // The checkpoint runs first, then every handle is released so the copy below does
                // not compete with this service's own open streams.
                await CommitJournalChangesAsync(request);
                Logger.LogDebug("Unlocking database files..");
                await UnlockDatabaseFilesAsync(request);

                Logger.LogDebug("Replacing database file");
                // Overwrites the existing database file in place, since overwrite is true.
                File.Copy(request.Data, physicalDatabaseFileLocation, true);

                Logger.LogDebug("Re-locking database files..");
                // Unlock emptied the handle list, so this call reopens both files instead of
                // returning early.
                await LockDatabaseFilesAsync(Context.MessageFactory.CreateServiceRequest(this));
                Logger.LogDebug("Lifting the blocking of forthcoming data access requests..");
                Context.Runtime.DataRepositoriesWorkMode = DataRepositoryWorkMode.Full;

                Logger.LogDebug("Data restore from file completed..");

                return true;
            }
            catch (Exception ex)
            {
                // If any step fails, repositories return to full access before the exception is
                // rethrown, so data access is not left suspended.
                Logger.LogError(ex, "Data restore from file exception!");
                Logger.LogDebug("Lifting the blocking of forthcoming data access requests..");
                Context.Runtime.DataRepositoriesWorkMode = DataRepositoryWorkMode.Full;
                throw;
            }
        });
    }
}
