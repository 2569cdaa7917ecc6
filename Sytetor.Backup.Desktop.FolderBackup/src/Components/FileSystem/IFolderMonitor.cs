/*
 * Declares per-folder operations to start, stop and query file-system monitoring, each reporting
 * its result synchronously as a bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem
{
    public interface IFolderMonitor
    {
        bool StartMonitoringFolder(Folder folder);
        bool StopMonitoringFolder(Folder folder);

        bool IsMonitoringFolder(Folder folder);
    }
}
