/*
 * A database backup item as the cloud reports it. Newtonsoft maps backupServeId onto
 * USNBackupServerCloudId; the request type writes backupServerId instead.
 */
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.USNDatabaseBackup
{
    public class USNDbBackupItemInfo
    {
        public long Id { get; set; }
        [JsonProperty("backupServeId")]
        public long USNBackupServerCloudId { get; set; }
        public string DbName { get; set; }
        /// <summary>
        /// NullValueHandling.Ignore leaves lastExecutionTime at its default when the JSON value is
        /// null, instead of failing to fill a non-nullable DateTime.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime lastExecutionTime { get; set; }
        public bool IsBackupEnabled { get; set; }
        public string LastErrorMessage { get; set; }
        public int StatusId { get; set; }
    }
}
