/*
 * Status report of a machine: names, address, version, file counts, folders, drive details and
 * time zone.
 */
using System.Collections;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;

public class HeartBeatInfo
{
    public string ComputerName { get; set; }
    public string DomainName { get; set; }
    [JsonProperty("os")]
    public string OS { get; set; }
    public string LocalIpAddress { get; set; }
    public string InstallationVersion { get; set; }
    public long MonitoredFileCount { get; set; }
    public long ScannedFileCount { get; set; }
    /// <summary>
    /// Non-generic lists and the object time zone serialize from their runtime contents, so they
    /// accept any element type.
    /// </summary>
    public IList MonitoredFolders { get; set; }
    public bool HasLowFreeSpaceDrives { get; set; }
    public IList DriveDetails { get; set; }
    
    public object   TimeZone { get; set; }
}
