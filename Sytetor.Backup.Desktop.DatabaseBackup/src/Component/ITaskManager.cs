/*
 * Declares the database backup task component bound to IDatabaseBackupContext. It creates, updates
 * and deletes tasks and manages the per-database backup items of a task. It also records backup
 * history and queries items and history locally or from the cloud, with paged variants for the
 * larger queries. Tasks are addressed both by their own id and by the id of their TaskBase record.
 * Items are addressed by their own id, by task id plus database name, by backup file id or by
 * cloud id.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using DatabaseBackupItem =
    Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupItem;
using DatabaseBackupTask =
    Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DatabaseBackupTask;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;
using DbBackupHistory =
    Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.DbBackupHistory;
using TaskBase = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.TaskBase;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public interface ITaskManager : IComponent<IDatabaseBackupContext>
{
    Task<IEnumerable<TaskBase>> GetTaskListAsync();
    Task<TaskBase> CreateTaskAsync(DatabaseBackupTaskCreateRequestData taskData);
    Task<TaskBase> UpdateTaskAsync(DatabaseBackupTaskUpdateRequestData taskData);
    
    /// <summary>
    /// This overload takes no name list, while the next one receives the selected database names
    /// explicitly; both take an ActivityCharacteristics value describing the source of the update.
    /// </summary>
    Task<bool> UpdateDatabaseBackupItemListAsync(long databaseBackupTaskId, ActivityCharacteristics updateSource);
    
    Task<bool> UpdateDatabaseBackupItemListAsync(long databaseBackupTaskId, List<string> selectedDatabaseNames, ActivityCharacteristics updateSource);
    
    /// <summary>
    /// Deletes a task.
    /// </summary>
    /// <param name="databaseBackupTaskId">Record number of the task to delete</param>
    /// <returns>True if deleted</returns>
    Task<bool> DeleteTaskAsync(long databaseBackupTaskId);
    /// <summary>
    /// Bulk counterpart of DeleteTaskAsync, taking a list of task record numbers and returning a
    /// single bool for the whole call.
    /// </summary>
    Task<bool> DeleteTasksAsync(List<long> databaseBackupTaskIds);
    
    /// <summary>
    /// Both history-creation members below take the same request type; at this level they differ
    /// only by name.
    /// </summary>
    Task<bool> CreateDatabaseBackupHistoryFromLocallyAsync(DatabaseBackupItemHistoryCreateRequestData databaseBackupItemHistoryCreateRequestData);
    Task<bool> CreateDatabaseBackupItemHistoryAsync(DatabaseBackupItemHistoryCreateRequestData databaseBackupItemHistoryCreateRequestData);
    /// <summary>
    /// Gets list of database backup tasks.
    /// </summary>
    /// <param name="isDeleted">Brings also deleted tasks if isDeleted is true</param>
    Task<IEnumerable<DatabaseBackupTask>> GetDatabaseBackupTaskListAsync(bool isDeleted = false);
    /// <summary>
    /// Gets list of database backup tasks.
    /// </summary>
    /// <param name="isDeleted">Brings also deleted tasks if isDeleted is true</param>
    Task<IEnumerable<DatabaseBackupTask>> GetDatabaseBackupTasksAsync(bool isDeleted = false);
    /// <summary>
    /// Looks up a task by the backup task's own id, while the next member looks it up by the id of
    /// its TaskBase record.
    /// </summary>
    Task<DatabaseBackupTask> GetDatabaseBackupTaskAsync(long id);
    Task<DatabaseBackupTask> GetDatabaseBackupTaskByTaskBaseIdAsync(long taskBaseId);
    
    Task<IEnumerable<DatabaseBackupTask>> GetCurrentRunningDatabaseBackupTasksAsync();
    Task<DatabaseBackupItem> GetDatabaseBackupItemAsync(long databaseBackupItemId);
    /// <summary>
    /// Finds an item within one task by its database name, the same name that task item lists are
    /// built from.
    /// </summary>
    Task<DatabaseBackupItem> GetDatabaseBackupItemAsync(long databaseBackupTaskId, string dataDatabaseName);
    Task<DatabaseBackupItem> GetDatabaseBackupItemByBackupFileIdAsync(long backupFileId);
    Task<DatabaseBackupItem> GetDatabaseBackupItemByCloudIdAsync(long databaseBackupItemCloudId);
    /// <summary>
    /// The task id is nullable here and in the history queries below; the signature leaves open how
    /// null is treated.
    /// </summary>
    Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupItemsAsync(long? databaseBackupTaskId);
    Task<DatabaseBackupItemInfo> GetDatabaseBackupItemFromCloudAsync(long databaseBackupItemCloudId);
    /// <summary>
    /// Local and cloud item queries share the DatabaseBackupItemRequest type and both return a
    /// paginated response of DatabaseBackupItemInfo.
    /// </summary>
    Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsAsync(DatabaseBackupItemRequest request);
    Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsFromCloudAsync(DatabaseBackupItemRequest databaseBackupItemRequest);
    Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemsHistoryAsync(long? databaseBackupTaskId);
    /// <summary>
    /// Paged form of the history query above, taking an explicit PaginationRequest.
    /// </summary>
    Task<PaginationResponse<DbBackupHistory>> GetDatabaseBackupItemsHistoryAsync(long? databaseBackupTaskId, PaginationRequest paginationRequest);
    Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemHistoryAsync(long? databaseBackupItemId);
    Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupItemsByCloudFileId(long cloudFileId);
    
    Task<bool> UpdateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem);
    Task<bool> UpdateDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems);
    /// <summary>
    /// Two flags select the kind of write: isStatusUpdate marks a status-only change, and
    /// alsoUpdateTaskBase requests that the linked TaskBase record be written too.
    /// </summary>
    Task<bool> UpdateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask, bool isStatusUpdate,
        bool alsoUpdateTaskBase);
    Task<bool> PrepareDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems);
    /// <summary>
    /// Checks the overall status of one backup task, identified by its id, and returns a bool.
    /// </summary>
    Task<bool> CheckOverallTaskStatusAsync(long databaseBackupTaskId);

    /// <summary>
    /// The only synchronous member; it is keyed by a TaskBase id rather than by a backup task id.
    /// </summary>
    public bool IsTaskChanging(long taskBaseId);
    /// <summary>
    /// Returns a plain Task with no result value, so callers get no success flag.
    /// </summary>
    Task ClearOutdatedHistory();
}
