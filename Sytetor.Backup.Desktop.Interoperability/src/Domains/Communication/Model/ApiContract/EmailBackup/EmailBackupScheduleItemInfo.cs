/*
 * Request and read shapes for email backup schedule items. The request sends a plain int StatusId,
 * while the read side types the status as EmailScheduleItemStatus and can also carry the nested
 * status record and schedule.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Interoperability.Domains.EmailBackup.Model;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup
{
    /// <summary>
    /// Request body updating one schedule item's enabled flag, status and last run details.
    /// </summary>
    public class EmailBackupScheduleItemRequestInfo
    {
        public long Id { get; set; }
        public bool IsBackupEnabled { get; set; }
        public int StatusId { get; set; }
        public string LastErrorMessage { get; set; }
        public DateTime? LastExecutionTime { get; set; }
    }

    public class EmailBackupScheduleItemInfo
    {
        public long Id { get; set; }
        /// <summary>
        /// The API key is PstScheduleId; Schedule holds the nested schedule when the response
        /// includes it.
        /// </summary>
        [JsonProperty("PstScheduleId")]
        public long ScheduleId { get; set; }
        public EmailBackupSchedule Schedule { get; set; }
        public bool IsBackupEnabled { get; set; }
        /// <summary>
        /// Newtonsoft reads a numeric status into this enum by default, so an int sent as StatusId
        /// in the request comes back typed here.
        /// </summary>
        public EmailScheduleItemStatus StatusId { get; set; }
        public CloudStatusInfo Status { get; set; }
        public string LastErrorMessage { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
