/*
 * Event payload reporting the outcome of one file download: the file, where it was written, the
 * operation id, and whether it succeeded.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class DownloadEvent: EventBase
    {
        public string? OperationId { get; set; }
        public string? Destination { get; set; }
        public bool IsSucceded { get; set; }
        public File File { get; set; }
    }
}
