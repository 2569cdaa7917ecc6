/*
 * Describes a full backup task: name, description, scheduling switch, temporary directory, server
 * type, the servers with their databases, and schedule details.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.TwoWay;

namespace Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;

public class UsnDbBackupTaskDto
{
    public long Id { get; set; }
    public string TaskName { get; set; } = null!;
    public string TaskDescription { get; set; } = null!;
    public bool TaskSchedulingEnabled { get; set; } 
    
    public string BackupTempDirectory { get; set; }
    /// <summary>
    /// Stored as a plain int, not an enum, so any integer can be assigned.
    /// </summary>
    public int ServerType { get; set; }
    
    /// <summary>
    /// Each entry names one server and its databases to include in the task.
    /// </summary>
    public List<USNDbBackupServerDto> USNDbBackupServerList { get; set; }

    /// <summary>
    /// Starts null despite the null! initializer, until a caller sets it.
    /// </summary>
    public TaskScheduleInfoDto ScheduleInfo { get; set; } = null!;
}
