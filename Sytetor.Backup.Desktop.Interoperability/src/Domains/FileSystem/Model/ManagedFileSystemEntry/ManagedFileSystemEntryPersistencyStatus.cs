/*
 * Records an entry's persistence state as the fixed integers 1, 2, 3 and 8, so stored or exchanged
 * numbers must keep these values.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry
{
    public enum ManagedFileSystemEntryPersistencyStatus
    {
        CloudBacked = 0x01,
        LocalOnly = 0x02,
        CloudOnly = 0x03,
        Deleted = 0x08
    }
}
