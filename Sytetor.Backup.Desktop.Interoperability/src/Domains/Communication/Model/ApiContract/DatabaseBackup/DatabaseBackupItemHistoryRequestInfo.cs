/*
 * Pairs a history record read from the API with the request used to send one. The read side uses
 * snake_case keys and keeps Duration and Progress as strings, while the request side uses typed
 * values.
 */
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup
{
    public class DatabaseBackupItemHistoryInfo
    {
        public long Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Duration { get; set; }
        public long Length { get; set; }
        public string Progress { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Snake_case keys here differ from the camelCase backupItemId used by the request class
        /// below.
        /// </summary>
        [JsonProperty("backup_item_id")]
        public long DatabaseBackupItemId { get; set; }
        public DatabaseBackupItemInfo DatabaseBackupItem { get; set; }
        [JsonProperty("status_id")]
        public int StatusCloudId { get; set; }
        public Status.CloudStatusInfo CloudStatus { get; set; }
    }

    /// <summary>
    /// Request body for one history entry of a database backup item.
    /// </summary>
    public class DatabaseBackupItemHistoryRequestInfo
    {
        public long Id { get; set; }
        public long TaskId { get; set; }
        [JsonProperty("backupItemId")]
        public long DatabaseBackupItemId { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        /// <summary>
        /// Newtonsoft writes a TimeSpan as a string, so 90 seconds goes out as "00:01:30".
        /// </summary>
        public TimeSpan Duration { get; set; }
        public long Length { get; set; }
        /// <summary>
        /// A double, unlike the string Progress on the read side.
        /// </summary>
        public double Progress { get; set; }
        public long StatusId { get; set; }
    }
}
