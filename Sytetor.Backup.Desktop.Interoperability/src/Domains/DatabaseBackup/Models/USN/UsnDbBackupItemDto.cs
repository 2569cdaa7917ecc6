/*
 * Flat listing row for a USN backup item. Type, server and last status are strings rather than the
 * enums in DatabaseBackupItemInfo, and the encryption flags are nullable.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

public class UsnDbBackupItemDto
{
    public long Id { get; set; }
    public string DatabaseName{ get; set; }
    public string TaskName { get; set; }
    public DateTime? LastUpdate { get; set; }
    public string DatabaseType { get; set; }
    public long DatabaseSize { get; set; }
    public string ServerName { get; set; }
    public string LastBackupStatus { get; set; }
    public bool IsBackupEnabled { get; set; }
    public bool? IsEncrypted { get; set; }
    public bool? WasEncrypted { get; set; }
}
