/*
 * Request payload for registering a file in an archive: target folder and archive ids, name, path
 * and two length values.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ArchiveFileRequestInfo
    {
        public long FolderId { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public long ArchiveId { get; set; }

        public long Length { get; set; }

        public long RealLength { get; set; }
    }
}
