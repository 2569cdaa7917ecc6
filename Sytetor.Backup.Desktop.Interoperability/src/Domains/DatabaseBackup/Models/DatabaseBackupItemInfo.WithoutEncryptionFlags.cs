/*
 * Read model for one database within a backup task: ids of the item and its task, the task
 * details, database name, server type and address, size, last backup status with its date, an
 * enable flag and an optional cloud file.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Newtonsoft.Json;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

public class DatabaseBackupItemInfo
{
    public long Id { get; set; }
    public long DatabaseBackupTaskId { get; set; }

    public string DatabaseName { get; set; }

    public DatabaseServerType DatabaseType { get; set; }

    public DatabaseBackupTaskInfo DatabaseBackupTask { get; set; }

    public long DatabaseSize { get; set; }

    public string ServerAddress { get; set; }
    public DatabaseBackupStatus LastBackupStatus { get; set; }
    public DateTime? StatusDate { get; set; }

    public bool IsBackupEnabled { get; set; }

    public FileInfo? CloudFile { get; set; }
}
