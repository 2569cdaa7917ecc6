using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor
{
    /// <summary>
    /// Flag values are not contiguous bits, so All is 0x15B; a test such as (value &amp; Modify) !=
    /// 0 also matches a value holding only bit 0x10 or 0x08.
    /// </summary>
    [Flags]
    public enum FileSystemChangeTypes
    {
        Create = 0x40,
        /// <summary>
        /// Modify spans two bits, 0x08 and 0x10, so checking for it needs (value &amp; Modify) ==
        /// Modify rather than a non-zero test.
        /// </summary>
        Modify = 0x18,
        Move = 0x2,
        Rename = 0x1,
        Delete = 0x100,
        All = Create | Modify | Move | Rename | Delete,
        /// <summary>
        /// The names the folder monitor and the folder backup handlers use for the same changes.
        /// </summary>
        Created = Create,
        Changed = Modify,
        Moved = Move,
        Renamed = Rename,
        Deleted = Delete
    }
}
