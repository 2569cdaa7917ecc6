/*
 * Flag set of where an entry is kept. CloudOnly is 3, combining CloudBacked and LocalOnly, and Any
 * works out to 11.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

[Flags]
public enum FileSystemEntryPersistencyStatus
{
    CloudBacked = 1 << 0,
    CloudOnly = CloudBacked | LocalOnly,
    LocalOnly= 1 << 1,
    Deleted= 1 << 3,
    Any =CloudBacked | CloudOnly | Deleted
}
