/*
 * Models a database backup task and its per-database items as read from the API, with each cloud
 * id kept next to the nested object it names. The FileInfo alias makes CloudFile the API file
 * model defined in this namespace family.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Status;
using Newtonsoft.Json;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup
{
    /// <summary>
    /// A task lists its items, and each item can point back to its task; if both ends reference
    /// each other, serializing with Newtonsoft's default settings throws on the loop.
    /// </summary>
    public class DatabaseBackupTaskInfo
    {
        public long Id { get; set; }
        /// <summary>
        /// taskId carries the id, while task carries the nested task record, so either may be
        /// filled depending on what the response includes.
        /// </summary>
        [JsonProperty("taskId")]
        public long TaskBaseCloudId { get; set; }
        [JsonProperty("task")]
        public ScheduledTask.TaskBaseInfo TaskBase { get; set; }
        public string ServerAddress { get; set; }
        [JsonProperty("username")]
        public string UserName { get; set; }
        public string Password { get; set; }
        [JsonProperty("backupNewDbs")]
        public bool AutoBackupNewDatabases { get; set; }
        public string CompletedAndTotal { get; set; }
        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }
        /// <summary>
        /// serverTypeId and type describe the same server type, once as an id and once as the
        /// nested DatabaseServerTypeInfo.
        /// </summary>
        [JsonProperty("serverTypeId")]
        public long DatabaseServerTypeId { get; set; }
        [JsonProperty("type")]
        public DatabaseServerTypeInfo DatabaseServerType { get; set; }
        /// <summary>
        /// Null when the response omits backupItems, so enumerate only after a null check.
        /// </summary>
        [JsonProperty("backupItems")]
        public IEnumerable<DatabaseBackupItemInfo> DatabaseBackupItems { get; set; }

        /// <summary>
        /// Neither path has a key mapping, so both bind only by their own names.
        /// </summary>
        public string DatabaseFilePath { get; set; }
        public string BackupTempDirectory { get; set; }
    }

    /// <summary>
    /// One database within a task, linked by backupTaskId and optionally carrying the nested task
    /// under backupTask.
    /// </summary>
    public class DatabaseBackupItemInfo
    {
        public long Id { get; set; }
        [JsonProperty("dbName")] 
        public string DatabaseName { get; set; }

        [JsonProperty("backupTaskId")]
        public long DatabaseBackupTaskCloudId { get; set; }
        [JsonProperty("backupTask")]
        public DatabaseBackupTaskInfo DatabaseBackupTask { get; set; }

        public bool IsBackupEnabled { get; set; }
        public DateTime? LastExecutionTime { get; set; }
        public string LastErrorMessage { get; set; }
        public string OriginalPath { get; set; }

        [JsonProperty("statusId")]
        public int StatusCloudId { get; set; }
        /// <summary>
        /// Nullable, so an item may have no linked file; CloudFile, under the file key, holds the
        /// nested file record when present.
        /// </summary>
        [JsonProperty("fileId")]
        public long? CloudFileId { get; set; }
        [JsonProperty("file")]
        public FileInfo CloudFile { get; set; }
        /// <summary>
        /// Three states: true, false, or null when the key is absent or null.
        /// </summary>
        [JsonProperty("isEncrypted")]
        public bool? IsEncrypted { get; set; }
    }
}
