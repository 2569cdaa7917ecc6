/*
 * Marks an entry's monitoring state with one distinct bit per value, from 0x01 to 0x20. The enum
 * has no Flags attribute, so a combined value prints as a number.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
{
    public enum ManagedFileSystemEntryMonitoringStatus
    {
        Monitored = 0x01,
        NotMonitored = 0x02,
        ManuallyExcluded = 0x04,
        ExcludedByConfiguration = 0x08,
        Restricted = 0x10,
        Discovered = 0x20
    }
}
