/*
 * Payload for a database backup task, with JSON keys taskId and statusId plus progress text and
 * the temp directory.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.USNDatabaseBackup
{
    public class USNDbBackupTaskRequestInfo
    {
        [JsonProperty("taskId")]
        public long TaskBaseCloudId { get; set; }
        public string CompletedAndTotal { get; set; }
        public string BackupTempDirectory { get; set; }
        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }
    }
}
