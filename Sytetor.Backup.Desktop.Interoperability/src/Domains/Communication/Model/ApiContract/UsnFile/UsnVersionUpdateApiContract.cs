/*
 * Minimal payload for updating a version's lengths, by Id and FileId.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnVersionUpdateApiContract
    {
        public long Id { get; set; }
        public long FileId { get; set; }
        public long RealLength { get; set; }
        public long Length { get; set; }

    }
}
