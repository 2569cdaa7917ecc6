/*
 * Input for creating a file version: an optional FileId, the name, path and version type, and the
 * two length values Length and RealLength.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    public class FileVersionRequest
    {
        public long? FileId { get; set; }
        public string Name { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public string VersionType { get; set; }
        public string Path { get; set; }
    }
}
