using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests;

/// <summary>
/// Tests of the core parts set the process-wide StaticContext and share the workspace, so they run one at a
/// time and apart from the tests of other collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class CoreCollection
{
    public const string Name = "Core parts";
}

/// <summary>
/// The removal of the workspace's databases.
/// </summary>
internal static class CoreContainer
{
    /// <summary>
    /// Removes the workspace's databases, so the agent starts as on a new machine.
    /// </summary>
    public static void DeleteDatabases()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // With the write-ahead log and its shared-memory file: a new database beside an old -shm that an open
        // connection still maps would be truncated under that connection.
        foreach (var name in new[] { "CloudBackup.App.db", "quartz.db" })
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = Path.Join(IRuntimeInfo.WorkspacePathS, "Data", name + suffix);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
    }
}
