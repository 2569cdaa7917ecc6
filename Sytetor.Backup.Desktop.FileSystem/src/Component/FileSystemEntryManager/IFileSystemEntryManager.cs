/*
 * Declares the component that reads index entries for a discovery request, compares on-disk
 * FileSystemInfo items with the index, and writes entries into it. Progress text goes out through
 * OnProgressInform. Two indexing overloads exist: one takes managed entries directly, and the
 * other takes disk items plus a handler that supplies the current index entries.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryManager
{
    /// <summary>
    /// Tells subscribers how far an indexing or inspection pass has come.
    /// </summary>
    public delegate void EntryManagerProgressInformEventHandler(object source, string progressDescription);

    /// <summary>
    /// Reads, inspects and writes the discovery index of file system entries.
    /// </summary>
    public interface IFileSystemEntryManager : IComponent<IFileSystemContext>
    {
        /// <summary>
        /// Declared nullable, so it may have no subscribers.
        /// </summary>
        event EntryManagerProgressInformEventHandler? OnProgressInform;

        /// <summary>
        /// Returns the index entries selected by the request data.
        /// </summary>
        Task<IEnumerable<ManagedFileSystemEntry>> GetFileSystemEntriesAsync(IFileSystemDiscoveryRequestData requestData);

        /// <summary>
        /// The handler that supplies index entries is optional here, and the result may be null.
        /// </summary>
        Task<IEnumerable<FileSystemEntryDescriptor>?> InspectFileSystemEntriesAsync(IEnumerable<System.IO.FileSystemInfo> fileSystemEntries, Func<Task<IEnumerable<ManagedFileSystemEntry>>>? indexInquiryHandler, CancellationToken cancellationToken = default);

        /// <summary>
        /// An optional processor receives indexed entries.
        /// </summary>
        Task<IEnumerable<FileSystemEntryDescriptor>?> IndexFileSystemEntriesAsync(IEnumerable<ManagedFileSystemEntry> fileSystemEntries, Action<IEnumerable<ManagedFileSystemEntry>>? indexedItemProcessor = default, CancellationToken cancellationToken = default);

        /// <summary>
        /// Here the index handler is required, and the extra flag controls whether discovery
        /// results are saved blindly.
        /// </summary>
        Task<IEnumerable<FileSystemEntryDescriptor>?> IndexFileSystemEntriesAsync(IEnumerable<System.IO.FileSystemInfo> fileSystemEntries, Func<Task<IEnumerable<ManagedFileSystemEntry>>> indexInquiryHandler, Action<IEnumerable<ManagedFileSystemEntry>>? itemIndexingProcessor, bool blindSaveDiscoveryResults, CancellationToken cancellationToken = default);
    }
}
