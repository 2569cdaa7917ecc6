using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using DataAccessModel = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FilesystemEntryRelationship = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry.FilesystemEntryRelationship;
using SynchronizationStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntrySynchronizationStatus;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// Path relations, sync state and known-folder paths of the folder backup's entries.
/// </summary>
public static class ManagedFileSystemEntryExtensions
{
    /// <summary>
    /// The path with its full form and no trailing separator, so two spellings of one path match.
    /// </summary>
    public static string ToPathString(this string path)
        => string.IsNullOrWhiteSpace(path) ? path : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// How path stands to other: Self, Parent/GrandParent when path holds other, Child/GrandChild
    /// when other holds path, Sibling when both share a parent. False when they are unrelated.
    /// </summary>
    public static bool HasRelationTo(this string path, string other, out FilesystemEntryRelationship relationship)
    {
        relationship = FilesystemEntryRelationship.None;
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(other)) return false;

        var comparison = IRuntimeInfo.PathComparisonStyleS;
        var self = path.ToPathString();
        var that = other.ToPathString();
        if (string.Equals(self, that, comparison)) relationship = FilesystemEntryRelationship.Self;
        else if (that.StartsWith(self + Path.DirectorySeparatorChar, comparison))
            relationship = string.Equals(Path.GetDirectoryName(that), self, comparison)
                ? FilesystemEntryRelationship.Parent : FilesystemEntryRelationship.GrandParent;
        else if (self.StartsWith(that + Path.DirectorySeparatorChar, comparison))
            relationship = string.Equals(Path.GetDirectoryName(self), that, comparison)
                ? FilesystemEntryRelationship.Child : FilesystemEntryRelationship.GrandChild;
        else if (string.Equals(Path.GetDirectoryName(self), Path.GetDirectoryName(that), comparison))
            relationship = FilesystemEntryRelationship.Sibling;
        return relationship != FilesystemEntryRelationship.None;
    }

    /// <summary>
    /// Whether the file is being synchronized now; status is its synchronization status.
    /// </summary>
    public static bool IsSyncing(this DataAccessModel.File file, out SynchronizationStatus status, string caller = null)
    {
        status = file.SynchronizationStatus;
        return status.HasFlag(SynchronizationStatus.InSynch);
    }

    /// <summary>
    /// As above; when the file is being synchronized, reason is logged with the caller's name.
    /// </summary>
    public static bool IsSyncing(this DataAccessModel.File file, string reason, string caller)
    {
        if (!file.IsSyncing(out var status, caller)) return false;
        IRuntimeInfo.CentralLoggerS?.LogDebug("{reason} ({caller}): {file} is syncing, status {status}", reason, caller, file, status);
        return true;
    }

    /// <summary>
    /// Ends the descriptor's pass, with the given status when one is given, and lets go of the
    /// entries it holds.
    /// </summary>
    public static void Trim(this FileSystemEntryDescriptor descriptor, FilesystemEntryInstantSyncStatus? status = null)
    {
        descriptor.SynchStatusInstant = status ?? descriptor.SynchStatusInstant;
        descriptor.PhysicalEntry = null;
        descriptor.ManagedEntry = null;
    }

    /// <summary>
    /// The folder on disk, or null when it does not exist.
    /// </summary>
    public static FileSystemInfo GetPhysicalFileSystemEntry(this DataAccessModel.Folder folder)
        => Directory.Exists(folder?.Path) ? new DirectoryInfo(folder.Path) : null;

    /// <summary>
    /// A known folder (its path names it, e.g. "Desktop") in each stored user profile that
    /// holds a path for it.
    /// </summary>
    public static IEnumerable<string> ResolveActualPath(this DataAccessModel.Folder folder, IEnumerable<DataAccessModel.KnownUserProfile> profiles)
    {
        var property = typeof(DataAccessModel.KnownUserProfile).GetProperty(Path.GetFileName(folder.Path.ToPathString()) + "Path");
        return profiles.Select(profile => property?.GetValue(profile) as string)
            .Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
    }

    /// <summary>
    /// A known folder of the user this agent runs as; the folder's own path when it names none.
    /// </summary>
    public static string ResolveActualPath(this DataAccessModel.Folder folder, string currentOsUser)
    {
        var name = Path.GetFileName(folder.Path.ToPathString());
        return Enum.TryParse<Environment.SpecialFolder>(name == "Documents" ? "MyDocuments" : "My" + name, true, out var known)
               || Enum.TryParse(name, true, out known)
            ? Environment.GetFolderPath(known)
            : folder.Path;
    }

    /// <summary>
    /// Sets the entry's path as the file system spells it, and returns the entry.
    /// </summary>
    public static TEntry Fix<TEntry>(this TEntry entry) where TEntry : DataAccessModel.ManagedFileSystemEntry
    {
        entry.Path = entry.Path.FixFilePathCasing();
        return entry;
    }

    /// <summary>
    /// True while the entry is being synchronised (InSynch); the status is handed out.
    /// </summary>
    public static bool IsSyncing(this DataAccessModel.ManagedFileSystemEntry entry, out SynchronizationStatus synchronizationStatus)
    {
        synchronizationStatus = entry.SynchronizationStatus;
        return synchronizationStatus.HasFlag(SynchronizationStatus.InSynch);
    }
}
