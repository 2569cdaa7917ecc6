/*
 * Names a stored file, the version number to fetch and an optional destination path for
 * downloading that specific version.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class DownloadVersionRequest
    {
        public File File { get; set; }
        public int VersionNumber { get; set; }
        public string? Destination { get; set; }
    }
}
