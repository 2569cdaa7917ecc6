/*
 * Declares the database backup service: testing connections and listing databases; creating,
 * updating, reading, deleting, running and cancelling backup tasks; reporting item status, history
 * and versions; and downloading backed-up databases. Each call is asynchronous and wraps its
 * result in a service response. Item lists and task history come back as PaginationResponse pages.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service
{
    public interface IDatabaseBackupService
        : IService<IDatabaseBackupContext>
    {
        Task<IServiceResponse<bool>> StartEventAsync(IServiceRequest request);

        Task<IServiceResponse<bool>> TestDatabaseConnectionAsync(IServiceRequest<DatabaseConnectionInfo> request);

        Task<IServiceResponse<IEnumerable<DatabaseBackupItemInfo>>> ReadDatabaseListAsync(IServiceRequest<DatabaseConnectionInfo> request);

        Task<IServiceResponse<DatabaseBackupTaskInfo>> CreateDatabaseBackupTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request);

        Task<IServiceResponse<DatabaseBackupTaskInfo>> UpdateDatabaseBackupTaskAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request);

        Task<IServiceResponse<DatabaseBackupTaskInfo>> GetDatabaseBackupTaskAsync(IServiceRequest<long> request);

        /// <summary>
        /// Shares its name with the request-only overload below; the bool payload selects this one,
        /// which returns summaries rather than full tasks.
        /// </summary>
        Task<IServiceResponse<IEnumerable<DatabaseBackupTaskSummaryInfo>>> GetDatabaseBackupTaskListAsync(IServiceRequest<bool> request);

        /// <summary>
        /// Has the same request and result types as the bool overload of
        /// GetDatabaseBackupTaskListAsync, so callers tell them apart by name alone.
        /// </summary>
        Task<IServiceResponse<IEnumerable<DatabaseBackupTaskSummaryInfo>>> GetDatabaseBackupTasksAsync(IServiceRequest<bool> request);

        /// <summary>
        /// Returns full DatabaseBackupTask objects; the plain request is what selects this
        /// overload.
        /// </summary>
        Task<IServiceResponse<IEnumerable<DatabaseBackupTask>>> GetDatabaseBackupTaskListAsync(IServiceRequest request);

        /// <summary>
        /// The payload is a nullable long, so a request may carry no value.
        /// </summary>
        Task<IServiceResponse<IEnumerable<DatabaseBackupItemStatusInfo>>> GetDatabaseBackupItemsStatusAsync(IServiceRequest<long?> request);

        Task<IServiceResponse<PaginationResponse<DatabaseBackupItemStatusInfo>>> GetDatabaseBackupTaskHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request);

        Task<IServiceResponse<PaginationResponse<DatabaseBackupItemInfo>>> GetDatabaseBackupItemListAsync(IServiceRequest<DatabaseBackupItemRequest> request);

        /// <summary>
        /// Mirrors GetDatabaseBackupItemListAsync in request and page type; the two differ only by
        /// name, and this one is marked as reading from the cloud.
        /// </summary>
        Task<IServiceResponse<PaginationResponse<DatabaseBackupItemInfo>>> GetDatabaseBackupItemListFromCloudAsync(IServiceRequest<DatabaseBackupItemRequest> request);

        Task<IServiceResponse<IEnumerable<FileVersion>>> GetDatabaseBackupItemVersionListAsync(IServiceRequest<long> request);

        Task<IServiceResponse<bool>> DeleteDatabaseBackupTaskAsync(IServiceRequest<long> request);

        Task<IServiceResponse<IEnumerable<DatabaseBackupTask>>> GetRunningDatabaseBackupTasksAsync(IServiceRequest request);

        /// <summary>
        /// Run and cancel both identify the task by a long payload.
        /// </summary>
        Task<IServiceResponse<bool>> RunDatabaseBackupTaskAsync(IServiceRequest<long> request);

        Task<IServiceResponse<bool>> CancelDatabaseBackupTaskAsync(IServiceRequest<long> request);

        Task<IServiceResponse<bool>> DownloadDatabasesAsync(IServiceRequest<DatabaseBackupDownloadRequestData> request);

        /// <summary>
        /// Cancellation takes download item infos, while the download list reports
        /// DataTransferStatus entries that wrap item info.
        /// </summary>
        Task<IServiceResponse<bool>> CancelDatabaseDownloadsAsync(IServiceRequest<IEnumerable<DatabaseBackupDownloadItemInfo>> request);

        Task<IServiceResponse<IEnumerable<DataTransferStatus<DatabaseBackupItemInfo>>>> GetDatabaseDownloadListAsync(IServiceRequest request);
    }
}
