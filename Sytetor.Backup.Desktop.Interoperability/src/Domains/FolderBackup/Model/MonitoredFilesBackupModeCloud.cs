/*
 * Shares integer values with the local mode list, but Scheduler replaces Scheduled, so converting
 * by name fails there.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public enum MonitoredFilesBackupModeCloud
    {
        Default,
        Periodic,
        Scheduler
    }
}
