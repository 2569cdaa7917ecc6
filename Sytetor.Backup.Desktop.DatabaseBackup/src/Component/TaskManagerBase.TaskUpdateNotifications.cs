/*
 * Pushes status changes for database backup items and tasks to the remote API, then saves them
 * through the local repositories. The item method sends the whole batch and saves it locally even
 * when the API call throws, since that exception is only logged. It reports success only when the
 * API returned at least one item. The task method can send the task status, save it locally and
 * send its plan task base, depending on two flags. It turns any exception into a false result.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
{
    /// <summary>
    /// Notify database backup items status updates in async.
    /// </summary>
    protected async Task<bool> NotifyDatabaseBackupCommandStatusUpdatesAsync(
       IEnumerable<DatabaseBackupItem> databaseBackupItems)
    {
        var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();
        var dbbir = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

        IEnumerable<DatabaseBackupItemInfo>? result = default;
        // The input is copied into an array once, so the API call and the local save see the same
        // items. A null input becomes an empty batch.
        databaseBackupItems = databaseBackupItems?.ToArray() ?? Array.Empty<DatabaseBackupItem>();
        try
        {
            result = await databaseBackupApiClient.UpdateDatabaseBackupItemsAsync(databaseBackupItems);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Database backup items update failed!");
        }

        foreach (var item in databaseBackupItems)
        {
            // These references are cleared only after the API call has used the items, so the
            // repository update below gets them without their related task, file and status
            // objects.
            item.DatabaseBackupTask = default;
            item.BackupFile = default;
            item.StatusType = default;
        }

        await dbbir.UpdateRangeAsync(databaseBackupItems);

        // Gives false when the API call failed (result stays null) or returned an empty
        // collection.
        return result?.Any() ?? false;
    }

    /// <summary>
    /// Returns 'true' if succeded; otherwise returns 'false'
    /// </summary>
    protected async Task<bool> UpdateDatabaseBackupTaskAsync(
        DatabaseBackupTask databaseBackupTask,
       bool isStatusUpdate, bool alsoUpdateTaskBase)
    {
        try
        {
            var dbbtr = TaskLifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();
            var databaseBackupApiClient = TaskLifetimeScope.Resolve<IDatabaseBackupApiClient>();

            // When this flag is false, the task itself is neither sent nor saved locally.
            if (isStatusUpdate)
            {
                var databaseBackupTaskInfo
                    = Mapper.Map<DatabaseBackupTaskInfo>(databaseBackupTask);
                var resultDatabaseBackupTask = await databaseBackupApiClient
                    .UpdateBackupTaskStatusAsync(databaseBackupTaskInfo);

                // Runs only if the API call above did not throw, so a remote failure skips the
                // local save.
                await dbbtr.UpdateAsync(databaseBackupTask);
                Logger.LogInformation("Scheduled database backup task ({type}){name} {state} was updated...", 
                    nameof(DatabaseBackupTask),
                    databaseBackupTask.Name,
                    databaseBackupTask.StatusType.Name);
            }

            // The task base is only sent to the API here; nothing saves it locally.
            if (alsoUpdateTaskBase && databaseBackupTask.TaskBase is not null)
            {
                var taskBase = databaseBackupTask.TaskBase;
                var taskBaseInfo = Mapper.Map<TaskBaseInfo>(taskBase);
                _ = await databaseBackupApiClient
                    .UpdateBackupTaskBaseAsync(taskBaseInfo);
                
                Logger.LogInformation("... also plan task ({type}){name} {state} was updated...", 
                    nameof(TaskBase),
                    taskBase.Name,
                    taskBase.StatusType.Name);
            }

            // Also returns true when both flags are false and nothing was done.
            return true;
        }
        catch (Exception e)
        {
            // Covers failures from the API and from the repository alike.
            Logger.LogError(e, "Updates failed for database backup {dbName}", databaseBackupTask.Name);
            return false;
        }
    }
}
