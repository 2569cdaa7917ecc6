/*
 * A database backup task from the cloud. It nests the general scheduled task under the JSON key
 * task and its servers under backupServers, so one response carries the task, schedule and server
 * list. The keys taskId and statusId fill the cloud id properties.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.USNDatabaseBackup
{
    public class USNDbBackupTaskInfo
    {
        public long Id { get; set; }
        [JsonProperty("taskId")]
        public long TaskBaseCloudId { get; set; }
        
        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }
        /// <summary>
        /// Progress is carried as a single string instead of two numbers.
        /// </summary>
        public string CompletedAndTotal { get; set; }
        public string BackupTempDirectory { get; set; }
        [JsonProperty("task")]
        public TaskBaseInfo TaskBaseInfo { get; set; }
        [JsonProperty("backupServers")]
        public IEnumerable<USNDbBackupServerInfo> USNBackupServers { get; set; }
    }
}
