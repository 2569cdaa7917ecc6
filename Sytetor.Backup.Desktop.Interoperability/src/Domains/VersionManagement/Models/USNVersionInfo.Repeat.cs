/*
 * Holds one version entry for the file with USNFileId: stored and real lengths, version date and
 * number, status id, and created, updated and nullable deleted times.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models
{
    public class USNVersionInfo
    {
        public long Id { get; set; }
        public long USNFileId { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public DateTime VersionDate { get; set; }
        public long VersionNumber { get; set; }
        public long StatusId { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime CreatedAt
        {
            get; set;
        }
        public DateTime UpdatedAt
        {
            get; set;
        }
    }
}
