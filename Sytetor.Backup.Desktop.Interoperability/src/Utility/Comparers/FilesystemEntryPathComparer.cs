/*
 * Compares, equates and hashes path strings after one shared normalization: null becomes empty,
 * surrounding whitespace is trimmed, and trailing path-list separators and then directory
 * separators are removed. On Windows the match ignores case ordinally, and on every other platform
 * it is exact ordinal, so Equals and GetHashCode agree and the comparer can key dictionaries or
 * sets.
 */
using System;
using System.IO;

using Sytetor.Backup.Desktop.Interoperability.Domains.Common;

namespace Sytetor.Backup.Desktop.Interoperability.Utility.Comparers
{
    /// <summary>
    /// Case-Sensitive on Unix; otherwise case-Insensitive
    /// </summary>
    public class FilesystemEntryPathComparer : StringComparer
    {
        public override int Compare(string? x, string? y)
        {
            // Each TrimEnd strips a whole trailing run of one character, in this order; for
            // example "C:\Data\\ " on Windows trims to "C:\Data", so it equals "c:\data".
            x = (x ?? string.Empty).Trim().TrimEnd(Path.PathSeparator).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);
            y = (y ?? string.Empty).Trim().TrimEnd(Path.PathSeparator).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);


            // The platform is read on every call, not cached.
            return (IRuntimeInfo.CurrentPlatformS == Platform.Windows)
                ? string.Compare(x, y, StringComparison.OrdinalIgnoreCase)
                : string.Compare(x, y, StringComparison.Ordinal);
        }

        public override bool Equals(string? x, string? y)
        {
            x = (x ?? string.Empty).Trim().TrimEnd(Path.PathSeparator).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);
            y = (y ?? string.Empty).Trim().TrimEnd(Path.PathSeparator).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);

            return (IRuntimeInfo.CurrentPlatformS == Platform.Windows)
                ? string.Equals(x, y, StringComparison.OrdinalIgnoreCase)
                : string.Equals(x, y, StringComparison.Ordinal);
        }

        public override int GetHashCode(string obj)
        {
            // Null throws here, although Compare and Equals treat null as an empty string.
            ArgumentNullException.ThrowIfNull(obj);

            obj = obj.Trim().TrimEnd(Path.PathSeparator).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);

            return (IRuntimeInfo.CurrentPlatformS == Platform.Windows)
                ? obj.GetHashCode(StringComparison.OrdinalIgnoreCase)
                : obj.GetHashCode(StringComparison.Ordinal);

        }
    }
}
