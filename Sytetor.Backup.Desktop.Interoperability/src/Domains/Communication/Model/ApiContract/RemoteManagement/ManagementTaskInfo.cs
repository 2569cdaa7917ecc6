/*
 * A remote management task as the cloud reports it: id, type, installation, active flag, duration,
 * status and timestamps. The Newtonsoft attributes map the JSON keys durationHour and statusId
 * onto the differently named properties.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement
{
    public class ManagementTaskInfo
    {
        public Guid Id { get; set; }
        public string TaskType { get; set; }
        public long InstallationId { get; set; }
        public bool IsActive { get; set; }
        [JsonProperty("durationHour")]
        public int DurationInHours { get; set; }
        [JsonProperty("statusId")]
        public MaintenanceTaskStatus Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
