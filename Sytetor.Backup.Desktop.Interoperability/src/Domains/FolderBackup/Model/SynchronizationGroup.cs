/*
 * Groups a folder sync input with the ids of its sync events and a flag recording whether every
 * upload succeeded.
 */
using System.Collections.Concurrent;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class SynchronizationGroup
    {
        public FolderSyncInputV2 FolderSyncInput { get; set; }

        public HashSet<Guid> SyncEvents { get; set; }

        public bool AllUploadsSucceeded { get; set; }
    }
}
