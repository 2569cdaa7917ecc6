/*
 * Contract for the version management service: starting and stopping it, creating single or
 * deferred versions from files, and queuing, cancelling and tracking version downloads.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service
{
    /// <summary>
    /// NotInQueue is the first member, so it is also the default(DownloadStatus) value, and no
    /// member stands for a finished download.
    /// </summary>
    public enum DownloadStatus
    {
        NotInQueue,
        Cancelled,
        Pending,
        Downloading,
    }

    public interface IVersionManagementService : IService<IVersionManagementContext>
    {
        /// <summary>
        /// Start and stop answer with a plain bool, not with an IServiceResponse like the other
        /// operations.
        /// </summary>
        Task<bool> StartAsync();
        Task<bool> StopAsync();
        Task<IServiceResponse<VersionInfo>> CreateVersionAsync(IServiceRequest<File> serviceRequest, CancellationToken ct = default);
        /// <summary>
        /// Takes several files at once and returns an IDeferredVersionTask, which
        /// GetDeferredVersionTaskAsync can fetch again by a long key.
        /// </summary>
        Task<IServiceResponse<IDeferredVersionTask>> CreateDeferredVersionTaskAsync(IServiceRequest<IEnumerable<File>> serviceRequest, CancellationToken ct = default);
        Task<IServiceResponse<IDeferredVersionTask>> GetDeferredVersionTaskAsync(IServiceRequest<long> serviceRequest);
        Task<IServiceResponse<bool>> DownloadVersionAsync(IServiceRequest<DownloadVersionRequest> serviceRequest);
        /// <summary>
        /// Cancelling and querying use a long key rather than the DownloadVersionRequest that
        /// started the download.
        /// </summary>
        Task<IServiceResponse<bool>> CancelDownloadAsync(IServiceRequest<long> request);
        Task<IServiceResponse<DownloadStatus>> QueryDownloadStatus(IServiceRequest<long> request);
        /// <summary>
        /// The status with the bytes written so far, by the same key as QueryDownloadStatus.
        /// </summary>
        Task<IServiceResponse<DownloadProgressInfo>> QueryDownloadProgress(IServiceRequest<long> request);
    }
}
