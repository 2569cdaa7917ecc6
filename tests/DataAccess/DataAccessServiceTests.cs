/*
 * Tests of the data access service and the repositories it makes ready. StartAsync builds a
 * StartupContainer with optional extra registrations, removes the workspace databases when asked,
 * and has the data access service ensure the database; ConfigurationServiceTests starts its
 * containers through it too. Tests then work through repositories resolved from the container, and
 * through a DefaultDbContext where migrations are checked. IRuntimeInfo.DataRepositoriesWorkModeS
 * is process-wide, so a test that changes it puts it back before leaving.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using DataConfiguration = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Configuration;
using DataFile = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Tests.DataAccess;

[Collection(CoreCollection.Name)]
public class DataAccessServiceTests
{
    /// <summary>The agent's container over a new workspace database, made ready as at start.</summary>
    internal static async Task<StartupContainer> StartAsync(Action<ContainerBuilder>? extra = null, bool newDatabase = true)
    {
        // The container is built first. Removing the databases afterwards lets EnsureDatabaseAsync
        // create, migrate and seed them from nothing.
        var agent = new StartupContainer(extra);
        // With newDatabase false, the rows of earlier starts stay, which
        // SecondStart_KeepsTheDataAndAddsNoLookupTwice relies on.
        if (newDatabase) CoreContainer.DeleteDatabases();

        var dataAccessService = agent.Resolve<IDataAccessService>();
        (await dataAccessService.EnsureDatabaseAsync(dataAccessService.Context.MessageFactory.CreateServiceRequest(dataAccessService)))
            .ThrowIfFailedOrNot(true, "database not ready");
        return agent;
    }

    [Fact]
    public async Task NewDatabase_IsMigratedAndSeeded_AndRepositoriesReadAndWrite()
    {
        using var container = await StartAsync();

        await using (var context = new DefaultDbContext())
        {
            Assert.Empty(await context.Database.GetPendingMigrationsAsync());
            // The count is tied to the number of migrations, so adding a migration means raising
            // it.
            Assert.Equal(5, (await context.Database.GetAppliedMigrationsAsync()).Count());
        }
        // The ensure step also creates the scheduler's database file beside the main one.
        Assert.True(System.IO.File.Exists(Path.Join(IRuntimeInfo.WorkspacePathS, "Data", "quartz.db")));

        var lookups = container.Resolve<IDataEntityRepository<Lookup, long>>();
        // The seed data has to include the DatabaseBackupTask lookup in group 1.
        Assert.Contains(await lookups.GetAllAsync(), lookup => lookup.GroupId == 1 && lookup.EnumerationKey == "DatabaseBackupTask");

        var configurations = container.Resolve<IDataEntityRepository<DataConfiguration, long>>();
        var created = await configurations.CreateAsync(new DataConfiguration { Key = "[TEST]", Value = "one", DataType = "String" });
        created.Value = "two";
        await configurations.UpdateAsync(created);
        Assert.Equal("two", (await configurations.FirstOrDefaultAsync(c => c.Key == "[TEST]")).Value);
        // Inserting a second row with an Id that is already taken has to throw DbUpdateException.
        // IRepository is used here, and IDataEntityRepository for the other steps.
        await Assert.ThrowsAsync<DbUpdateException>(() => container.Resolve<IRepository<DataConfiguration, long>>().CreateAsync(new DataConfiguration { Id = created.Id, Key = "[TEST]", Value = "three", DataType = "String" }));
        // DeleteAsync reports true for an existing row, and the row is gone afterwards.
        Assert.True(await configurations.DeleteAsync(created.Id));
        Assert.Null(await configurations.FirstOrDefaultAsync(c => c.Key == "[TEST]"));
    }

    [Fact]
    public async Task Update_KeepsTheStoredValueOfAnIgnoredProperty()
    {
        using var container = await StartAsync();
        var configurations = container.Resolve<IRepository<DataConfiguration, long>>();
        var created = await configurations.CreateAsync(new DataConfiguration { Key = "[IGNORED]", Value = "one", DataType = "String" });
        created.Value = "two";
        created.DataType = "Text";
        // Value is listed in PropertiesToIgnore, so only DataType is written: the row keeps "one"
        // and gets "Text".
        await configurations.UpdateAsync(created, options => options.PropertiesToIgnore = [nameof(DataConfiguration.Value)]);
        var stored = await configurations.FirstOrDefaultAsync(c => c.Key == "[IGNORED]");
        Assert.Equal(("one", "Text"), (stored.Value, stored.DataType));
    }

    [Fact]
    public async Task UpdateThroughAReference_KeepsTheStoredPathOfTheReferencedFile()
    {
        using var container = await StartAsync();
        var files = container.Resolve<IDataEntityRepository<DataFile, long>>();
        var file = await files.CreateAsync(new DataFile { Name = "a.txt", Path = "/data/a.txt", Hash = "old" });
        var histories = container.Resolve<IDataEntityRepository<FileExceptionHistory, long>>();
        // The history row records the file's id and path at that moment.
        var history = await histories.CreateAsync(new FileExceptionHistory(file.Id, file.Path, "locked", default));
        file.Path = "/elsewhere/a.txt";
        file.Hash = "new";
        // The changed file is attached to the history, so updating the history also reaches the
        // file row.
        history.File = file;

        await histories.UpdateAsync(history);

        var stored = await files.FirstOrDefaultAsync(f => f.Id == file.Id);
        // The referenced file's Hash is updated but its Path keeps the stored value, so a path
        // cannot be changed this way.
        Assert.Equal(("/data/a.txt", "new"), (stored.Path, stored.Hash));
    }

    [Fact]
    public async Task SecondStart_KeepsTheDataAndAddsNoLookupTwice()
    {
        int lookupCount;
        // A new GUID in the key keeps the row unique across runs on the same workspace.
        var key = $"[KEPT {Guid.NewGuid()}]";
        using (var container = await StartAsync())
        {
            lookupCount = (await container.Resolve<IDataEntityRepository<Lookup, long>>().GetAllAsync()).Count();
            await container.Resolve<IDataEntityRepository<DataConfiguration, long>>().CreateAsync(new DataConfiguration { Key = key, Value = "v" });
        }

        // The second start keeps the database, so it has to find the row and must not seed the
        // lookups again.
        using (var container = await StartAsync(newDatabase: false))
        {
            Assert.Equal(lookupCount, (await container.Resolve<IDataEntityRepository<Lookup, long>>().GetAllAsync()).Count());
            Assert.NotNull(await container.Resolve<IDataEntityRepository<DataConfiguration, long>>().FirstOrDefaultAsync(c => c.Key == key));
        }
    }

    [Fact]
    public async Task SuspendedRepositories_DeclineReadsAndWrites()
    {
        using var container = await StartAsync();
        var configurations = container.Resolve<IDataEntityRepository<DataConfiguration, long>>();
        await configurations.CreateAsync(new DataConfiguration { Key = "[HELD]", Value = "v" });

        // In ReadOnly mode, reads still work, CreateAsync returns null, and a raw SQL command
        // reports 0 rows.
        IRuntimeInfo.DataRepositoriesWorkModeS = DataRepositoryWorkMode.ReadOnly;
        try
        {
            Assert.NotNull(await configurations.FirstOrDefaultAsync(c => c.Key == "[HELD]"));
            Assert.Null(await configurations.CreateAsync(new DataConfiguration { Key = "[NEW]", Value = "v" }));
            Assert.Equal(0, await configurations.ExecuteSqlCommandAsync("DELETE FROM Configuration"));

            // In Forbidden mode, even a row that exists is not read.
            IRuntimeInfo.DataRepositoriesWorkModeS = DataRepositoryWorkMode.Forbidden;
            Assert.Null(await configurations.FirstOrDefaultAsync(c => c.Key == "[HELD]"));
        }
        finally
        {
            // The mode is process-wide. Restoring Full in finally keeps a failed assertion from
            // leaving later tests with suspended repositories.
            IRuntimeInfo.DataRepositoriesWorkModeS = DataRepositoryWorkMode.Full;
        }
        // The create made in ReadOnly mode left no row behind.
        Assert.Null(await configurations.FirstOrDefaultAsync(c => c.Key == "[NEW]"));
    }
}
