/*
 * Pairs a file record and one of its version numbers with a destination path.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class DownloadVersionRequest
    {
        public Interoperability.Domains.DataAccess.Model.File File { get; set; }
        public int VersionNumber { get; set; }
        public string Destination { get; set; }
    }
}
