/*
 * Declares the data access service: ensuring the database, locking and unlocking its files,
 * committing journal changes, and restoring data from a file named by the string payload. Each
 * call returns a bool service response.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service
{
    public interface IDataAccessService
        : IService<IDataAccessContext>
    {
        Task<IServiceResponse<bool>> EnsureDatabaseAsync(IServiceRequest request);

        Task<IServiceResponse<bool>> LockDatabaseFilesAsync(IServiceRequest request);

        Task<IServiceResponse<bool>> UnlockDatabaseFilesAsync(IServiceRequest request);

        Task<IServiceResponse<bool>> CommitJournalChangesAsync(IServiceRequest request);

        Task<IServiceResponse<bool>> RestoreDataFromFileAsync(IServiceRequest<string> request);
    }
}
