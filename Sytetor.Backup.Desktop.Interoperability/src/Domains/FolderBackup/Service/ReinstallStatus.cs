/*
 * Two states a reinstall can report: completed or in progress.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;

public enum ReinstallStatus
{
    Completed,
    InProgress
}
