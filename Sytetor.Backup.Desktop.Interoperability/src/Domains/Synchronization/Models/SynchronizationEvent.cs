/*
 * Dispatcher event reporting a file, whether its synchronization succeeded, and an operation id.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class SynchronizationEvent : EventBase
    {
        /// <summary>
        /// Through the alias, File is the data-access model and not System.IO.File.
        /// </summary>
        public File File { get; set; }

        public bool IsSucceded { get; set; }

        public string OperationId { get; set; }
    }
}
