/*
 * Request shape for a database backup item, with snake_case keys for the task id, database name
 * and status; the other fields follow the serializer's naming.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupItemRequestInfo
{

    public long      Id              { get; set; }

    /// <summary>
    /// Nullable, so the task link can be left unset.
    /// </summary>
    [JsonProperty("backup_task_id")]
    public long? DatabaseBackupTaskId { get; set; }

    [JsonProperty("db_name")]
    public string    DatabaseName    { get; set; }
    public DateTime? LastExecutionTime { get; set; }
    public bool IsBackupEnabled { get; set; }

    [JsonProperty("status_id")]
    public long   StatusTypeId    { get; set; }
    public string    LastErrorMessage      { get; set; }
    public string    OriginalPath      { get; set; }

}
