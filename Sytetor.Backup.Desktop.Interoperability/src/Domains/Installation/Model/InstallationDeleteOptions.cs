/*
 * Options for deleting an installation: a reason plus three deletion flags that all default to
 * true, so callers opt out rather than in.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model
{
    public class InstallationDeleteOptions
    {
        public InstallationDeleteReason DeleteReason { get; set; }

        public bool DeleteDatabaseBackupTasks { get; set; } = true;

        public bool DeleteMonitoredFolders { get; set; } = true;

        public bool DeleteCloudToken { get; set; } = true;
    }
}
