/*
 * Payload for creating or updating a scheduled task. It has no JsonProperty attributes, so its
 * keys follow the serializer's handling of Schedule and TaskParameters, unlike TaskBaseInfo.
 */
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask
{
    public class TaskBaseRequestInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public TaskScheduleInfo Schedule { get; set; }
        public IEnumerable<TaskParameterInfo> TaskParameters { get; set; }
    }
}
