/*
 * Declares an upload service over the synchronization context. It reports the
 * SynchronizationStatus for a long key, lists SynchronizationInfo entries and cancels one upload
 * by a long key. It also clears upload tasks and starts upload recovery, and each of these
 * commands returns an IServiceResponse of bool.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;

public interface IFileUploadService : IService<ISynchronizationServiceContext>, IDisposable
{
    Task<IServiceResponse<SynchronizationStatus>> GetSynchronizationStatusAsync(IServiceRequest<long> request);
    Task<IServiceResponse<IEnumerable<SynchronizationInfo>>> GetSynchronizationListAsync();
    Task<IServiceResponse<bool>> CancelUploadAsync(IServiceRequest<long> request);
    Task<IServiceResponse<bool>> ClearUploadTasksAsync(IServiceRequest request);
    Task<IServiceResponse<bool>> StartUploadRecoveryAsync(IServiceRequest request);
}
