/*
 * Mutable options bag for a filesystem discovery request. It implements both the discovery-request
 * and entry-filter interfaces, so one object carries the location, the entry filters, the choice
 * between index-based and physical discovery, and callbacks for handling results. Callers set its
 * properties before passing it on; InaccessibleDirectories is the only member the class creates
 * itself.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

using System;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
	public class FileSystemDiscoveryRequestData : IFileSystemDiscoveryRequestData, IFileSystemEntryFilterOptions
	{
        public FileSystemEntryReference Location { get; set; }

		public FileSystemEntryType EntryType { get; set; }

        public ManagedFileSystemEntryType ManagedEntryType { get; set; }

        public FileSystemEntryMonitoringStatus MonitoringStatus { get; set; }

		public FileSystemEntryPersistencyStatus PersistencyStatus { get; set; }

        public FileSystemEntrySynchronizationStatus SynchronizationStatus { get; set; }

        public INameFilter NameFilter { get; set; }

		public IPathFilter PathFilter { get; set; }

		public IExtensionFilter ExtensionFilter { get; set; }

		public ISizeFilter SizeFilter { get; set; }

		public bool IncludeSubEntries { get; set; }

        public FileSystemEntryDiscoverySource DiscoverySource { get; set; }

        public bool VerifyPhysicalPresenceOfIndexDiscoveryResults { get; set; }

        public bool DiscoverPhysicallyIfIndexDiscoveryFails { get; set; }

        public bool IndexPhysicalDiscoveryResults { get; set; }

        public bool UpdateIndexDiscoveryResultsWithPhysicalFileSystemEntries { get; set; }

        /// <summary>
        /// Nullable, so a request can carry no profile at all. A ManagedFileSystemEntryProfile,
        /// when created, supplies its own status defaults.
        /// </summary>
        public ManagedFileSystemEntryProfile? ProfileToApplyDiscoveryResult
        {
			get;
			set;
		}

		public Action<IEnumerable<DataAccess.Model.ManagedFileSystemEntry>> DiscoveryResultProcessor
		{
			get;
			set;
		}

		public Func<Task<IEnumerable<DataAccess.Model.ManagedFileSystemEntry>>> IndexInquiryHandler
		{
			get;
			set;
		}

		public bool BlindSaveDiscoveryResults
		{
			get;
			set;
		}

		public bool ExcludeNonChangedEntriesFromDiscoveryResult
		{
			get;
			set;
		}

		public IndexAccessType RetrieveDiscoveryResultsAs
		{
			get;
			set;
		}

		public CancellationToken CancellationToken
		{
			get;
			set;
		}

		/// <summary>
		/// Created once and read-only, so the same ConcurrentBag collects directory paths for the
		/// whole life of the request. The concurrent type lets several threads add to it at once.
		/// </summary>
		public System.Collections.Concurrent.ConcurrentBag<string> InaccessibleDirectories { get; } = new();
	}
}
