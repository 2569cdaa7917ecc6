/*
 * Request payload for creating an archive folder; ParentId may be null, ArchiveId may not.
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
