/*
 * One uploaded part of a task, with its ETag, length, part number and upload time. Progress is
 * held in memory only.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public class PartInfo : BaseEntity<long>
    {
        public string ETag { get; set; }
        public long Length { get; set; }
        public long TaskId { get; set; }
        public int PartNumber { get; set; }

        public DateTime? UploadedAt { get; set; }

        /// <summary>
        /// NotMapped, so the stored row keeps only whether the part finished, through UploadedAt,
        /// and not how far the upload got.
        /// </summary>
        [NotMapped]
        public double Progress { get; set; }
    }
}
