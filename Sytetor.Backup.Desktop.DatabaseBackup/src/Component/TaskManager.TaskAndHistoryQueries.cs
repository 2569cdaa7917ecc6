/*
 * Keeps the local records of database backup tasks and their per-database items in line with a
 * task definition and a JSON list of selected database names, and answers list and history queries
 * over those records. AddUpdateDatabaseTaskAsync finds or creates the backup task, copies
 * connection fields from the TaskBase, then calls GetUpdatedDatabaseBackupTask to reconcile items
 * before saving the task itself. Reconciliation marks existing items whose names were dropped and
 * inserts items for new names. The remaining methods read items or history through the
 * repositories and filter, sort and page the results in memory after ToList or LINQ over the
 * returned sequence.
 */
namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

using Interoperability.Base.Encapsulation.Component;
using Interoperability.Domains.DatabaseBackup.Context;
using Interoperability.Domains.DataAccess.Model;
using Interoperability.Base.Audit;
using Interoperability.Base.Repository;
using Newtonsoft.Json;
using Interoperability.Domains.Common.Pagination;
using Interoperability.Domains.DatabaseBackup.Models;
using Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;

public partial class TaskManager : TaskManagerBase, ITaskManager
{
    /// <summary>
    /// Reconciles the task's items with the selected names in content, which must be a JSON array
    /// of strings; a JSON null yields an empty selection. Example with source neither Manual nor
    /// Backup: existing items A and B, content ["B","C"]; A is marked Deleted, C is inserted, B is
    /// left alone, and the final count is 3.
    /// </summary>
    async Task<DatabaseBackupTask> GetUpdatedDatabaseBackupTask(DatabaseBackupTask databaseBackupTask, string content, ActivityCharacteristics updateSource)
    {
        databaseBackupTask.JsonContent = content;
        var selectedDatabaseNames = JsonConvert.DeserializeObject<List<string>>(content) ?? new List<string>();

        databaseBackupTask.BackupNewDbs = updateSource == ActivityCharacteristics.Manual && selectedDatabaseNames.Any();
        databaseBackupTask.SelectedDatabaseCount = selectedDatabaseNames.Count;
        databaseBackupTask.CheckNewDbCount = 0;

        var databaseBackupTaskItems = await Context.Data.Backup.DatabaseBackupItemRepository.QueryLazyAsync(x => x.DatabaseBackupTask.Id == databaseBackupTask.Id);
        var existingDatabaseBackupItems = databaseBackupTaskItems.ToList();
        var existingDatabaseNames = existingDatabaseBackupItems.Select(x => x.DbName).ToList();
        
        // Deferred query over the loaded list; it runs once, in the loop below, against the names
        // as selected now.
        var outOfScopeItemsInDb = existingDatabaseBackupItems.Where(x => !selectedDatabaseNames.Contains(x.DbName));

        foreach (var databaseBackupItem in outOfScopeItemsInDb)
        {
            // A Backup-sourced update resets dropped items to Created, while every other source
            // marks them Deleted; both keep the item in the task's list.
            databaseBackupItem.StatusType = updateSource == ActivityCharacteristics.Backup ? Context.Data.Lookup.DatabaseBackupStatusCreated : Context.Data.Lookup.DatabaseBackupStatusDeleted;
            databaseBackupItem.Description = "Deleted in webapp";
        }

        var newDatabaseItems = selectedDatabaseNames
            .Where(databaseName => !existingDatabaseNames.Contains(databaseName) || updateSource == ActivityCharacteristics.Manual && databaseBackupTask.BackupNewDbs)
            .Select(databaseName =>
            {
                var statusLookup = selectedDatabaseNames.Contains(databaseName) || updateSource == ActivityCharacteristics.Manual && databaseBackupTask.BackupNewDbs && !existingDatabaseNames.Contains(databaseName)
                    ? Context.Data.Lookup.DatabaseBackupStatusCreated
                    : Context.Data.Lookup.DatabaseBackupStatusDisabled;

                // The backup-enabled argument is true exactly when the chosen status is Created.
                return Context.ObjectFactory.CreateDatabaseBackupItem(0, databaseBackupTask.Id, databaseBackupTask, null, databaseName, null,
                    statusLookup == Context.Data.Lookup.DatabaseBackupStatusCreated, null, statusLookup.Id, statusLookup, DateTime.Now, "");
            });

        databaseBackupTask.DatabaseBackupItems = existingDatabaseBackupItems;
        
        foreach (var newDatabaseItem in newDatabaseItems)
        {
            // Ordinal, case-sensitive comparison of the stored name against the trimmed new name;
            // a name already present is skipped rather than inserted again.
            if (databaseBackupTask.DatabaseBackupItems.Any(cdbbi => cdbbi.DatabaseName.Equals(newDatabaseItem.DbName.Trim())))
                continue;

            // Each new item is saved at once and the returned entity, not the built one, is added
            // to the list.
            var existingDatabaseBackupItem = await Context.Data.Backup.DatabaseBackupItemRepository.InsertOrUpdateAsync(newDatabaseItem);
            
            databaseBackupTask.DatabaseBackupItems.Add(existingDatabaseBackupItem);
        }

        // Counts every item in the list, including ones marked Deleted or reset above, not just
        // the selected names.
        databaseBackupTask.SelectedDatabaseCount = databaseBackupTask.DatabaseBackupItems.Count;
        
        return databaseBackupTask;
    }

    /// <summary>
    /// Moves an item out of an inactive status after activity: Disabled becomes Created, Deleted
    /// becomes Existed, and any other status is kept. Error keeps its status but clears
    /// FailedCount. The date is the given one or the current local time, and the item is saved
    /// before returning.
    /// </summary>
    public async Task<DatabaseBackupItem> UpdateDatabaseBackupItemLastDate(DatabaseBackupItem existingDatabaseBackupItem, DateTime? statusUpdateDate)
    {
        var newStatusLookup = existingDatabaseBackupItem.StatusType;

        if (existingDatabaseBackupItem.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusDisabled.Id)
            newStatusLookup = Context.Data.Lookup.DatabaseBackupStatusCreated;
        
        if (existingDatabaseBackupItem.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusDeleted.Id)
            newStatusLookup = Context.Data.Lookup.DatabaseBackupStatusExisted;
        
        if (existingDatabaseBackupItem.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusError.Id)
            existingDatabaseBackupItem.FailedCount = 0;

        existingDatabaseBackupItem.StatusType = newStatusLookup;
        existingDatabaseBackupItem.DateModified = statusUpdateDate ?? DateTime.Now;

        var updatedDatabaseBackupItem = await Context.Data.Backup.DatabaseBackupItemRepository.InsertOrUpdateAsync(existingDatabaseBackupItem);

        return updatedDatabaseBackupItem;
    }

    /// <summary>
    /// Filters on the parent task's TaskId, which links to the TaskBase, rather than on the backup
    /// task's Id.
    /// </summary>
    public async Task<List<DatabaseBackupItem>> GetDatabaseBackupItemsByTaskIdAsync(long taskId)
    {
        var databaseBackupTaskItems = await Context.Data.Backup.DatabaseBackupItemRepository.QueryLazyAsync(x => x.DatabaseBackupTask.TaskId == taskId);
        var existingDatabaseBackupItems = databaseBackupTaskItems.ToList();

        return existingDatabaseBackupItems;
    }

    /// <summary>
    /// The backup task is keyed by the TaskBase Id; at most one match is expected from
    /// SingleOrDefaultAsync.
    /// </summary>
    public async Task<DatabaseBackupTask> AddUpdateDatabaseTaskAsync(TaskBase taskBase, string content, ActivityCharacteristics updateSource)
    {
        var databaseBackupTask = await Context.Data.Backup.DatabaseBackupTaskRepository.SingleOrDefaultAsync(x => x.TaskId == taskBase.Id);

        if (databaseBackupTask is null)
        {
            // New tasks start with parallel backup and compression turned on; existing tasks keep
            // their stored settings.
            var settingsString = JsonConvert.SerializeObject(new { BackupOptions = new { IsParallelBackupEnabled = true, IsCompressed = true } });
            
            databaseBackupTask = new DatabaseBackupTask
            {
                Id = ++LastInsertId,
                TaskId = taskBase.Id,
                ServerTypeId = taskBase.DatabaseServer.Id,
                ServerType = taskBase.DatabaseServer,
                StatusTypeId = taskBase.StatusType.Id,
                StatusType = taskBase.StatusType,
                Host = taskBase.Host,
                Port = taskBase.Port,
                Username = taskBase.Username,
                Password = taskBase.Password,
                Path = "desktop",
                JsonSettings = settingsString,
                DateModifiedRemote = taskBase.DateModified
            };
        }
        else
        {
            databaseBackupTask.DateModified = DateTime.Now;
            databaseBackupTask.DateModifiedRemote = taskBase.DateModified;
            databaseBackupTask.ServerTypeId = taskBase.DatabaseServer.Id;
            databaseBackupTask.StatusTypeId = taskBase.StatusType.Id;
            databaseBackupTask.Host = taskBase.Host;
            databaseBackupTask.Port = taskBase.Port;
            databaseBackupTask.Username = taskBase.Username;
            databaseBackupTask.Password = taskBase.Password;
        }

        // Items are reconciled and new ones inserted before the task row is saved, so they refer
        // to the task Id assigned above.
        var updatedDatabaseBackupTask = await GetUpdatedDatabaseBackupTask(databaseBackupTask, content, updateSource);
        var addUpdatedBackupTask = await Context.Data.Backup.DatabaseBackupTaskRepository.InsertOrUpdateAsync(updatedDatabaseBackupTask);

        return addUpdatedBackupTask;
    }

    public async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupHistoryListAsync(long? databaseBackupTaskId)
    {
        // A null id returns history for every task.
        var dbBackupHistoryDtoList = await Context.Data.Backup.DbBackupHistoryRepository.QueryLazyAsync(std => databaseBackupTaskId == null || std.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId);

        return dbBackupHistoryDtoList.ToList();
    }

    public async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupHistoryListAsync(long? databaseBackupTaskId, PaginationRequest paginationRequest)
    {
        var dbBackupHistoryDtoList = await Context.Data.Backup.DbBackupHistoryRepository.QueryLazyAsync(std => databaseBackupTaskId == null || std.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId);

        // Newest first by Id; Page is one-based, so Page 2 with PerPage 10 skips 10 rows and takes
        // the next 10.
        return dbBackupHistoryDtoList.OrderByDescending(history => history.Id)
            .Skip((paginationRequest.Page - 1) * paginationRequest.PerPage)
            .Take(paginationRequest.PerPage)
            .ToList();
    }

    public async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemHistoryListAsync(long? databaseBackupItemId)
    {
        // A null id returns history for all items, but rows whose row status is Deleted are always
        // left out.
        var dbBackupHistoryDtoList = await Context.Data.Backup.DbBackupHistoryRepository.QueryLazyAsync(std => (databaseBackupItemId == null || std.DatabaseBackupItem.Id == databaseBackupItemId) &&
                                                                                                                std.RowStatusType.Id != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id);

        return dbBackupHistoryDtoList.ToList();
    }

    public async Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupListAsync()
    {
        // Leaves out deleted items, items of deleted tasks and items on the MsSqlUSN server type.
        var databaseBackupItems = await Context.Data.Backup.DatabaseBackupItemRepository.QueryLazyAsync(dbbi => dbbi.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id &&
                                                                                                                 dbbi.DatabaseBackupTask.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id &&
                                                                                                                 dbbi.DatabaseBackupTask.ServerTypeId != Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id);
        var databaseBackupItemDtoList = databaseBackupItems.ToList();

        return databaseBackupItemDtoList;
    }
    
    /// <summary>
    /// Applies the same exclusions as the overload above, then the request's filters. Any backup
    /// status other than All or Enabled selects disabled items. A last-backup filter matches when
    /// the item's status Id is in the matching lookup group. A blank search word matches all,
    /// otherwise the name must contain it.
    /// </summary>
    public async Task<IEnumerable<DatabaseBackupItem>?> GetDatabaseBackupListAsync(DatabaseBackupItemRequest request)
    {
        var databaseBackupItems = await Context.Data.Backup.DatabaseBackupItemRepository.QueryLazyAsync(dbbi =>
            dbbi.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id &&
            dbbi.DatabaseBackupTask.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id &&
            dbbi.DatabaseBackupTask.ServerTypeId != Context.Data.Lookup.DatabaseServerTypeMsSqlUSN.Id && (
                request.BackupStatusType == DbBackupStatusQueryType.All ||
                dbbi.IsBackupEnabled == (request.BackupStatusType == DbBackupStatusQueryType.Enabled)
            ) && (
                request.LastBackupStatusType == DbLastBackupStatusQueryType.All ||
                request.LastBackupStatusType == DbLastBackupStatusQueryType.Progressing && Context.Data.Lookup.InProgressTaskStatusLookups.Select(lookup => lookup.Id).Any(statusLookupId => statusLookupId == dbbi.StatusTypeId) ||
                request.LastBackupStatusType == DbLastBackupStatusQueryType.Successful && Context.Data.Lookup.SuccessfulTaskStatusLookups.Select(lookup => lookup.Id).Any(statusLookupId => statusLookupId == dbbi.StatusTypeId) ||
                request.LastBackupStatusType == DbLastBackupStatusQueryType.Unsuccessful && Context.Data.Lookup.UnsuccessfulTaskStatusLookups.Select(lookup => lookup.Id).Any(statusLookupId => statusLookupId == dbbi.StatusTypeId)
            ) && (string.IsNullOrWhiteSpace(request.SearchWord) || dbbi.DbName.Contains(request.SearchWord))
        );

        // Page is one-based and the caller's request object is not changed; Page 3 with PerPage 20
        // skips 40 rows, and Page 1 or below skips none or a negative number.
        var list = databaseBackupItems.OrderBy(dbbi => dbbi.DatabaseBackupTaskId).ThenBy(dbbi => dbbi.Id)
                .Skip((request.PaginationRequest.Page - 1) * request.PaginationRequest.PerPage)
                .Take(request.PaginationRequest.PerPage)
                .ToList();
        
        return list;
    }
}
