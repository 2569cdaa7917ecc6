using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

/// <summary>
/// Shared filter criteria that discovery requests inherit.
/// </summary>
public interface IFileSystemEntryFilterOptions
{
    /// <summary>
    /// FileSystem location to be used in FileSystem Discovery operation.
    /// </summary>
    FileSystemEntryReference Location { get; }

    /// <summary>
    /// Physical or Index.
    /// </summary>
    FileSystemEntryDiscoverySource DiscoverySource { get; }

    /// <summary>
    /// FileSystem Entry Type
    /// <see cref="FileSystemEntryType"/>
    /// </summary>
    FileSystemEntryType EntryType { get; }

    /// <summary>
    /// FileSystem Entry Managed Type
    /// </summary>
    ManagedFileSystemEntryType ManagedEntryType { get; }
    /// <summary>
    /// A FileSystem filter which holds name inclusion-exclusion parameters for items.
    /// </summary>
    INameFilter NameFilter { get; }

    /// <summary>
    /// A FileSystem filter which holds path inclusion-exclusion parameters for items.
    /// </summary>
    IPathFilter PathFilter { get; }

    /// <summary>
    /// A FileSystem filter which holds file-extension inclusion-exclusion parameters for items. 
    /// </summary>
    IExtensionFilter ExtensionFilter { get; }
    /// <summary>
    /// A FileSystem filter which holds size inclusion-exclusion parameters for items.
    /// </summary>
    ISizeFilter SizeFilter { get; }

    /// <summary>
    /// Flags: a value may combine several states.
    /// </summary>
    FileSystemEntryPersistencyStatus PersistencyStatus { get; }

    FileSystemEntryMonitoringStatus MonitoringStatus { get; }

    FileSystemEntrySynchronizationStatus SynchronizationStatus { get; }

    /// <summary>
    /// When false, only the location itself is considered, without its sub-entries.
    /// </summary>
    bool IncludeSubEntries { get; }
}
