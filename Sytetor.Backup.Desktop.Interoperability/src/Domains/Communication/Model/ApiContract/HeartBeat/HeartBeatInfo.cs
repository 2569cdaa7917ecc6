/*
 * Heartbeat payload sent to the API describing the machine and its monitoring state: name, domain,
 * OS, local IP, version, file counts, folders, drives and time zone.
 */
using Newtonsoft.Json;
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat
{
    public class HeartBeatInfo
    {
        public string ComputerName { get; set; }
        public string DomainName { get; set; }
        /// <summary>
        /// Goes out under the lowercase key os.
        /// </summary>
        [JsonProperty("os")]
        public string OS { get; set; }
        public string LocalIpAddress { get; set; }
        public string InstallationVersion { get; set; }
        public long MonitoredFileCount { get; set; }
        public long ScannedFileCount { get; set; }
        /// <summary>
        /// Non-generic IList, so Newtonsoft serializes whatever runtime elements it holds.
        /// </summary>
        public IList MonitoredFolders { get; set; }
        public bool HasLowFreeSpaceDrives { get; set; }
        public IList DriveDetails { get; set; }
        /// <summary>
        /// Typed as object, so its JSON shape depends on the runtime value assigned.
        /// </summary>
        public object TimeZone { get; set; }
    }
}
