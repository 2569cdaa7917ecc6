/*
 * Request bodies that create or update database backup items. DatabaseBackupItemRequestInfo
 * carries a full item, DatabaseBackupItemUpdateReqInfo addresses an existing item by item_id, and
 * DatabaseBackupItemsUpdateRequest carries only a status and error message.
 */
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup
{
    public class DatabaseBackupItemRequestInfo
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so an item can be sent without a task id.
        /// </summary>
        [JsonProperty("backup_task_id")]
        public long? DatabaseBackupTaskId { get; set; }
        [JsonProperty("db_name")] 
        public string DatabaseName { get; set; }
        public DateTimeOffset? LastExecutionTime { get; set; }
        public bool IsBackupEnabled { get; set; }
        [JsonProperty("status_id")]
        public long StatusTypeId { get; set; }
        public string LastErrorMessage { get; set; }
        public string OriginalPath { get; set; }
        [JsonProperty("is_encrypted")]
        public bool? IsEncrypted { get; set; }
        /// <summary>
        /// Goes out under is_newly_encrypted, separate from is_encrypted, so both flags can be set
        /// independently.
        /// </summary>
        [JsonProperty("is_newly_encrypted")]
        public bool? IsPostDetectionEncryption { get; set; }
    }

    public class DatabaseBackupItemUpdateReqInfo
    {
        /// <summary>
        /// Id goes out under item_id here, unlike the plain Id of the class above.
        /// </summary>
        [JsonProperty("item_id")]
        public long Id { get; set; }
        [JsonProperty("db_name")] 
        public string DatabaseName { get; set; }
        public string OriginalPath { get; set; }
        /// <summary>
        /// Nullable, so the time can be left empty.
        /// </summary>
        public DateTimeOffset? LastExecutionTime { get; set; }
        public bool IsBackupEnabled { get; set; }
        [JsonProperty("status_id")]
        public long StatusTypeId { get; set; }
        public string LastErrorMessage { get; set; }
        [JsonProperty("is_encrypted")]
        public bool? IsEncrypted { get; set; }
        [JsonProperty("is_newly_encrypted")]
        public bool? IsPostDetectionEncryption { get; set; }
    }

    /// <summary>
    /// Only a status id and error message; it names no item, so which items it applies to is not
    /// part of the body.
    /// </summary>
    public class DatabaseBackupItemsUpdateRequest
    {
        [JsonProperty("status_id")]
        public long StatusTypeId { get; set; }
        public string LastErrorMessage { get; set; }
    }
}
