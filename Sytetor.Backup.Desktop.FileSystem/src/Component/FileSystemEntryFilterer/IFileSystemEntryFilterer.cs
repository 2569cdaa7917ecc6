/*
 * Declares the filtering step over a query of managed entries, generic in the entry type so that a
 * query of any derived entry type can be passed.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer
{
    /// <summary>
    /// Narrows managed file system entries of the discovery index by filter options.
    /// </summary>
    public interface IFileSystemEntryFilterer : IComponent<IFileSystemContext>
    {
        /// <summary>
        /// The input is a query rather than a list, and the result is widened to
        /// ManagedFileSystemEntry whatever TManagedFileSystemEntry is.
        /// </summary>
        Task<IEnumerable<ManagedFileSystemEntry>> FilterFileSystemEntriesAsync<TManagedFileSystemEntry>(IQueryable<TManagedFileSystemEntry> fileSystemEntries, IFileSystemEntryFilterOptions options) where TManagedFileSystemEntry : ManagedFileSystemEntry;
    }
}
