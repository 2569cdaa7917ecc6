/*
 * A scheduled task as returned by the cloud: identity, description, enabled flag, installation,
 * schedule, parameters and timestamps. The JSON keys schedule and parameters are mapped onto
 * TaskSchedule and TaskParameters.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask
{
    public class TaskBaseInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public long InstallationId { get; set; }
        [JsonProperty("schedule")]
        public TaskScheduleInfo TaskSchedule { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Guid Uuid { get; set; }
        [JsonProperty("parameters")]
        public IEnumerable<TaskParameterInfo> TaskParameters { get; set; }
    }
}
