/*
 * Kind of item for a maintenance resync: File is 0, Folder is 1.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model
{
    public enum MaintenanceTaskResyncItemType
    {
        File,
        Folder
    }
}
