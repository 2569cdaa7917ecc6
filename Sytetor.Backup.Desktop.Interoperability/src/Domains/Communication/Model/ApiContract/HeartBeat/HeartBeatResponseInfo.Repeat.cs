/*
 * Heartbeat record with the machine details of HeartBeatInfo plus record and installation ids, a
 * remote address and timestamps; its ApiResponse base is empty.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Common;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;

public class HeartBeatResponseInfo : ApiResponse
{

    public long Id { get; set; }
    public long InstallationId { get; set; }
    public string ComputerName { get; set; }
    public string DomainName { get; set; }
    /// <summary>
    /// Has no os key mapping, unlike HeartBeatInfo; Newtonsoft's case-insensitive name matching
    /// still reads an os key into OS.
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
