/*
 * Payload for a database backup item. Its JSON keys backupServerId and statusId map onto the
 * cloud-id properties, and LastExecutionTime is nullable.
 */
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.USNDatabaseBackup
{
    public class USNDbBackupItemRequestInfo
    {
        [JsonProperty("backupServerId")]
        public long USNBackupServerCloudId { get; set; }
        public string DbName { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public bool IsBackupEnabled { get; set; }
        public string LastErrorMessage { get; set; }
        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }
    }
}
