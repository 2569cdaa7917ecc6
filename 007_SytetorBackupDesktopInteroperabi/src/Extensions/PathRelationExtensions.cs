using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class PathRelationExtensions
{
    /// <summary>
    /// How the path stands to the other path (itself, its parent or an ancestor, its child or a
    /// descendant, or a sibling); false when they are not related.
    /// </summary>
    public static bool HasRelationTo(this string path, string otherPath, out FilesystemEntryRelationship relationship)
    {
        var first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(otherPath));
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        bool IsUnder(string child, string parent) => child.StartsWith(parent + Path.DirectorySeparatorChar, comparison);

        relationship = string.Equals(first, second, comparison) ? FilesystemEntryRelationship.Self
            : IsUnder(second, first) ? (string.Equals(Path.GetDirectoryName(second), first, comparison) ? FilesystemEntryRelationship.Parent : FilesystemEntryRelationship.GrandParent)
            : IsUnder(first, second) ? (string.Equals(Path.GetDirectoryName(first), second, comparison) ? FilesystemEntryRelationship.Child : FilesystemEntryRelationship.GrandChild)
            : string.Equals(Path.GetDirectoryName(first), Path.GetDirectoryName(second), comparison) ? FilesystemEntryRelationship.Sibling
            : FilesystemEntryRelationship.None;
        return relationship != FilesystemEntryRelationship.None;
    }
}
