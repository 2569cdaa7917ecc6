/*
 * Archive folder record that adds nullable archive and parent ids, an original id and a panel URL
 * to the shared item fields.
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
