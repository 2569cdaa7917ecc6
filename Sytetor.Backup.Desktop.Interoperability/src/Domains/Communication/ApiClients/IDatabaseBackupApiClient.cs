/*
 * Declares the cloud client for database backup task bases, tasks, items, item history and SQL
 * file versions. Reads take cloud ids, creates and updates take local data access models, and the
 * calls return API contract info types. Deletes return a bool. Unlike most clients in this
 * namespace, it extends neither IServiceClient nor IComponent. The using aliases make File,
 * DatabaseBackupItemInfo and DatabaseBackupTaskInfo resolve to the named namespaces, whatever the
 * other imports contain.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Common.Pagination;
    using DatabaseBackup.Models;
    using Model;
    using Model.ApiContract.DatabaseBackup;
    using Model.ApiContract.File;
    using Model.ApiContract.ScheduledTask;
    using File = DataAccess.Model.File;
    using DatabaseBackupItemInfo = Model.ApiContract.DatabaseBackup.DatabaseBackupItemInfo;
    using DatabaseBackupTaskInfo = Model.ApiContract.DatabaseBackup.DatabaseBackupTaskInfo;

    public interface IDatabaseBackupApiClient
    {
        Task<IEnumerable<DatabaseBackupTaskInfo>> GetDatabaseBackupTasksAsync();
        Task<DatabaseBackupTaskInfo> GetDatabaseBackupTaskAsync(long cloudId);
        /// <summary>
        /// This is the only paged call here: the request selects the items and the response wraps
        /// them in a PaginationResponse.
        /// </summary>
        Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsAsync(DatabaseBackupItemRequest databaseBackupItemRequest);
        Task<DatabaseBackupItemInfo> GetDatabaseBackupItemAsync(long cloudId);

        Task<DatabaseBackupItemHistoryInfo> GetDatabaseBackupItemHistoryAsync(
            long databaseBackupItemHistoryCloudId);

        /// <summary>
        /// Without an argument it returns history across items; the overload below narrows it to
        /// one item's cloud id.
        /// </summary>
        Task<IEnumerable<DatabaseBackupItemHistoryInfo>> GetDatabaseBackupItemsHistoryAsync();

        Task<IEnumerable<DatabaseBackupItemHistoryInfo>> GetDatabaseBackupItemsHistoryAsync(
            long databaseBackupItemCloudId);

        Task<IEnumerable<TaskBaseInfo>> GetTaskBasesAsync();
        Task<TaskBaseInfo> GetTaskBaseAsync(long taskBaseCloudId);

        Task<TaskBaseInfo> CreateTaskBaseAsync(TaskBase taskBase);
        Task<TaskBaseInfo> UpdateTaskBaseAsync(TaskBase taskBase);
        
        Task<DatabaseBackupTaskInfo> CreateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask);
        Task<DatabaseBackupTaskInfo> UpdateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask);
        Task<DatabaseBackupItemInfo> CreateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem);
        /// <summary>
        /// The single update takes a DatabaseBackupItemUpdateReqInfo contract, while the bulk
        /// update below takes DatabaseBackupItem models.
        /// </summary>
        Task<DatabaseBackupItemInfo> UpdateDatabaseBackupItemAsync(DatabaseBackupItemUpdateReqInfo databaseBackupItemUpdateRequest);
        Task<IEnumerable<DatabaseBackupItemInfo>> CreateDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems);
        Task<IEnumerable<DatabaseBackupItemInfo>> UpdateDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems);
        /// <summary>
        /// Takes the owning task's cloud id and reports only whether preparation succeeded.
        /// </summary>
        Task<bool> PrepareDatabaseBackupItemsAsync(long dbBackupTaskCloudId);
        
        Task<DatabaseBackupItemHistoryInfo> CreateDatabaseBackupItemHistoryAsync(DbBackupHistory dbBackupHistory);

        Task<bool> DeleteDatabaseBackupItemHistoryAsync(long databaseBackupItemHistoryCloudId);

        Task<bool> DeleteDatabaseBackupItemAsync(long databaseBackupItemCloudId);

        Task<bool> DeleteDatabaseBackupTaskAsync(long databaseBackupTaskCloudId);

        Task<bool> DeleteTaskBaseAsync(long taskBaseCloudId);

        /// <summary>
        /// Bulk delete takes either one task base cloud id or a list of ids.
        /// </summary>
        Task<bool> DeleteBulkTaskAsync(long taskBaseCloudId);
        Task<bool> DeleteBulkTaskAsync(List<long> ids);

        /// <summary>
        /// Create and update both take a File together with the same
        /// DatabaseBackupFileVersionCreateRequest type.
        /// </summary>
        Task<FileVersionInfo> CreateSqlFileVersionAsync(File file,
            DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest);

        Task<FileVersionInfo> UpdateSqlFileVersionAsync(File file,
            DatabaseBackupFileVersionCreateRequest databaseBackupFileVersionCreateRequest);
    }
}
