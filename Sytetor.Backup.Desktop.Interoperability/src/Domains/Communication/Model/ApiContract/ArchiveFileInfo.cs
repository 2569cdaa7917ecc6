/*
 * Archived file record that inherits the shared item fields of ArchiveItemInfo and adds its folder
 * id, description, length, ownership values and parent folder object.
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
