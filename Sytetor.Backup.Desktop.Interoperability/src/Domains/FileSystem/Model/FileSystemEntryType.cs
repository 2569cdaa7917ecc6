/*
 * Flag set of entry kinds with one bit each, so Any equals 15 and admits every kind.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

[Flags]
public enum FileSystemEntryType
{
    File = 1 << 0,
    Folder = 1 << 1,
    Virtual = 1 << 2,
    KnownFolder = 1 << 3,
    Any = File | Folder | Virtual | KnownFolder
}
