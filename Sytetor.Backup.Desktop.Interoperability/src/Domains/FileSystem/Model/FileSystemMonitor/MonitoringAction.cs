/*
 * Names the two directions a monitoring request can take: start watching or stop watching.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor
{
    public enum MonitoringAction
    {
        Monitor,
        UnMonitor
    }
}
