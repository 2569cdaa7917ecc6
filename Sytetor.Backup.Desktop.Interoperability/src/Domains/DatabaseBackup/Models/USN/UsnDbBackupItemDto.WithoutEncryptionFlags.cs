/*
 * Flat display row for one database backup item; database type and last backup status are strings
 * here, unlike the typed values in DatabaseBackupItemInfo.
 */
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDbBackupItemDto
{
    public long Id { get; set; }
    public string DatabaseName { get; set; }
    public string TaskName { get; set; }
    public DateTime? LastUpdate { get; set; }
    public string DatabaseType { get; set; }
    public long DatabaseSize { get; set; }
    public string ServerName { get; set; }
    public string LastBackupStatus { get; set; }
    public bool IsBackupEnabled{ get; set; }
}
