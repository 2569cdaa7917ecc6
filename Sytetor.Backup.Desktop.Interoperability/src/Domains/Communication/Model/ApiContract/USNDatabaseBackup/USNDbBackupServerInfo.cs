/*
 * A backup server entry from the cloud. The JSON keys backupTaskId and statusId fill its task and
 * status cloud ids, and it also has a flag for backing up new databases.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.USNDatabaseBackup
{
    public class USNDbBackupServerInfo
    {
        public long Id { get; set; }
        [JsonProperty("backupTaskId")]
        public long usnBackupTaskCloudId { get; set; }
        public bool BackupNewDbs { get; set; }
        public string ServerAddress { get; set; }
       
        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }
    }
}
