/*
 * Request shape for a database backup task with connection details, paths and flags; only the task
 * id and user name have pinned keys.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupTaskRequestInfo
{
    public long      Id                   { get; set; }

    /// <summary>
    /// Nullable, so a task can be sent without its base task link.
    /// </summary>
    [JsonProperty("taskId")]
    public long?     TaskBaseId           { get; set; }
    public long      ServerTypeId         { get; set; }
    public string    ServerAddress        { get; set; }

    [JsonProperty("username")]
    public string    UserName             { get; set; }

    public string    Password             { get; set; }
    public string    DatabaseFilePath { get; set; }
    public string    BackupTempDirectory  { get; set; }
    /// <summary>
    /// Has no counterpart in DatabaseBackupTaskInfo, which exposes only the new-database flag.
    /// </summary>
    public bool      BackupAllDatabases   { get; set; }
    public bool      BackupNewDbs         { get; set; }
    public long StatusId              { get; set; }
    public string       CompletedAndTotal    { get; set; }

}
