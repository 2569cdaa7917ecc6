/*
 * Describes a database backup task: server connection details, flags and progress text, linked to
 * a base task, a server type and its backup items, each relation given as an id plus a nested
 * object.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupTaskInfo
{
    public long Id { get; set; }

    [JsonProperty("taskId")]
    public long TaskBaseCloudId { get; set; }

    [JsonProperty("task")]
    public TaskBaseInfo TaskBase { get; set; }

    public string ServerAddress { get; set; }

    [JsonProperty("username")]
    public string UserName { get; set; }
    public string Password { get; set; }

    /// <summary>
    /// Maps to backupNewDbs; the request type names this flag BackupNewDbs.
    /// </summary>
    [JsonProperty("backupNewDbs")]
    public bool AutoBackupNewDatabases { get; set; }

    /// <summary>
    /// Progress is kept as text and is not parsed here.
    /// </summary>
    public string CompletedAndTotal { get; set; }


    [JsonProperty("statusId")]
    public int StatusCloudId { get; set; }

    [JsonProperty("serverTypeId")]
    public long DatabaseServerTypeId { get; set; }

    [JsonProperty("type")]
    public DatabaseServerTypeInfo DatabaseServerType { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null when the key is absent rather than becoming an empty
    /// list.
    /// </summary>
    [JsonProperty("backupItems")]
    public IEnumerable<DatabaseBackupItemInfo> DatabaseBackupItems { get; set; }
    
    public string DatabaseFilePath { get; set; }
    public string BackupTempDirectory { get; set; }
}
