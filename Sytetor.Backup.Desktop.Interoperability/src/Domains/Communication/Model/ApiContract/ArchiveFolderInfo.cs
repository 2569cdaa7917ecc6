/*
 * Archived folder record extending ArchiveItemInfo with optional archive and parent ids, an
 * original id and a panel URL.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ArchiveFolderInfo : ArchiveItemInfo
    {
        public long? ArchiveId { get; set; }

        public long? ParentId { get; set; }

        public long OriginalId { get; set; }

        public string PanelUrl { get; set; }
    }
}
