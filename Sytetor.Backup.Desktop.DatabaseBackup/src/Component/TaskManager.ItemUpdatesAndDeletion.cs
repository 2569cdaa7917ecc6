/*
 * Keeps database backup items in step between the local repository and the cloud API, and tears
 * down a task's records. Item updates call the cloud first and log any failure, then always save
 * locally, so local state is kept even when the cloud is unreachable. Preparation asks the cloud
 * once for the owning task and then marks each item active. A bulk helper marks items and their
 * history rows deleted with raw SQL. RollBackDb removes a task's items, backup task, scheduled
 * task and cloud task base in that order.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using System.Linq;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskManager : TaskManagerBase, ITaskManager
{
    #region DatabaseBackupItem

    public async Task<bool> UpdateDatabaseBackupItemAsync(
        DatabaseBackupItem databaseBackupItem)
    {
        // Stays null when the cloud call throws, which makes the method return false even if the
        // local save succeeds.
        DatabaseBackupItemInfo? databaseBackupItemAtCloud = null;
        try
        {

            // A CloudId of 0 means the cloud has no record yet, so one is created; otherwise the
            // item is mapped to an update request.
            databaseBackupItemAtCloud = databaseBackupItem.CloudId == 0
                ? await _databaseBackupApiClient.CreateDatabaseBackupItemAsync(databaseBackupItem)
                : await _databaseBackupApiClient.UpdateDatabaseBackupItemAsync(
                    Context.Mapper!.Map<DatabaseBackupItemUpdateReqInfo>(
                        databaseBackupItem));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Cloud side update of database backup item history failed!");
        }

        // For example, a create that returns Id 42 sets CloudId to 42, while a failed call keeps
        // the current CloudId.
        databaseBackupItem.CloudId = databaseBackupItemAtCloud?.Id ?? databaseBackupItem.CloudId;

        var result = (await _databaseBackupItemRepository.UpdateAsync(entity:
            databaseBackupItem)) != null;

        // True only when the local update returned an entity and the cloud returned an item.
        return result && databaseBackupItemAtCloud!=null;
    }

    public async Task<bool> UpdateDatabaseBackupItemsAsync(
        IEnumerable<DatabaseBackupItem>? databaseBackupItems)
    {
        IEnumerable<DatabaseBackupItemInfo>? result = null;
        // Materialized once so the cloud call and the loop below see the same items; null becomes
        // an empty array.
        databaseBackupItems = databaseBackupItems?.ToArray() ?? Array.Empty<DatabaseBackupItem>();
        
        try
        {
            result = await _databaseBackupApiClient.UpdateDatabaseBackupItemsAsync(
                databaseBackupItems);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Database backup items update failed!");
        }

        // These references are cleared only after the cloud call has received the full items, so
        // the local range update runs with them set to default.
        foreach (var databaseBackupItem in databaseBackupItems) {
            databaseBackupItem.DatabaseBackupTask = default;
            databaseBackupItem.BackupFile = default;
            databaseBackupItem.StatusType = default;
        }

        // Runs whether or not the cloud update succeeded.
        await _databaseBackupItemRepository.UpdateRangeAsync(entities: databaseBackupItems);

        // An empty input, a failed call or an empty cloud reply all give false.
        return result?.Any() == true;
    }

    public async Task<bool> PrepareDatabaseBackupItemsAsync(
        IEnumerable<DatabaseBackupItem> databaseBackupItems)
    {
        // Only the first item's task CloudId is sent, so callers pass a non-empty set of items
        // from one task; First() throws on an empty sequence.
        var operationResult = await _databaseBackupApiClient.PrepareDatabaseBackupItemsAsync(
            databaseBackupItems.First().DatabaseBackupTask.CloudId);

        // If the cloud refuses, no local item is changed.
        if (operationResult == false)
            return false;

        foreach (var databaseBackupItem in databaseBackupItems)
        {
            databaseBackupItem.LastErrorMessage = string.Empty;
            databaseBackupItem.StatusType = Context.Data.Lookup.RowStatusTypeActive;
            // The foreign key is copied from the lookup so it matches the navigation property set
            // above.
            databaseBackupItem.StatusTypeId = databaseBackupItem.StatusType.Id;
            databaseBackupItem.StatusDate = DateTime.Now;
            await _databaseBackupItemRepository.UpdateAsync(entity: databaseBackupItem);
        }
        return true;
    }
    #endregion

    #region TaskManagement
    public bool IsTaskChanging(long taskBaseId) => _taskChangeList.Find(id => id == taskBaseId) != 0;

    private async Task DeleteDatabaseBackupItemsLocalBulkAsync(
        IEnumerable<DatabaseBackupItem> databaseBackupItems)
    {
        var idsC = string.Join(
            separator: ',',
            values: databaseBackupItems.Select(item => item.Id));
        var qUpdateDbBackupHistory = $@"
update DbBackupHistory set RowStatusTypeId = {Context.Data.Lookup.DatabaseBackupStatusDeleted.Id} 
where DatabaseBackupItemId in ({idsC})";
        var qUpdateDbBackupItem = $@"
update DatabaseBackupItem set StatusTypeId = {Context.Data.Lookup.DatabaseBackupStatusDeleted.Id} 
where Id in ({idsC})";

        // History rows are marked first, then the items, each with the deleted status id.
        await _databaseBackupItemRepository.ExecuteSqlCommandAsync(commandText: qUpdateDbBackupHistory);
        await _databaseBackupItemRepository.ExecuteSqlCommandAsync(commandText: qUpdateDbBackupItem);
    }

    private async Task RollBackDb(long taskId)
    {
        var taskBase = await _taskBaseRepository.GetAsync(id: taskId);

        // For an unknown task id, nothing is removed locally or in the cloud.
        if (taskBase == null)
            return;

        // Items are read through a separate scoped repository, then each is deleted locally before
        // its cloud copy.
        var dbbis = await _databaseBackupItemRepositoryFactory.ScopeAsync(async repository => (await repository.QueryLazyAsync(
            x => x.DatabaseBackupTask.Id == taskId)).ToList());

        foreach (var databaseBackupItem in dbbis)
        {
            await _databaseBackupItemRepository
                .DeleteAsync(databaseBackupItem);
            await _databaseBackupApiClient.DeleteDatabaseBackupItemAsync(databaseBackupItem.CloudId);
        }

        // The backup task is matched on its TaskId, not its own Id.
        var databaseBackupTask = await _databaseBackupTaskRepository.FirstOrDefaultAsync(x => x.TaskId == taskId);

        if (databaseBackupTask is not null)
        {
            await _databaseBackupTaskRepository.DeleteAsync(databaseBackupTask);
            await _databaseBackupApiClient.DeleteDatabaseBackupTaskAsync(databaseBackupTask.CloudId);
        }

        var response = _taskSchedulingService.DeleteScheduledTaskPhysciallyAsync(_taskSchedulingService.Context.MessageFactory
            .CreateServiceRequest<TaskBase>(this, taskBase));

        // A failed scheduled-task removal throws, so the cloud task base below is deleted only
        // after that removal succeeds.
        if (!response.Result.IsSuccessful)
        {
            throw Context
                .MessageFactory
                .CreateComponentException(
                this,
                exceptionMessage: "ScheduledTask not deleted.",
                innerException: response.Result.Exception);
        }

        await _databaseBackupApiClient.DeleteTaskBaseAsync(taskBase.CloudId);
    }
    public async Task<bool> DeleteTasksAsync(
        List<long> databaseBackupTaskIds)
    {
        return true;
    }
    #endregion
}
