/*
 * Lists databases on a server and creates, updates and reads database backup tasks, with each
 * operation run through ExecuteAsync. Create and update first call CanPerformTaskActivityAsync,
 * then write through _taskManager. They then map the base task id to the database backup task id
 * and return the result of GetDatabaseBackupTaskAsync, so every task method builds its info
 * through the same read path.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class DatabaseBackupService
{
    public Task<IServiceResponse<IEnumerable<DatabaseBackupItemInfo>>> GetDatabaseListAsync(IServiceRequest<DatabaseConnectionInfo> request)
        => ExecuteAsync(request, async () =>
        {
            Logger.LogDebug("Creating database list. Server Address: {ServerAddress}, Username: {UserName}",
                request.Data.ServerAddress, request.Data.UserName);

            var databases = await _databaseConnector.GetDatabaseListAsync(request.Data);

            // Each name from the connector becomes an item holding only DatabaseName; Select is
            // lazy, so the projection runs when the caller enumerates it.
            return databases.Select(dbName => new DatabaseBackupItemInfo() { DatabaseName = dbName });
        });

    #region Task Management
    public Task<IServiceResponse<DatabaseBackupTaskInfo>> CreateDatabaseBackupTaskAsync(IServiceRequest<DatabaseBackupTaskCreateRequestData> request)
        => ExecuteAsync(request, async () =>
        {

            // Both options are false here, and a false result aborts creation with an exception
            // that carries reason.
            if (!await CanPerformTaskActivityAsync(out var reason, allowMultipleTaskActivityRequest: false, anotherActivityCanBeEndedIfConflict: false))
                throw Context.MessageFactory.CreateComponentException(this, $"{reason} Cannot create database backup task.");

            var task = await _taskManager.CreateTaskAsync(request.Data);

            // The Id of the created task identifies the base task, so it is mapped to the database
            // backup task's own id before the task is read back.
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(task.Id);

            // The null-conditional gives null Data if the nested call returns no response.
            return (await GetDatabaseBackupTaskAsync(request.Reuse(databaseBackupTask.Id)))?.Data;
        });

    public Task<IServiceResponse<DatabaseBackupTaskInfo>> UpdateDatabaseBackupTaskAsync(IServiceRequest<DatabaseBackupTaskUpdateRequestData> request)
        => ExecuteAsync(request, async () =>
        {
            if (!await CanPerformTaskActivityAsync(out var reason, allowMultipleTaskActivityRequest: false, anotherActivityCanBeEndedIfConflict: false))
                throw Context.MessageFactory.CreateComponentException(this, $"{reason} Cannot update database backup task.");

            var task = await _taskManager.UpdateTaskAsync(request.Data);

            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskByTaskBaseIdAsync(task.Id);

            return (await GetDatabaseBackupTaskAsync(request.Reuse(databaseBackupTask.Id)))?.Data;
        });

    public Task<IServiceResponse<DatabaseBackupTaskInfo>> GetDatabaseBackupTaskAsync(IServiceRequest<long> request)
        => ExecuteAsync(request, async () =>
        {
            var dataDatabaseBackupTask = await _taskManager.GetTaskAsync(request.Data);

            // The task and its items are both looked up by the same id from request.Data.
            var dataDatabaseBackupTaskItems = await _taskItemManager.GetDatabaseBackupTaskItemsByDatabaseBackupTaskIdAsync(request.Data);

            return CreateDatabaseBackupTaskInfo(dataDatabaseBackupTask, dataDatabaseBackupTaskItems);
        });
    #endregion
}
