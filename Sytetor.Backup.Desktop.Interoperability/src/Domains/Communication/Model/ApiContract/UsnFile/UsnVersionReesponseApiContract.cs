/*
 * A USN version as returned: the create fields plus version number and date, and timestamps where
 * only UpdatedAt and DeletedAt are nullable.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnVersionReesponseApiContract
    {
        public long Id { get; set; }
        public long FileId { get; set; }
        public long RealLength { get; set; }
        public long Length { get; set; }
        public int StatusId { get; set; }
        public string ChainId { get; set; }
        public int NativeVersionNumber { get; set; }
        public int VersionNumber { get; set; }
        public DateTime VersionDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
