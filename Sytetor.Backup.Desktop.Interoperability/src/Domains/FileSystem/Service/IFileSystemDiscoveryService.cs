/*
 * Declares how managed file-system entries are looked up, discovered and written back locally for
 * the file-system domain. A single entry can be fetched by path string, by
 * FileSystemEntryReference or by IFileSystemDiscoveryRequestData, and a list by path array or by
 * request data. Discovery returns FileSystemEntryDescriptor values instead of
 * ManagedFileSystemEntry. All calls are asynchronous and wrapped in IServiceRequest and
 * IServiceResponse.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service
{
    public interface IFileSystemDiscoveryService : IService<IFileSystemContext>
    {
        /// <summary>
        /// The three overloads differ only in payload type, so the caller picks one by the key it
        /// already holds.
        /// </summary>
        Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<string> request);

        Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<FileSystemEntryReference> request);

        Task<IServiceResponse<ManagedFileSystemEntry>> GetFileSystemEntryAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request);

        Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> GetFileSystemEntriesAsync(IServiceRequest<string[]> request);

        Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> GetFileSystemEntriesAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request);

        Task<IServiceResponse<IEnumerable<FileSystemEntryDescriptor>>> DiscoverFileSystemEntriesAsync(IServiceRequest<IFileSystemDiscoveryRequestData> request);

        /// <summary>
        /// The single and batch updates both return the entries in the response, so callers can
        /// read the updated state from the result.
        /// </summary>
        Task<IServiceResponse<ManagedFileSystemEntry>> UpdateLocalFileSystemEntryAsync(IServiceRequest<ManagedFileSystemEntry> request);

        Task<IServiceResponse<IEnumerable<ManagedFileSystemEntry>>> UpdateLocalFileSystemEntriesAsync(IServiceRequest<IEnumerable<ManagedFileSystemEntry>> request);

        /// <summary>
        /// Takes the same reference type as the single-entry lookup and answers with a bool.
        /// </summary>
        Task<IServiceResponse<bool>> HasMonitoredFileSystemEntriesAsync(IServiceRequest<FileSystemEntryReference> request);
    }
}
