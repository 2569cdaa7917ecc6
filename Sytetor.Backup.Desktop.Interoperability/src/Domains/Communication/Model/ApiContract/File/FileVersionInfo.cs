/*
 * Models one version of a backed-up file, including its links to a base and shift version and any
 * error returned when creating a version. ToString gives a one-line summary for logs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File
{
    public class FileVersionInfo
    {
        public long Id { get; set; }
        public long FileId { get; set; }
        public string Name { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public string Hash { get; set; }
        public DateTime VersionDate { get; set; }
        public long VersionNumber { get; set; }
        public string VersionType { get; set; }
        /// <summary>
        /// Both nullable, so a version may link to neither a base nor a shift; Base holds the
        /// nested base version when included.
        /// </summary>
        public long? BaseId { get; set; }
        public long? ShiftId { get; set; }
        public long CreatedBy { get; set; }
        public string CreatedByType { get; set; }
        public long StatusId { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public FileInfo File { get; set; }
        public FileVersionInfo Base { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The API sends this error code under code, next to the free-text Message.
        /// </summary>
        [JsonProperty("code")]
        public VersionCreateErrorCode VersionCreateErrorCode { get; set; }
        public string ChainId { get; set; }
        public int NativeVersionNumber { get; set; }

        /// <summary>
        /// VersionDate is formatted by string interpolation under the current culture, so its text
        /// varies by machine settings.
        /// </summary>
        public override string ToString() => $"Id: {Id}, Version Number: {VersionNumber}, Version Type: {VersionType}, Version Date: {VersionDate}, StatusId: {StatusId}";
    }
}
