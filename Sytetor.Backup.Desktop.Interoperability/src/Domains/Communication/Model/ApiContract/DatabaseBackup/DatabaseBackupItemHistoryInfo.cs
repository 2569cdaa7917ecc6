/*
 * Records one run of a database backup item with its times, size and messages; the item and its
 * status each appear both as an id and as a nested object.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupItemHistoryInfo
{

    public long      Id { get; set; }
    public DateTime  StartTime { get; set; }
    public DateTime  EndTime { get; set; }
    public string    Duration { get; set; }
    public long      Length { get; set; }
    public string    Progress { get; set; }
    public string    Message { get; set; }

    /// <summary>
    /// Keys here are snake_case, unlike the camelCase keys of DatabaseBackupItemInfo.
    /// </summary>
    [JsonProperty("backup_item_id")]
    public long DatabaseBackupItemId { get; set; }
    public DatabaseBackupItemInfo DatabaseBackupItem { get; set; }

    [JsonProperty("status_id")]
    public int StatusCloudId { get; set; }

    public Status.CloudStatusInfo CloudStatus { get; set; }

}
