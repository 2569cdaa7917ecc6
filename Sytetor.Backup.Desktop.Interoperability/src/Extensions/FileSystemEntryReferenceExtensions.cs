using System.IO;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

public static class FileSystemEntryReferenceExtensions
{
    /// <summary>
    /// The file or folder on disk at the reference's path; null when neither exists.
    /// </summary>
    public static FileSystemInfo? GetPhysicalFileSystemEntry(this FileSystemEntryReference reference)
    {
        return System.IO.File.Exists(reference.Path) ? new FileInfo(reference.Path)
            : Directory.Exists(reference.Path) ? new DirectoryInfo(reference.Path) : null;
    }
}
