/*
 * Payload for updating a USN file; it matches the create payload with an added Id.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UpdateUsnFileApiContract
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Uuid { get; set; }
        public long BackupItemId { get; set; }
        public string Path { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
    }
}
