/*
 * Archive file record that adds folder id, description, length, optional owner id, owner flag and
 * parent folder to the shared item fields.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ArchiveFileInfo : ArchiveItemInfo
    {
        public long FolderId { get; set; }
        public string Description { get; set; }
        public long Length { get; set; }
        public long? OwnerId { get; set; }
        public bool Owner { get; set; }
        public ArchiveFolderInfo ArchiveFolderInfo { get; set; }
    }
}
