/*
 * Payload for creating a USN version: ids, both lengths, status, chain id and native version
 * number.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnVersionCreateApiContract
    {
        public long Id { get; set; }
        public long FileId { get; set; }
        public long RealLength { get; set; }
        public long Length { get; set; }
        public int StatusId { get; set; }
        public string ChainId { get; set; }
        public int NativeVersionNumber { get; set; }
    }
}
