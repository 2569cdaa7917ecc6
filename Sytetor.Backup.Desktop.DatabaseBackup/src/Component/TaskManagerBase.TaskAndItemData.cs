/*
 * Reads and writes database backup tasks, items and history through repositories resolved from the
 * Autofac lifetime scope. Task and item changes are first sent to the cloud API client, any cloud
 * id it returns is copied onto the entity, and the entity is then saved locally. A `bool` result
 * is usually true only when both the cloud call and the local save produced a result. History
 * helpers cover a seven-day purge, a locally created record, and full or paged queries by task.
 * One helper asks the folder backup service whether a path lies under a local root folder.
 */
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Npgsql;
using FirebirdSql.Data.FirebirdClient;
using MongoDB.Driver;
using System.Data.Common;
using System.Data.OracleClient;
using Sytetor.Backup.Desktop.DatabaseBackup.Factory;
using SharpCompress.Common;
using SharpCompress.Writers;
using SharpCompress.Writers.Tar;
using SharpCompress.Compressors;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
    {

        /// <summary>
        /// Loads the task by its local primary key; a missing id yields whatever the repository's
        /// GetAsync returns.
        /// </summary>
        public virtual async Task<DatabaseBackupTask> GetDatabaseBackupTaskAsync(long id)
        {
            var databaseBackupTaskRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();

            return await databaseBackupTaskRepository.GetAsync(id);
        }

        /// <summary>
        /// The query runs inside the ScopeAsync callback and is turned into a list there, so the
        /// caller gets materialized items rather than a deferred query.
        /// </summary>
        public virtual async Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupItemsAsync(long? databaseBackupTaskId)
        {
            // Only items that are not deleted or trashed are returned; a null task id matches items
            // without a task.
            return await _lifetimeScope.Resolve<Func<IDataEntityRepository<DatabaseBackupItem, long>>>().ScopeAsync(async (repository) =>
                 (await repository.QueryLazyAsync(x => x.DatabaseBackupTaskId == databaseBackupTaskId &&
                    x.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusDeleted.Id
                        && x.StatusTypeId != Context.Data.Lookup.DatabaseBackupStatusTrashed.Id)).ToList().AsEnumerable()
            );
        }

        /// <summary>
        /// Deletes history whose StartTime is at or before seven days ago in local time; for
        /// example, an entry that started exactly seven days earlier is removed because the test is
        /// &lt;=. Every step is inside the try, so errors are only logged and the caller never
        /// receives an exception.
        /// </summary>
        public virtual async Task ClearOutdatedHistory()
        {
            try
            {
                // Two repository handles are used: the factory form for the query and a directly
                // resolved one for the delete.
                var databaseBackupHistoryRepositoryFunc = _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>();

                var databaseBackupHistoryRepository = _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();

                DateTime dateLimit = DateTime.Now - TimeSpan.FromDays(7);

                var dbHistoriesToDelete = await databaseBackupHistoryRepositoryFunc.ScopeAsync(async (repository) => (await repository.QueryLazyAsync(dbBH => dbBH.StartTime <= dateLimit)).ToList());

                foreach (var dbBackupHistory in dbHistoriesToDelete)
                {
                    // Related status and item references are cleared, so the entities handed to
                    // DeleteRangeAsync carry no attached related objects.
                    dbBackupHistory.StatusType = null;
                    dbBackupHistory.RowStatusType = null;
                    dbBackupHistory.DatabaseBackupItem = null;
                }

                await databaseBackupHistoryRepository.DeleteRangeAsync(dbHistoriesToDelete);
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex, "Error clearing database item history!");
            }
        }

        /// <summary>
        /// Builds a history record from the request with the active row status, sends it to the
        /// cloud client, then stores a local copy. Any path that completes returns true; failures
        /// only show as exceptions from the lookups or the save.
        /// </summary>
        public virtual async Task<bool> CreateDatabaseBackupHistoryFromLocallyAsync(DatabaseBackupItemHistoryCreateRequestData databaseBackupItemHistoryCreateRequestData)
        {
            var databaseBackupItemRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            var databaseBackupHistoryRepository = _lifetimeScope.Resolve<IDataEntityRepository<DbBackupHistory, long>>();

            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            var databaseBackupItem = await databaseBackupItemRepository.GetAsync(databaseBackupItemHistoryCreateRequestData.DatabaseBackupItemId);

            var databaseBackupHistory = this.Context.ObjectFactory.CreateDatabaseBackupHistory(databaseBackupItem, databaseBackupItemHistoryCreateRequestData.StartTime, databaseBackupItemHistoryCreateRequestData.DurationInSeconds, databaseBackupItemHistoryCreateRequestData.Length, databaseBackupItemHistoryCreateRequestData.Message, databaseBackupItemHistoryCreateRequestData.StatusType, databaseBackupItemHistoryCreateRequestData.Progress, this.Context.Data.Lookup.RowStatusTypeActive);

            databaseBackupApiClient.CreateDatabaseBackupItemHistoryAsync(databaseBackupHistory);

            // The local copy is saved with CloudId 0 and without its item object attached.
            databaseBackupHistory.CloudId = 0;

            databaseBackupHistory.DatabaseBackupItem = null;

            databaseBackupHistory = await databaseBackupHistoryRepository.CreateAsync(databaseBackupHistory);

            return true;
        }

        /// <summary>
        /// Returns every TaskBase row without filtering.
        /// </summary>
        public virtual async Task<IEnumerable<TaskBase>> GetTaskListAsync()
        {
            var taskBaseRepository = _lifetimeScope.Resolve<IDataEntityRepository<TaskBase, long>>();

            return await taskBaseRepository.GetAllAsync();
        }

        /// <summary>
        /// A blank or whitespace path becomes null, which matches no root, so the result is false.
        /// The prefix test is ordinal and therefore case-sensitive: "c:\data\x" does not match a
        /// root "C:\Data".
        /// </summary>
        protected async Task<bool> IsPathMonitoredAsync(string folderPath)
        {
            folderPath = string.IsNullOrWhiteSpace(folderPath) ? null : folderPath.Trim();

            // The folder service is resolved once and cached in the field, so later calls reuse
            // it.
            if (_folderBackupService == null)
                _folderBackupService = this.Context.Services.ServiceScope.Resolve<IFolderBackupService>();

            // Only root folders with local user origin are requested.
            var rootFoldersDataReq = _folderBackupService.Context.MessageFactory.CreateServiceRequest(this, _folderBackupService.Context.MessageFactory.CreateRootFoldersQuery(AssetOriginFilter.LocalUser));

            // A path counts as monitored when it is a local root folder or lies inside one, so
            // "C:\Data" matches "C:\Data\x" but not "C:\Data2\x".
            return (await _folderBackupService.GetRootFoldersAsync(rootFoldersDataReq)).Data.Any(monitoredFolder => folderPath != null && (folderPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(monitoredFolder.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal));
        }

        /// <summary>
        /// Creates the item in the cloud when CloudId is 0 and otherwise sends a mapped update. A
        /// cloud failure is logged, and the local update still runs. The result is true only when
        /// the local update returns non-null and the cloud returned an item.
        /// </summary>
        public virtual async Task<bool> UpdateDatabaseBackupItemAsync(DatabaseBackupItem databaseBackupItem)
        {
            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            var databaseBackupItemRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            var databaseBackupItemAtCloud = (Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupItemInfo)null;

            try
            {
                databaseBackupItemAtCloud = databaseBackupItem.CloudId == 0 ?
                    await databaseBackupApiClient.CreateDatabaseBackupItemAsync(databaseBackupItem)
                    : await databaseBackupApiClient.UpdateDatabaseBackupItemAsync(this.Context.Mapper.Map<DatabaseBackupItemUpdateReqInfo>(databaseBackupItem));
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex, "Cloud side update of database backup item history failed!");
            }

            // If the cloud call failed or returned null, the old CloudId stays; a new item keeps 0
            // and is created again on the next call.
            databaseBackupItem.CloudId = databaseBackupItemAtCloud?.Id ?? databaseBackupItem.CloudId;

            return await databaseBackupItemRepository.UpdateAsync(databaseBackupItem) != null && databaseBackupItemAtCloud != null;
        }

        public virtual async Task<bool> UpdateDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            var databaseBackupItemRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            IEnumerable<Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupItemInfo> result = null;

            // A null input becomes an empty array. Materializing once means the cloud call, the
            // clean-up loop and the local save all work on the same objects.
            databaseBackupItems = databaseBackupItems?.ToArray() ?? Array.Empty<DatabaseBackupItem>();

            try
            {
                result = await databaseBackupApiClient.UpdateDatabaseBackupItemsAsync(databaseBackupItems);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Database backup items update failed!");
            }

            // Task, file and status references are cleared after the cloud call but before the
            // local range update, so the cloud still sees them.
            foreach (var databaseBackupItem in databaseBackupItems)
            {
                databaseBackupItem.DatabaseBackupTask = null;
                databaseBackupItem.BackupFile = null;
                databaseBackupItem.StatusType = null;
            }

            await databaseBackupItemRepository.UpdateRangeAsync(databaseBackupItems);

            // Success depends only on the cloud returning at least one item; the local save's
            // outcome is not part of the result.
            return result?.Any() == true;
        }

        /// <summary>
        /// For a status update the API's update call is used whatever the status; otherwise a
        /// CloudId of 0 means create and any other value means update. Examples: status update with
        /// alsoUpdateTaskBase false always returns true; non-status update returns false if the
        /// cloud call failed.
        /// </summary>
        public virtual async Task<bool> UpdateDatabaseBackupTaskAsync(DatabaseBackupTask databaseBackupTask, bool isStatusUpdate, bool alsoUpdateTaskBase)
        {
            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            var databaseBackupTaskRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();

            var databaseBackupTaskAtCloud = (Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup.DatabaseBackupTaskInfo)null;

            try
            {
                databaseBackupTaskAtCloud = isStatusUpdate ?
                 databaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusRunning.Id ?
                 await databaseBackupApiClient.UpdateDatabaseBackupTaskAsync(databaseBackupTask)
                 : await databaseBackupApiClient.UpdateDatabaseBackupTaskAsync(databaseBackupTask)
                 : databaseBackupTask.CloudId == 0 ?
                 await databaseBackupApiClient.CreateDatabaseBackupTaskAsync(databaseBackupTask)
                 : await databaseBackupApiClient.UpdateDatabaseBackupTaskAsync(databaseBackupTask);
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex, "Cloud side update of database backup task failed!");

            }

            // Keeps the existing CloudId when the cloud call failed, so an unsynced task stays at
            // 0.
            databaseBackupTask.CloudId = databaseBackupTaskAtCloud?.Id ?? databaseBackupTask.CloudId;

            // Starts as true, so skipping the TaskBase step or finding no TaskBase does not fail
            // the result.
            var taskBaseUpdated = true;

            if (alsoUpdateTaskBase)
            {
                var taskBaseRepository = _lifetimeScope.Resolve<IDataEntityRepository<TaskBase, long>>();

                var taskBase = await taskBaseRepository.GetAsync(databaseBackupTask.TaskId);

                if (taskBase != null)
                {
                    // Mirrors the task's status onto the TaskBase row that shares its TaskId.
                    taskBase.StatusType = databaseBackupTask.StatusType;

                    taskBaseUpdated = await taskBaseRepository.UpdateAsync(taskBase) != null;
                }
            }

            // The local task row is saved only for non-status updates; a status update's result
            // ignores the cloud outcome.
            if (!isStatusUpdate)
                return await databaseBackupTaskRepository.UpdateAsync(databaseBackupTask) != null && databaseBackupTaskAtCloud != null && taskBaseUpdated;

            return taskBaseUpdated;
        }

        /// <summary>
        /// Needs at least one item, and the first item's task must be set; an empty sequence makes
        /// First() throw. The cloud prepare call runs once for that task's CloudId, and a false
        /// reply returns before any item is changed.
        /// </summary>
        public virtual async Task<bool> PrepareDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            var databaseBackupApiClient = _lifetimeScope.Resolve<IDatabaseBackupApiClient>();

            var databaseBackupItemRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>();

            if (!await databaseBackupApiClient.PrepareDatabaseBackupItemsAsync(databaseBackupItems.First().DatabaseBackupTask.CloudId))
                return false;

            foreach (var databaseBackupItem in databaseBackupItems)
            {
                databaseBackupItem.LastErrorMessage = string.Empty;

                // USNTaskManager instances keep each item's status; other managers reset it to the
                // active lookup and stamp the current local time.
                if (this is not USNTaskManager)
                {
                    databaseBackupItem.StatusType = this.Context.Data.Lookup.RowStatusTypeActive;

                    databaseBackupItem.StatusTypeId = databaseBackupItem.StatusType.Id;

                    databaseBackupItem.StatusDate = DateTime.Now;
                }

                // Items are saved one at a time, each with its error message cleared.
                await databaseBackupItemRepository.UpdateAsync(databaseBackupItem);
            }

            return true;
        }

        /// <summary>
        /// The local row is deleted before the cloud call, so if the cloud delete throws, the local
        /// item is already gone.
        /// </summary>
        protected async Task DeleteDatabaseBackupItemAsync(
            DatabaseBackupItem databaseBackupItem)
        {
            await _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupItem, long>>().DeleteAsync(databaseBackupItem);
            await _lifetimeScope.Resolve<IDatabaseBackupApiClient>().DeleteDatabaseBackupItemAsync(databaseBackupItem.CloudId);
        }

        /// <summary>
        /// Matches on TaskId, the TaskBase key, rather than the task's own id; yields the default
        /// when no task matches.
        /// </summary>
        public virtual async Task<DatabaseBackupTask> GetDatabaseBackupTaskByTaskBaseIdAsync(long taskBaseId)
        {
            var databaseBackupTaskRepository = _lifetimeScope.Resolve<IDataEntityRepository<DatabaseBackupTask, long>>();

            return await databaseBackupTaskRepository.FirstOrDefaultAsync(databaseBackupTask => databaseBackupTask.TaskId == taskBaseId);
        }

        /// <summary>
        /// Filters through each history entry's item, so it returns all history of the task's
        /// items, unordered and unpaged.
        /// </summary>
        public virtual async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemsHistoryAsync(long? databaseBackupTaskId)
        {
            return await _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>().ScopeAsync(async (repository) =>
                await repository.QueryAsync(x =>
                x.DatabaseBackupItem.DatabaseBackupTaskId == databaseBackupTaskId));
        }

        /// <summary>
        /// Pages are 1-based and ordered by item id, then item status. For example, with Page 2,
        /// PerPage 20 and 45 matches, it skips 20, takes 20, and reports LastPage as Ceiling(2.25)
        /// = 3.
        /// </summary>
        public virtual async Task<PaginationResponse<DbBackupHistory>> GetDatabaseBackupItemsHistoryAsync(long? databaseBackupTaskId, PaginationRequest paginationRequest)
        {
            return await _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>().ScopeAsync(async (repository) =>
            {
                var query = (await repository.QueryLazyAsync(x =>
                x.DatabaseBackupItem.DatabaseBackupTaskId == databaseBackupTaskId))
                .OrderBy(x => x.DatabaseBackupItem.Id).ThenBy(x => x.DatabaseBackupItem.StatusTypeId);
                // The total is counted on the full filtered query before Skip and Take are
                // applied.
                var total = query.Count();
                return new PaginationResponse<DbBackupHistory>
                {
                    Objects = query.Skip((paginationRequest.Page - 1) * paginationRequest.PerPage).Take(paginationRequest.PerPage).ToList(),
                    PaginationInfo = new PaginationInformation { Page = paginationRequest.Page, PerPage = paginationRequest.PerPage, TotalRecords = total, LastPage = (int)Math.Ceiling(total / (double)paginationRequest.PerPage) }
                };
            });
        }
    }
}
