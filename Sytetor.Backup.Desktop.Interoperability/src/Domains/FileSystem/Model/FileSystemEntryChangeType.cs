/*
 * Kinds of file system entry change as combinable bit flags.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

[Flags]
public enum FileSystemEntryChangeType
{
    Modify = 1,
    Move = 2,
    Rename = 4,
    /// <summary>
    /// Each value is one bit, so Move | Rename is 6.
    /// </summary>
    Delete = 8
}
