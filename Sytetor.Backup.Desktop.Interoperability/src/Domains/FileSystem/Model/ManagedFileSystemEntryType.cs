/*
 * Flag set of managed entry roles with bit values 1, 2, 4, 8, 16, 64 and 256, so Any equals 351.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

[Flags]
public enum ManagedFileSystemEntryType
{
    MonitoredRoot = 1 << 0,
    MonitoredChild = 1 << 1,
    EmailBackup = 1 << 2,
    DatabaseBackup = 1 << 3,
    Archive = 1 << 4,
    Dms = 1 << 6,
    Ignored = 1 << 8,
    Any =  MonitoredChild | MonitoredRoot | EmailBackup | DatabaseBackup | Archive | Dms | Ignored
}
