/*
 * One part of a multipart upload: operation and upload ids, part path and number, length, a
 * last-part flag, the content stream and a progress value.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream
{
    public class UploadPartInfo
    {
        public string OperationId { get; set; }
        public string UploadId { get; set; }
        public string PartPath { get; set; }
        public int PartNumber { get; set; }
        public long Length { get; set; }
        public bool IsLast { get; set; }
        public System.IO.Stream PartContent { get; set; }
        public double Progress { get; set; }
    }
}
