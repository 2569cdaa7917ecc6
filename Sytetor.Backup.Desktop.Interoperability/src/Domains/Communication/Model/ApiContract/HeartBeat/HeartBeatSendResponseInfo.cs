/*
 * Response to sending a heartbeat: the stored heartbeat, a set of last-changed timestamps for
 * policy, settings, license, password and email, a policy id, and any management tasks.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat
{
    public class HeartBeatSendResponseInfo
    {
        public HeartBeatResponseInfo HeartBeat { get; set; }
        /// <summary>
        /// Each timestamp arrives under a differently named key, mapped one by one; absent keys
        /// leave DateTime.MinValue, since these are not nullable.
        /// </summary>
        [JsonProperty("PolicyLastUpdatedAt")]
        public DateTime PolicyUpdateDate { get; set; }
        [JsonProperty("PolicyFeatureLastUpdatedAt")]
        public DateTime PolicyFeatureUpdateDate { get; set; }
        [JsonProperty("LastSystemSettingUpdatedAt")]
        public DateTime SystemSettingUpdateDate { get; set; }
        [JsonProperty("LastLicenseUpdateAt")]
        public DateTime LicenseUpdateDate { get; set; }
        [JsonProperty("PolicyFolderUpdatedAt")]
        public DateTime PolicyFolderUpdateDate { get; set; }
        public long PolicyId { get; set; }
        [JsonProperty("LastPasswordChangedTime")]
        public DateTime PasswordUpdateDate { get; set; }
        /// <summary>
        /// UsernameChangedAt is read from LastEmailChangedTime.
        /// </summary>
        [JsonProperty("LastEmailChangedTime")]
        public DateTime UsernameChangedAt { get; set; }
        /// <summary>
        /// The only nullable timestamp here, so an absent key leaves null rather than
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("lastOrganizationSettingUpdatedAt")]
        public DateTime? OrganizationalSettingsUpdateDate { get; set; }
        /// <summary>
        /// Null when the response omits the list, so check before enumerating.
        /// </summary>
        public IEnumerable<ManagementTaskInfo> ManagementTasks { get; set; }
    }
}
