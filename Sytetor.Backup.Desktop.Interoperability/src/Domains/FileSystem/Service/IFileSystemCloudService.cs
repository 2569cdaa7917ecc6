/*
 * Declares the cloud-side file operations of the file-system domain, bound to IFileSystemContext
 * through IService. Every method takes an IServiceRequest wrapper and returns a Task of an
 * IServiceResponse. Because of the aliases, File here is the local data-access record and FileInfo
 * is the API-contract file description, not the System.IO types. The methods cover looking up a
 * cloud file, listing its versions, preparing and starting synchronization, starting, cancelling
 * and querying transfers, and deletion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service
{
    public interface IFileSystemCloudService : IService<IFileSystemContext>
    {
        /// <summary>
        /// These two overloads return the same FileInfo and differ only in the key: a local File
        /// record here, a bare long in the next.
        /// </summary>
        Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<File> request);

        Task<IServiceResponse<FileInfo>> GetCloudFileAsync(IServiceRequest<long> request);

        /// <summary>
        /// This method and the next take the same id set and return the same version list, so a
        /// caller can switch between them without changing types.
        /// </summary>
        Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetFileVersionsAsync(IServiceRequest<DomainItemSet<long>> request);

        Task<IServiceResponse<IEnumerable<FileVersionInfo>>> GetDownloadableFileVersionsAsync(IServiceRequest<DomainItemSet<long>> request);

        Task<IServiceResponse<FileVersion>> PrepareFileForSynchronizationAsync(IServiceRequest<File> request);

        Task<IServiceResponse<bool>> StartFileSynchronizationAsync(IServiceRequest<File> request);

        /// <summary>
        /// A transfer is started with file-id and version pairs, but it is cancelled by plain long
        /// ids alone.
        /// </summary>
        Task<IServiceResponse<IEnumerable<FileTransferItem>>> StartFileTransferAsync(IServiceRequest<FileTransferRequest<FileIdVersionPair>> request);

        Task<IServiceResponse<IEnumerable<FileTransferItem>>> CancelFileTransfersAsync(IServiceRequest<FileTransferRequest<long>> request);

        Task<IServiceResponse<IEnumerable<FileTransferItem>>> GetFileTransferStatusAsync(IServiceRequest<FileTransferQuery> request);

        /// <summary>
        /// The File to delete is wrapped in DeleteRequestData rather than passed directly.
        /// </summary>
        Task<IServiceResponse<bool>> DeleteFileAsync(IServiceRequest<DeleteRequestData<File>> request);

    }
}
