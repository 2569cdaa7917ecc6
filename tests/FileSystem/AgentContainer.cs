using Autofac;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The agent's database brought up to date in a test's container, and the wait for what the agent's threads do.
/// </summary>
internal static class AgentContainer
{
    /// <summary>
    /// Brings the agent's database up to date as the agent does (its migrations) and adds the rows.
    /// </summary>
    public static void SeedDatabase(IContainer container, params object[] rows)
    {
        using var database = container.Resolve<DefaultDbContext>();
        Directory.CreateDirectory(Path.GetDirectoryName(database.PhysicalDatabaseFilePath)!);
        database.Database.Migrate();
        database.AddRange(rows);
        database.SaveChanges();
    }

    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMilliseconds = 5000)
    {
        for (var i = 0; i < timeoutMilliseconds / 50 && !condition(); i++)
            await Task.Delay(50);
        return condition();
    }
}
