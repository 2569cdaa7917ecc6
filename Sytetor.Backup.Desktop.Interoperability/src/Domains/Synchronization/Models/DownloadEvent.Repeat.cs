/*
 * Event carrying a download's operation id, destination, IsSucceded flag and file record; the
 * inherited Clone copies these memberwise, so the copy shares the same File reference.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class DownloadEvent : EventBase
    {
        public string OperationId { get; set; }
        public string Destination { get; set; }
        public bool IsSucceded
        {
            get; set;
        }

        public Interoperability.Domains.DataAccess.Model.File File { get; set; }
    }
}
