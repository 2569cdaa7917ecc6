/*
 * Flag set of sync states with bits 1, 2 and 4, so Any equals 7 and combines all three.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    [Flags]
    public enum FileSystemEntrySynchronizationStatus
    {
        CloudSynched = 1 << 0,
        LocalIndexSynched = 1 << 1,
        UnSynched = 1 << 2,
        Any = CloudSynched | LocalIndexSynched | UnSynched
    }
}
