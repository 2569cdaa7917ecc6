/*
 * Models a backed-up file as read from the API, with its version history split several ways, plus
 * a small record of an operation on a file. Version lists and single-version properties are
 * separate fields, so each holds only what the response includes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Helper;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File
{
    public class FileInfo
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a file may come back without a UUID.
        /// </summary>
        public Guid? Uuid { get; set; }
        public long FolderId { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long Length { get; set; }
        public long RealLength { get; set; }
        public long? OwnerId { get; set; }
        public long? CreatedBy { get; set; }
        public int? StatusId { get; set; }

        /// <summary>
        /// Versions, Shifts and Bases are separate lists; LastVersion, LastActiveVersion and
        /// LastBase are single records that may be null when not returned.
        /// </summary>
        public IEnumerable<FileVersionInfo> Versions { get; set; }
        public FileVersionInfo LastVersion { get; set; }
        public FileVersionInfo LastActiveVersion { get; set; }
        public IEnumerable<FileVersionInfo> Shifts { get; set; }
        public IEnumerable<FileVersionInfo> Bases { get; set; }
        public FileVersionInfo LastBase { get; set; }

        /// <summary>
        /// Nullable, so a file that is not deleted has no value here.
        /// </summary>
        public DateTimeOffset? DeletedAt { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }

        /// <summary>
        /// With Id 42 and StatusId 3 this gives "Id: 42, StatusId: 3"; a null StatusId prints as
        /// empty, giving "Id: 42, StatusId: ".
        /// </summary>
        public override string ToString() => $"Id: {Id}, StatusId: {StatusId}";
    }

    /// <summary>
    /// Status and identifiers of one operation on a file, kept as strings.
    /// </summary>
    public class FileOperationInfo
    {
        public string OperationType { get; set; }
        public string OperationId { get; set; }
        public string Status { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }
}
