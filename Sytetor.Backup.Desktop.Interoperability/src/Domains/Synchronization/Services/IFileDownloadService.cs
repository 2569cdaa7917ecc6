/*
 * Declares a download service over the synchronization context with one call. That call takes a
 * DownloadRequest and returns success as an IServiceResponse of bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;

public interface IFileDownloadService : IService<ISynchronizationServiceContext>, IDisposable
{
    Task<IServiceResponse<bool>> DownloadFileAsync(IServiceRequest<DownloadRequest> request);
}
