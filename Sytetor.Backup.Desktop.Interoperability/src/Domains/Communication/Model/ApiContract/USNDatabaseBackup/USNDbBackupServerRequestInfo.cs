/*
 * Payload for a backup server: task cloud id, new-database flag, server address and status id,
 * with backupTaskId and statusId as JSON keys.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.USNDatabaseBackup
{
    public class USNDbBackupServerRequestInfo
    {
        [JsonProperty("backupTaskId")]
        public long USNDbBackupTaskCloudId { get; set; }
        public bool BackupNewDbs { get; set; }
        public string ServerAddress { get; set; }
        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }

    }
}
