using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

[Flags]
public enum FileSystemEntryChangeType
{
    Modify,
    Move,
    Rename,
    Delete
}
