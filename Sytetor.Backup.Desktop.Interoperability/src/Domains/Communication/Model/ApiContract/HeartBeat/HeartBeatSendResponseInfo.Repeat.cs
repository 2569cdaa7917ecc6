/*
 * Heartbeat reply bundling the heartbeat record, last-change timestamps for policy, settings,
 * license, password and email, the policy id and a list of management tasks.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;

public class HeartBeatSendResponseInfo
{

    public HeartBeatResponseInfo HeartBeat { get; set; }

    /// <summary>
    /// Keys are PascalCase; reading matches them case-insensitively, but writing emits them exactly
    /// as given.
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
    /// The property name differs from its key: UsernameChangedAt reads LastEmailChangedTime.
    /// </summary>
    [JsonProperty("LastEmailChangedTime")]
    public DateTime UsernameChangedAt { get; set; }

    /// <summary>
    /// The only nullable stamp, so a missing key leaves null; the others fall back to
    /// DateTime.MinValue.
    /// </summary>
    [JsonProperty("lastOrganizationSettingUpdatedAt")]
    public DateTime? OrganizationalSettingsUpdateDate { get; set; }

    public IEnumerable<ManagementTaskInfo> ManagementTasks { get; set; }
}
