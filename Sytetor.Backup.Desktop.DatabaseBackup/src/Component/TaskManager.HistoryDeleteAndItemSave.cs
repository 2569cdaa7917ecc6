/*
 * Deletes a task's database backup records both locally and in the cloud, and saves a backup item
 * to the cloud and then locally. Deletion runs in a fixed order: backup items, then the backup
 * task, then the scheduled task, and last the cloud task base.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager : TaskManagerBase, ITaskManager
{
    /// <summary>
    /// Does nothing when no task base exists for taskId. Each record is removed locally before its
    /// cloud copy is deleted by CloudId.
    /// </summary>
    public async Task DeleteDatabaseBackupHistoryAsync(long taskId)
    {
        var taskBase = await _taskBaseRepository.GetAsync(taskId);

        if (taskBase is not null)
        {
            var databaseBackupItems = await _databaseBackupItemRepositoryFactory.ScopeAsync(x => x.GetAllAsync(y => y.TaskId == taskId));

            foreach (var databaseBackupItem in databaseBackupItems)
            {
                await _databaseBackupItemRepository.DeleteAsync(databaseBackupItem);
                await _databaseBackupApiClient.DeleteDatabaseBackupItemAsync(databaseBackupItem.CloudId);
            }

            var databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == taskId);

            if (databaseBackupTask is not null)
            {
                await _databaseBackupTaskRepository.DeleteAsync(databaseBackupTask);
                await _databaseBackupApiClient.DeleteDatabaseBackupTaskAsync(databaseBackupTask.CloudId);
            }

            // A failed response throws with its exception, so the cloud task base deletion below
            // is skipped.
            var response = _taskSchedulingService.DeleteScheduledTaskPhysciallyAsync(_taskSchedulingService.Context.MessageFactory.CreateServiceRequest(this, taskBase)).Result;

            if (!response.IsSuccessful)
            {
                throw Context.MessageFactory.CreateComponentException(this, "ScheduledTask not deleted.", response.Exception);
            }

            await _databaseBackupApiClient.DeleteTaskBaseAsync(taskBase.CloudId);
        }
    }

    /// <summary>
    /// Returns true only when the cloud call gave a response and the local update returned
    /// non-null. Cloud errors are logged rather than thrown, so the item is still saved locally.
    /// </summary>
    private async Task<bool> CreateOrUpdateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem)
    {
        DatabaseBackupItemInfo? response = null;

        try
        {
            // A CloudId of 0 means the item is not yet in the cloud. For example, CloudId 0 calls
            // create, while CloudId 42 calls update with a mapped request.
            response = databaseBackupItem.CloudId == 0 ?
                await _databaseBackupApiClient.CreateDatabaseBackupItemAsync(databaseBackupItem) :
                await _databaseBackupApiClient.UpdateDatabaseBackupItemAsync(Context.Mapper.Map<DatabaseBackupItemUpdateReqInfo>(databaseBackupItem));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cloud side update of database backup item history failed!");
        }

        // When the cloud call failed, the existing CloudId is kept.
        databaseBackupItem.CloudId = response?.Id ?? databaseBackupItem.CloudId;

        return await _databaseBackupItemRepository.UpdateAsync(databaseBackupItem) is not null && response is not null;
    }
}
