/*
 * Declares the service for USN database backups. It lists the databases on the machine; creates,
 * reads, updates, deletes, runs and cancels backup tasks; pages backup items and task history;
 * lists item versions; downloads databases; and lists SQL file items and restores. Each call takes
 * an IServiceRequest, most carrying a typed payload such as a task id, an id list or a request
 * model, and returns an IServiceResponse wrapping the result. GetAllDatabaseListInSystem and
 * GetDownloadStatus are synchronous, and every other member returns a Task. IService binds the
 * service to IDatabaseBackupContext.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.UsnFile;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;

public interface IUsnDatabaseBackupService : IService<IDatabaseBackupContext>
{
    IServiceResponse<IEnumerable<UsnDatabaseData>> GetAllDatabaseListInSystem(IServiceRequest request);

    Task<IServiceResponse<IEnumerable<UsnDbBackupTaskSummary>>> GetUsnDbBackupTaskListAsync(IServiceRequest<bool> request);

    Task<IServiceResponse<DatabaseBackupTaskInfo>> GetUsnDbBackupTaskAsync(IServiceRequest<long> request);

    Task<IServiceResponse<DatabaseBackupTaskInfo>> CreateUsnDbBackupTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request);

    Task<IServiceResponse<DatabaseBackupTaskInfo>> UpdateUsnDbBackupTaskAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request);

    Task<IServiceResponse<bool>> DeleteUsnDbBackupTaskAsync(IServiceRequest<long> request);

    /// <summary>
    /// Batch form of the delete above: it takes a list of task ids in one request and returns a
    /// single bool for the whole list.
    /// </summary>
    Task<IServiceResponse<bool>> DeleteUsnDbBackupTasksAsync(IServiceRequest<List<long>> request);

    /// <summary>
    /// Item lists and task history come back one page at a time as PaginationResponse, shaped by
    /// the request model in the payload.
    /// </summary>
    Task<IServiceResponse<PaginationResponse<DatabaseBackupItemInfo>>> GetUsnDatabaseBackupItemListAsync(IServiceRequest<DatabaseBackupItemRequest> request);

    Task<IServiceResponse<PaginationResponse<DatabaseBackupItemStatusInfo>>> GetUsnDatabaseBackupTaskHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request);

    Task<IServiceResponse<IEnumerable<DatabaseBackupItemStatusInfo>>> GetUsnDatabaseBackupItemsStatusAsync(IServiceRequest<long?> request);

    Task<IServiceResponse<IEnumerable<FileVersion>>> GetUsnDatabaseBackupItemVersionListAsync(IServiceRequest<long> request);

    /// <summary>
    /// Returns only a bool, while GetDownloadStatus reports downloads as UsnDownloadMonitor
    /// entries.
    /// </summary>
    Task<IServiceResponse<bool>> DownloadDatabasesAsync(IServiceRequest<DatabaseBackupDownloadRequestData> request);

    Task<IServiceResponse<PaginationResponse<UsnSqlFileItem>>> GetSqlFileItemsAsync(IServiceRequest<UsnSqlFileFilter> serviceRequest);

    /// <summary>
    /// Run and cancel both take the task id and answer with a bool only.
    /// </summary>
    Task<IServiceResponse<bool>> RunUsnDatabaseBackupTaskAsync(IServiceRequest<long> request);

    Task<IServiceResponse<bool>> CancelUsnDatabaseBackupTaskAsync(IServiceRequest<long> request);

    Task<IServiceResponse<IEnumerable<RestoreOrder>>> GetRestoresAsync(IServiceRequest request);

    IServiceResponse<IEnumerable<UsnDownloadMonitor>> GetDownloadStatus(IServiceRequest request);
}
