/*
 * Models a folder as read from the API, with its place in the hierarchy, its installation, its
 * status and a list of key/value metadata entries. FolderInfoMeta holds each entry, linked back by
 * FolderId.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using System.ComponentModel.DataAnnotations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Helper;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder
{
    public class FolderInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Nullable, so a folder may have no parent id.
        /// </summary>
        public long? ParentId { get; set; }
        public Guid? Uuid { get; set; }
        public long? CreatedBy { get; set; }
        public long InstallationId { get; set; }
        public bool IsAgentBased { get; set; }
        /// <summary>
        /// Status arrives both as a nullable id and as the Status string.
        /// </summary>
        public int? StatusId { get; set; }
        public string Status { get; set; }
        public string KnownFolder { get; set; }
        /// <summary>
        /// Null when the response omits metadata, so check before iterating.
        /// </summary>
        public List<FolderInfoMeta> Metas { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// One key/value pair for a folder; both Key and Value are plain strings.
    /// </summary>
    public class FolderInfoMeta
    {
        public long Id { get; set; }
        public long FolderId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
