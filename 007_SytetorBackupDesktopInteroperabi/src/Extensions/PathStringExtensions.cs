using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class PathStringExtensions
{
    /// <summary>
    /// The path in the form paths are compared in, normalised as FilesystemEntryPathComparer does:
    /// trimmed, without trailing separators, and upper case where the platform ignores path case.
    /// </summary>
    public static string ToPathString(this string path)
    {
        if (path is null)
            return null;

        path = path.Trim().TrimEnd(Path.PathSeparator).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);

        return IRuntimeInfo.CurrentPlatformS == Platform.Windows ? path.ToUpperInvariant() : path;
    }
}
