/*
 * Request payload for a file in an archive folder, with its name, path, archive id, and Length and
 * RealLength held as separate values.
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
