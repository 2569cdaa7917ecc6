/*
 * Update shape for one database backup item; unlike DatabaseBackupItemRequestInfo, its Id goes
 * under item_id and it carries no task link.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupItemUpdateReqInfo
{
    [JsonProperty("item_id")]
    public long      Id              { get; set; }

    [JsonProperty("db_name")]
    public string    DatabaseName    { get; set; }
    public string    OriginalPath      { get; set; }
    public DateTime? LastExecutionTime { get; set; }
    public bool IsBackupEnabled { get; set; }

    /// <summary>
    /// A long here, while the item's StatusCloudId is an int.
    /// </summary>
    [JsonProperty("status_id")]
    public long      StatusTypeId    { get; set; }
    public string    LastErrorMessage      { get; set; }

}
