/*
 * Builds the database backup domain's objects from raw values: connection info, tasks with their
 * schedules and parameters, backup tasks and items, history records and history-create request
 * data, backup files, paged responses and a task execution context. Nested objects are passed in
 * already built, so callers create schedules, parameters, lookups and tasks before the task or
 * item that holds them.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory
{
    public interface IDatabaseBackupObjectFactory
        : IObjectFactory
    {
        DatabaseConnectionInfo CreateDatabaseConnectionInfo(DatabaseServerType databaseServerType, string? serverAddress, string? userName, string? password, string? databaseFilePath);

        TaskParameter CreateTaskParameter(long taskParameterId, long taskId, string? parameterName, string? parameterDataType, string? parameterValue);

        /// <summary>
        /// Takes int ids, while CreateTaskParameter uses long ids and CreateTask takes an int task
        /// id with a long schedule id, so convert with care.
        /// </summary>
        TaskSchedule CreateTaskSchedule(int taskScheduleId, int taskId, DateTime? lastExecutionTime, DateTime? nextExecutionTime, string? cronString);

        /// <summary>
        /// Unlike the other lookup arguments, taskBaseStatusType is non-nullable.
        /// </summary>
        TaskBase CreateTask(int taskId, string? taskName, string? taskDescription, long taskTypeId, Lookup? taskType, long taskScheduleId, TaskSchedule? taskSchedule, bool isEnabled, List<TaskParameter>? taskParameters, Lookup taskBaseStatusType);

        DatabaseBackupTask CreateDatabaseBackupTask(long taskId, TaskBase? task, long serverTypeId, Lookup? serverType, string? serverAddress,
            string? userName, string? password, string? databaseFilePath, bool backupNewDatabases, string? backupTempDirectory, long databaseBackupStatusTypeId,
            Lookup databaseBackupStatusType, string? completedAndTotal);

        DatabaseBackupItem CreateDatabaseBackupItem(long databaseBackupItemId, long databaseBackupTaskId, DatabaseBackupTask? databaseBackupTask,
            File? backupFile, string? databaseName, DateTime? lastExecutionTime, bool isBackupEnabled,
            string? lastErrorMessage, long statusTypeId, Lookup? statusType, DateTime statusDate, string? originalPath);

        /// <summary>
        /// Takes the built item object, whereas the request-data method below takes only the item
        /// id and a message.
        /// </summary>
        DbBackupHistory CreateDatabaseBackupHistory(DatabaseBackupItem databaseBackupItem, DateTime startTime, long durationInSeconds, long length,
            string? description, Lookup? statusType, double progress, Lookup? rowStatusType);

        DatabaseBackupItemHistoryCreateRequestData CreateDatabaseBackupItemHistoryCreateRequestData(long databaseBackupItemId, DateTime startTime, long durationInSeconds, long length, double progress,
            Lookup? statusType, string? message);

        File CreateBackupFileAsync(string path);

        PaginationResponse<DatabaseBackupItemInfo> CreateDbBackupItemPageResponse(IEnumerable<DatabaseBackupItemInfo> databaseBackupItemInfos, PaginationInformation paginationInformation);

        PaginationResponse<DbBackupHistory> CreateDbBackupHistoryPageResponse(IEnumerable<DbBackupHistory> dbBackupHistories, PaginationInformation paginationInformation);

        /// <summary>
        /// params lets callers pass any number of controller tokens, including none.
        /// </summary>
        DatabaseBackupTaskExecutionContext CreateDatabaseBackupTaskExecutionContext(DatabaseBackupTask databaseBackupTask, params CancellationToken[] controllerTokens);
    }
}
