/*
 * Queue entry pairing an UploadTask with the events behind it, a task status and its own
 * cancellation source.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;


namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models
{
    public class SynchronizationQueueItem
    {
        public UploadTask UploadTask { get; set; }
        /// <summary>
        /// SyncReason is annotated nullable, and SyncSource is a VersionReadyEvent, a subclass of
        /// that same event type.
        /// </summary>
        public GetVersionReadyEvent? SyncReason { get; set; }
        public VersionReadyEvent SyncSource { get; set; }
        public System.Threading.Tasks.TaskStatus Status { get; set; }
        public System.Threading.CancellationTokenSource Cancellation { get; set; }
    }
}
