/*
 * Request to synchronise, with an optional MonitoredFolderId and Reason and a flag asking to
 * cancel the current sync.
 */
using System.Collections.Concurrent;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class SynchronizationRequest
	{
		public long? MonitoredFolderId { get; set; }

		public SyncReason? Reason { get; set; }

        public bool CancelCurrentSync { get; set; }
    }
}
