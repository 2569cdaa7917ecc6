/*
 * Flat record of one stored version of a USN-tracked file: the owning file id, stored and real
 * lengths, version date and number, status id, a nullable deletion time and creation and update
 * timestamps.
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
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
