/*
 * Persistent is zero, so an unset member type defaults to Persistent.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public enum FileGroupMemberType
    {
        Persistent=0x00,
        Temporary=0x01
    }
}
