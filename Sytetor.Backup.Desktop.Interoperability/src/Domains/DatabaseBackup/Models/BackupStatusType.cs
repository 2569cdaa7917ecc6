/*
 * Backup status choices, with All at 0 besides Enabled and Disabled.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum BackupStatusType
    {
        All = 0,
        Enabled = 1,
        Disabled = 2
    }
}
