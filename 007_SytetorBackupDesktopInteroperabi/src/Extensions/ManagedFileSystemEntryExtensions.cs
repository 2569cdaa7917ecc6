using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using ManagedFileSystemEntrySynchronizationStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class ManagedFileSystemEntryExtensions
{
    /// <summary>
    /// Sets the entry's path as the file system spells it, and returns the entry.
    /// </summary>
    public static TEntry Fix<TEntry>(this TEntry entry) where TEntry : ManagedFileSystemEntry
    {
        entry.Path = entry.Path.FixFilePathCasing();
        return entry;
    }

    /// <summary>
    /// True while the entry is being synchronised (InSynch); the status is handed out.
    /// </summary>
    public static bool IsSyncing(this ManagedFileSystemEntry entry, out ManagedFileSystemEntrySynchronizationStatus synchronizationStatus)
    {
        synchronizationStatus = entry.SynchronizationStatus;
        return synchronizationStatus.HasFlag(ManagedFileSystemEntrySynchronizationStatus.InSynch);
    }
}
