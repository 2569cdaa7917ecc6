/*
 * Looks up database backup items and their history, either from the cloud API or from local
 * repositories resolved per call from `_lifetimeScope`, and records new history entries. Cloud
 * results are mapped through `Context.Mapper`, and the lookups in `Context.Data.Lookup` decide
 * deleted, finished, unsuccessful and in-progress status handling. Recording history follows a
 * fixed order: try the cloud create and hold any error, save the local history row, update the
 * item's status fields, possibly re-check the overall task status, and only then hand the held
 * error to `ThrowIfNotNull`.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
{

    /// <summary>
    /// The virtual default sends page requests to the cloud, so a derived manager can override this
    /// to read items from elsewhere without touching callers.
    /// </summary>
    public virtual Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsAsync(DatabaseBackupItemRequest request) =>
        GetDatabaseBackupItemsFromCloudAsync(request);

    public virtual async Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsFromCloudAsync(
        DatabaseBackupItemRequest databaseBackupItemRequest)
    {
        var response = await _lifetimeScope.Resolve<IDatabaseBackupApiClient>()
            .GetDatabaseBackupItemsAsync(databaseBackupItemRequest);

        // Only the item objects are mapped to `DatabaseBackupItemInfo`; the cloud's pagination
        // info is passed through unchanged into the page response.
        return Context.ObjectFactory.CreateDbBackupItemPageResponse(
            Context.Mapper.Map<IEnumerable<DatabaseBackupItemInfo>>(response.Objects),
            response.PaginationInfo);
    }

    /// <summary>
    /// A null id disables the filter and returns every history row, while a value returns only that
    /// item's rows; the results are listed inside the callback so enumeration finishes there.
    /// </summary>
    public virtual async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemHistoryAsync(
        long? databaseBackupItemId) =>
        await _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>()
            .ScopeAsync(async repository => (await repository.QueryLazyAsync(dbbi =>
                (databaseBackupItemId == null || dbbi.DatabaseBackupItemId == databaseBackupItemId))).ToList());

    /// <summary>
    /// Matches through the `BackupFile` navigation's `CloudId`, not the item's own `CloudId`; when
    /// nothing matches, the result is an empty list.
    /// </summary>
    public virtual async Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupItemsByCloudFileId(long cloudFileId)
    {
        return await _lifetimeScope.Resolve<Func<IDataEntityRepository<DatabaseBackupItem, long>>>()
            .ScopeAsync(async repository => (await repository.QueryLazyAsync(dbbi =>
                (dbbi.BackupFile.CloudId == cloudFileId))).ToList());
    }

    public virtual async Task<DatabaseBackupItemInfo> GetDatabaseBackupItemFromCloudAsync(long databaseBackupItemCloudId)
    {
        var response = await _lifetimeScope.Resolve<IDatabaseBackupApiClient>()
            .GetDatabaseBackupItemAsync(databaseBackupItemCloudId);

        // A missing cloud item becomes a component exception instead of a null result, so callers
        // never map or use a null response.
        if (response is null)
            throw Context.MessageFactory.CreateComponentException(this, "Database not found in the cloud!");

        return Context.Mapper.Map<DatabaseBackupItemInfo>(response);
    }

    /// <summary>
    /// Returns the default value when no local item carries that cloud id; unlike the id lookup
    /// below, deleted items are not filtered out.
    /// </summary>
    public virtual async Task<DatabaseBackupItem> GetDatabaseBackupItemByCloudIdAsync(long databaseBackupItemCloudId) =>
        await _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>()
            .FirstOrDefaultAsync(dbbi => dbbi.CloudId == databaseBackupItemCloudId);

    public virtual async Task<DatabaseBackupItem> GetDatabaseBackupItemByBackupFileIdAsync(long backupFileId) =>
        await _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem,long>>()
            .FirstOrDefaultAsync(dbbi => dbbi.BackupFileId == backupFileId);

    /// <summary>
    /// Items whose status is `DatabaseBackupStatusDeleted` are treated as absent, so a deleted
    /// item's id gives the default value.
    /// </summary>
    public virtual async Task<DatabaseBackupItem> GetDatabaseBackupItemAsync(long databaseBackupItemId) =>
        await _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>()
            .FirstOrDefaultAsync(dbbi => dbbi.Id == databaseBackupItemId && dbbi.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id);

    /// <summary>
    /// An item is identified within a task by exact database name equality; deleted status is not
    /// checked here.
    /// </summary>
    public virtual async Task<DatabaseBackupItem> GetDatabaseBackupItemAsync(long databaseBackupTaskId, string dataDatabaseName) =>
        await _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>()
            .FirstOrDefaultAsync(dbbi => dbbi.DatabaseBackupTaskId == databaseBackupTaskId && dbbi.DbName == dataDatabaseName);

    public virtual async Task<bool> CreateDatabaseBackupItemHistoryAsync(DatabaseBackupItemHistoryCreateRequestData databaseBackupItemHistoryCreateRequestData)
    {
        var databaseBackupItemRepository =
            _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();
        var dbBackupHistoryRepository = _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();
        var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

        // Loads the item first because the history row is built from it and its status fields are
        // rewritten below.
        var databaseBackupItem = await databaseBackupItemRepository.GetAsync(databaseBackupItemHistoryCreateRequestData.DatabaseBackupItemId);
        var dbBackupHistory = Context.ObjectFactory.CreateDatabaseBackupHistory(
            databaseBackupItem,
            databaseBackupItemHistoryCreateRequestData.StartTime,
            databaseBackupItemHistoryCreateRequestData.DurationInSeconds,
            databaseBackupItemHistoryCreateRequestData.Length,
            databaseBackupItemHistoryCreateRequestData.Message,
            databaseBackupItemHistoryCreateRequestData.StatusType,
            databaseBackupItemHistoryCreateRequestData.Progress,
            Context.Data.Lookup.RowStatusTypeActive);

        // Starts as null so that, if the API call throws, the cloud id below falls back to 0.
        Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupItemHistoryInfo? databaseBackupItemHistoryAtCloud = null;

        Exception? exception = null;

        try
        {
            // Any exception from the call or the null check is stored rather than propagated, so
            // the local history row and the item status are still saved.
            databaseBackupItemHistoryAtCloud = await databaseBackupApiClient.CreateDatabaseBackupItemHistoryAsync(dbBackupHistory);
            databaseBackupItemHistoryAtCloud.ThrowIfNull("Cloud side creation of database backup item history failed!");
        }
        catch (Exception e)
        {
            exception = e;
        }

        // For example, a cloud reply with Id 57 stores 57, while a failed call stores 0.
        dbBackupHistory.CloudId = databaseBackupItemHistoryAtCloud?.Id ?? 0;
        dbBackupHistory.DatabaseBackupItem = null; // done for preventing updating database backup item from here.
        dbBackupHistory = await dbBackupHistoryRepository.CreateAsync(dbBackupHistory);

        databaseBackupItem.DatabaseBackupTask = null; // done for preventing updating backup task from here.
        databaseBackupItem.StatusTypeId = dbBackupHistory.StatusType.Id;
        databaseBackupItem.StatusType = dbBackupHistory.StatusType;
        databaseBackupItem.StatusDate = DateTime.Now;
        // The message is kept only for statuses in `UnsuccessfulTaskStatusLookups`; any other
        // status clears it to an empty string, so a later success erases an earlier error.
        databaseBackupItem.LastErrorMessage = Context.Data.Lookup.UnsuccessfulTaskStatusLookups.Select(lookup => lookup.Id).Contains(databaseBackupItem.StatusTypeId) ? databaseBackupItemHistoryCreateRequestData.Message : string.Empty;

        // An in-progress or other unfinished status keeps the previous `LastExecutionTime`.
        if (Context.Data.Lookup.FinishedTaskStatusLookups.Any(lookup => lookup.Id == databaseBackupItem.StatusTypeId))
        {
            databaseBackupItem.LastExecutionTime = DateTime.Now;
        }

        await UpdateDatabaseBackupItemAsync(databaseBackupItem);

        // The task-wide status is re-evaluated only on finished or in-progress statuses; any other
        // status skips it.
        if ((Context.Data.Lookup.FinishedTaskStatusLookups.Any(lookup => lookup.Id == dbBackupHistory.StatusType.Id) ||
            dbBackupHistory.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id))
        {
            await CheckOverallTaskStatusAsync(databaseBackupItem.DatabaseBackupTaskId);
        }

        // Reached only after every local write, so a cloud failure is reported after local state
        // is already updated.
        exception.ThrowIfNotNull("Cloud side creation of database backup item history failed!");
        return true;
    }

    /// <summary>
    /// Rebuilds the item list from the names of currently enabled items only; disabled items' names
    /// are left out of the list passed to the overload.
    /// </summary>
    public async Task<bool> UpdateDatabaseBackupItemListAsync(long databaseBackupTaskId, ActivityCharacteristics updateSource)
    {
        var databaseNames = (await GetDatabaseBackupItemsAsync(databaseBackupTaskId)).ToList()
            .Where(dbbi => dbbi.IsBackupEnabled).Select(dbbi => dbbi.DbName).ToList();

        return await UpdateDatabaseBackupItemListAsync(databaseBackupTaskId, databaseNames, updateSource);
    }
}
