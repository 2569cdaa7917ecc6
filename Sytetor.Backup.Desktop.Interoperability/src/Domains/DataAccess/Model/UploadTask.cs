using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    /// <summary>
    /// Resumable upload state persisted per file so an interrupted upload can continue from
    /// CurrentPart.
    /// </summary>
    public class UploadTask : BaseEntity<long>
    {
        public string OperationId { get; set; }
        /// <summary>
        /// Unique upload id from cloud.
        /// </summary>
        public string UploadId { get; set; }
        public long FileId { get; set; }

        public virtual File File { get; set; }
        /// <summary>
        /// Hash of uploading file.
        /// </summary>
        public string FileHash { get; set; }
        /// <summary>
        /// File is seperated into parts of partition length.
        /// </summary>
        public long PartionLength { get; set; }
        public int CurrentPart { get; set; }
        public int TotalPart { get; set; }
        /// <summary>
        /// Full path of file in staging area.
        /// </summary>
        public string? VersionPath { get; set; }
        /// <summary>
        /// Staging file length in byte.
        /// </summary>
        public long VersionLength { get; set; }
        /// <summary>
        /// Full path of signature file of staging file.
        /// </summary>
        public string? SignaturePath { get; set; }
        /// <summary>
        /// Full path of uploading file.
        /// </summary>
        public string? OriginalPath { get; set; }
        public double Progress { get; set; }
        /// <summary>
        /// Part rows link back to this task through the TaskId foreign key column.
        /// </summary>
        [ForeignKey("TaskId")]
        public virtual List<PartInfo> PartInfos { get; set; }
        public FileTransferStatus Status { get; set; }
        /// <summary>
        /// Retry counters are not persisted, so they restart at zero after a reload; as bytes they
        /// wrap past 255.
        /// </summary>
        [NotMapped]
        public byte FileUploadRetryNumber { get; set; }
        [NotMapped]
        public byte SignatureUploadRetryNumber { get; set; }
        [NotMapped]
        public VersionReadyEvent? UploadRequestEvent { get; set; }

        /// <summary>
        /// File may be unloaded, so its name prints empty rather than throwing.
        /// </summary>
        public override string ToString()
        {
            return $"{Status.ToString().ToLowerInvariant()} upload operation. OperationId:{OperationId} FileName: {File?.Name}";
        }
    }
}
