/*
 * Payload for creating a USN file: name, uuid, backup item, path, and Length and RealLength.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class CreateUsnFileApiContract
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        public long BackupItemId { get; set; }
        public string Path { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
    }
}
