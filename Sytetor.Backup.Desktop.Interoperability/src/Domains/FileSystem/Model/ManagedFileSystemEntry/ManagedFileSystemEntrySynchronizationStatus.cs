/*
 * Gives an entry's synchronization state as single-bit values from 0x01 to 0x08, declared without
 * a Flags attribute.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
{
    public enum ManagedFileSystemEntrySynchronizationStatus
    {
        CloudSynched = 0x01,
        LocalIndexSynched = 0x02,
        UnSynched = 0x04,
        InSynch = 0x08
    }
}
