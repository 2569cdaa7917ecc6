/*
 * Data record for one stored version of a file. It is tied to its file by FileId and carries the
 * optional FileCloudId, BaseId and ShiftId references, paths to the version and signature data,
 * two length values, a hash, a version number, creator details, a status and nullable timestamps.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    using System;

    public class FileVersion
    {
        public long? Id { get; set; }
        public long FileId { get; set; }
        public long? FileCloudId { get; set; }
        public string Name { get; set; }
        public string VersionPath { get; set; }
        public string SignaturePath { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public string Hash { get; set; }
        public DateTime? VersionDate { get; set; }
        public long? VersionNumber { get; set; }
        public long? CreatedBy { get; set; }
        public string CreatedByType { get; set; }
        public string Status { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public string VersionType { get; set; }
        public long? BaseId { get; set; }
        public long? ShiftId { get; set; }
    }
}
