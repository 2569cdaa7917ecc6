/*
 * One SQL file version. Ids are int, VersionDate is text, and the created, updated and deleted
 * times are non-nullable DateTime values.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile
{
    public class UsnSqlFilVersion
    {
        public int Id { get; set; }
        public int FileId { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public string VersionDate { get; set; }
        public int VersionNumber { get; set; }
        public int CreatedBy { get; set; }
        public int StatusId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime DeletedAt { get; set; }
    }
}
