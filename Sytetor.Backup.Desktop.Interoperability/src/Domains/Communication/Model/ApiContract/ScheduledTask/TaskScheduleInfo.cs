/*
 * A task's cron schedule with nullable last and next run times. The JSON key taskId fills
 * TaskBaseCloudId.
 */
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask
{
    public class TaskScheduleInfo
    {
        public long Id { get; set; }
        public string CronString { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public DateTime? NextExecutionTime { get; set; }
        [JsonProperty("taskId")]
        public long TaskBaseCloudId { get; set; }
    }
}
