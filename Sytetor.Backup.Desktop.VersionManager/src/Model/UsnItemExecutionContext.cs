/*
 * Holds the per-database state of one USN backup run: the SQL backup manager and native stream,
 * the database information, the version name and metadata file, whether it is a full backup, and
 * the resulting VersionInfo payload. Manager has an internal setter, so only code in this assembly
 * assigns it.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using USNBackup;
using ExecutionContext = Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models.ExecutionContext;

namespace Sytetor.Backup.Desktop.VersionManager.Model;

public class UsnItemExecutionContext : ExecutionContext
{
    public UsnItemExecutionContext(Guid? id = null) : base(id)
    {
    }
    public SQLBackupManager Manager { get; internal set; }
    public DatabaseBackupItem DatabaseBackupItem { get; set; }
    public SQLBackupStream NativeBackupStream { get; set; }
    public SQLInformation DatabaseInformation { get; set; }
    public string VersionName { get; set; }
    public string VersionMetadataFilePath { get; set; }
    public bool IsFullBackup { get; set; }
    public VersionInfo Payload { get; set; }

    /// <summary>
    /// Starts as null, which is kept apart from true and false.
    /// </summary>
    public bool? ProcessingStatus { get; set; }

    /// <summary>
    /// Every link is null-conditional, so a missing item, task or status prints as empty text
    /// rather than throwing.
    /// </summary>
    public override string ToString()
    {
        return
            $"USN Backup Database: {DatabaseBackupItem?.DbName}, Task: {DatabaseBackupItem?.DatabaseBackupTask?.Task?.Name}|Status:{DatabaseBackupItem?.DatabaseBackupTask?.StatusType?.EnumerationKey}', {base.ToString()}";
    }
}
