/*
 * Request payload for an archive folder; ParentId is nullable, so a folder can be sent with no
 * parent.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ArchiveFolderRequestInfo
    {
        public long? ParentId { get; set; }
        public long ArchiveId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
