/*
 * Classifies a managed entry by role with single bits from 0x01 to 0x40, then a gap before Ignored
 * at 0x100.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
{
    public enum ManagedFileSystemEntryType
    {
        MonitoredRoot = 0x01,
        MonitoredChild = 0x02,
        EmailBackup = 0x04,
        DatabaseBackup = 0x08,
        Archive = 0x10,
        Backup = 0x20,
        Dms = 0x40,
        Ignored = 0x100

    }
}
