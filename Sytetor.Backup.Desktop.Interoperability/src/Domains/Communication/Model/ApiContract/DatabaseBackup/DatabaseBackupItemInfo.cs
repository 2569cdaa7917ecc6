/*
 * Describes one database in a backup task: its name, enable flag, last run result and source path,
 * linked to its task and to a cloud file by id and by nested object.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public class DatabaseBackupItemInfo
{
    public long       Id  { get; set; }

    [JsonProperty("dbName")]
    public string     DatabaseName  { get; set; }

    [JsonProperty("backupTaskId")]
    public long       DatabaseBackupTaskCloudId { get; set; }

    [JsonProperty("backupTask")]
    public DatabaseBackupTaskInfo DatabaseBackupTask { get; set; }
    public bool IsBackupEnabled { get; set; }

    public DateTime? LastExecutionTime { get; set; }
    public string LastErrorMessage { get; set; }
    public string OriginalPath { get; set; }


    [JsonProperty("statusId")]
    public int StatusCloudId      { get; set; }

    /// <summary>
    /// Nullable, so an item can carry no file id at all.
    /// </summary>
    [JsonProperty("fileId")]
    public long?      CloudFileId               { get; set; }

    /// <summary>
    /// Written as File.FileInfo so it resolves to the API contract FileInfo rather than another
    /// type of that name.
    /// </summary>
    [JsonProperty("file")]
    public File.FileInfo CloudFile { get; set; }
}
