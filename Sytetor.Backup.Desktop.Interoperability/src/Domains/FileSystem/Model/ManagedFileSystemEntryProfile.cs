/*
 * Status profile applied to managed filesystem entries, with optional parent and monitored-folder
 * ids. A new instance defaults to not monitored, local only and unsynchronised, so callers set
 * only what differs.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    using ManagedFileSystemEntry;

    public class ManagedFileSystemEntryProfile
	{
		public long? ParentId { get; set; }

		public long? MonitoredFolderId { get; set; }

		public ManagedFileSystemEntryMonitoringStatus MonitoringStatus { get; set; } = ManagedFileSystemEntryMonitoringStatus.NotMonitored;

		public ManagedFileSystemEntryPersistencyStatus PersistencyStatus { get; set; } = ManagedFileSystemEntryPersistencyStatus.LocalOnly;

		public ManagedFileSystemEntrySynchronizationStatus SynchronizationStatus { get; set; } = ManagedFileSystemEntrySynchronizationStatus.UnSynched;
    }
}
