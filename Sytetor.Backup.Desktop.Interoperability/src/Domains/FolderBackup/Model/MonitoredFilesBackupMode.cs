/*
 * Lists the local backup modes; Default is zero, so an unset field holds it.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public enum MonitoredFilesBackupMode
    {
        Default,
        Periodic,
        Scheduled
    }
}
