/*
 * Dispatcher event carrying a file, a flag for creating a new cloud version and a retry count, and
 * VersionReadyEvent extends it.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class GetVersionReadyEvent : EventBase
    {
        /// <summary>
        /// Through the alias, File is the data-access model and not System.IO.File.
        /// </summary>
        public File File { get; set; }
        public bool CreateNewCloudVersion { get; set; }
        public int NumberOfRetries { get; set; }
    }
}
