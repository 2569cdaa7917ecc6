/*
 * Carries the settings of one file system discovery on top of the shared filter options. They
 * cover how index and physical discovery interact, what gets saved, and how results come back.
 * Most members are read-only, but the index-update switch, profile, result processor and index
 * inquiry handler can be set after creation.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using System.Threading;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

public interface IFileSystemDiscoveryRequestData:IFileSystemEntryFilterOptions
{
    bool VerifyPhysicalPresenceOfIndexDiscoveryResults { get; }
    bool DiscoverPhysicallyIfIndexDiscoveryFails { get; }
    bool IndexPhysicalDiscoveryResults { get; }
    bool UpdateIndexDiscoveryResultsWithPhysicalFileSystemEntries { get; set; }
    ManagedFileSystemEntryProfile ProfileToApplyDiscoveryResult { get; set; }
    Action<IEnumerable<DataAccess.Model.ManagedFileSystemEntry>> DiscoveryResultProcessor { get; set; }
    Func<Task<IEnumerable<DataAccess.Model.ManagedFileSystemEntry>>> IndexInquiryHandler { get; set; }
    bool BlindSaveDiscoveryResults { get; }
    bool ExcludeNonChangedEntriesFromDiscoveryResult { get; }
    IndexAccessType RetrieveDiscoveryResultsAs { get; }
    CancellationToken CancellationToken { get; }
    /// <summary>
    /// Folders that could not be listed during the physical discovery.
    /// </summary>
    System.Collections.Concurrent.ConcurrentBag<string> InaccessibleDirectories { get; }
}
