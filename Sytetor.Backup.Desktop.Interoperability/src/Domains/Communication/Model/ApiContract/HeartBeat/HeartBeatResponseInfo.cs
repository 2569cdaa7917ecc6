/*
 * Heartbeat record returned by the API, echoing the sent machine fields plus ids, a remote IP
 * address and timestamps. It derives from the empty ApiResponse.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat
{
    public class HeartBeatResponseInfo : ApiResponse
    {
        public long Id { get; set; }
        public long InstallationId { get; set; }
        public string ComputerName { get; set; }
        public string DomainName { get; set; }
        /// <summary>
        /// No key mapping; Newtonsoft matches names case-insensitively on read by default, so the
        /// lowercase os key also binds here.
        /// </summary>
        public string OS { get; set; }
        public string LocalIpAddress { get; set; }
        public string RemoteIpAddress { get; set; }
        public string InstallationVersion { get; set; }
        public long MonitoredFileCount { get; set; }
        public long ScannedFileCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
