/*
 * Prepares backup items for a run, lists backup tasks and pages through backup history for the
 * task manager. Item preparation first asks the remote backup API to prepare the task's items, and
 * only on success resets each item to the active status. Task listing loads tasks from a scoped
 * repository, then marks any task whose id is in `_taskChangeList` as updating locally. History
 * paging runs a count and a page query with the same task filter, then wraps both in a pagination
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.DatabaseBackup.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    /// <summary>
    /// Task Manager
    /// </summary>
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// Save database backup item for backup process
        /// </summary>
        /// <param name="databaseBackupItems">Database backup items</param>
        /// <returns>Task</returns>
        public async Task<bool> PrepareDatabaseBackupItemsAsync(IEnumerable<DatabaseBackupItem> databaseBackupItems)
        {
            // The cloud id of the first item's task stands for the whole batch; an empty sequence
            // makes `First` throw before any API call.
            DatabaseBackupTask databaseBackupTask = databaseBackupItems.First().DatabaseBackupTask;
            // When the remote prepare call returns false, no local item is touched.
            if (!await _databaseBackupApiClient.PrepareDatabaseBackupItemsAsync(databaseBackupTask.CloudId))
            {
                return false;
            }

            foreach (DatabaseBackupItem databaseBackupItem in databaseBackupItems)
            {
                // Each item's previous error is cleared, `StatusTypeId` is kept in step with the
                // new active `StatusType`, and the status date takes local time before saving.
                databaseBackupItem.LastErrorMessage = string.Empty;
                databaseBackupItem.StatusType = Context.Data.Lookup.RowStatusTypeActive;
                databaseBackupItem.StatusTypeId = databaseBackupItem.StatusType.Id;
                databaseBackupItem.StatusDate = DateTime.Now;
                await _databaseBackupItemRepository.UpdateAsync(databaseBackupItem);
            }

            return true;
        }

        /// <summary>
        /// Get database backup task
        /// </summary>
        /// <param name="isDeleted">Is deleted</param>
        /// <returns>Database backup task list</returns>
        public async Task<IEnumerable<DatabaseBackupTask>> GetDatabaseBackupTasksAsync(bool isDeleted)
        {
            IEnumerable<DatabaseBackupTask>? x;
            // False asks the repository for non-deleted tasks only; true calls `GetAllAsync`
            // without that filter.
            if (isDeleted == false)
            {
                x = await _databaseBackupTaskRepositoryFactory.ScopeAsync(async repository => await repository.GetAllAsync(isDeleted: false));
            }
            else
            {
                x = await _databaseBackupTaskRepositoryFactory.ScopeAsync(async repository => await repository.GetAllAsync());
            }

            // The updating status is applied in memory and not saved. Ids with no matching task
            // are skipped. If several tasks share a `TaskBaseId`, only the first is marked.
            foreach (long taskId in _taskChangeList)
            {
                DatabaseBackupTask? database = x.FirstOrDefault(x => x.TaskBaseId == taskId);
                if (database != null)
                {
                    database.StatusType = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating;
                    database.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusLocalUpdating.Id;
                }
            }

            return x;
        }

        /// <summary>
        /// Get database backup histories paginated
        /// </summary>
        /// <param name="databaseBackupTaskId">Database backup task Id</param>
        /// <param name="paginationRequest">Pagination request</param>
        /// <returns>Pagination response</returns>
        public async Task<PaginationResponse<DbBackupHistory>> GetDbBackupHistoriesAsync(long? databaseBackupTaskId, PaginationRequest paginationRequest)
        {
            // A null task id matches every history row, so the total counts all histories;
            // otherwise only rows under that task are counted.
            int count = await _dbBackupHistoryRepository.CountAsync(dbs => databaseBackupTaskId == null || dbs.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId);
            // Pages are zero-based: Page 2 with PerPage 10 skips 20 rows and returns at most 10,
            // ordered by `CompletedDate` ascending.
            IEnumerable<DbBackupHistory> resultSet = await _dbBackupHistoryRepositoryFactory.ScopeAsync(async (repository) =>
                await repository.GetAllAsync(
                    expression: dbs => databaseBackupTaskId == null || dbs.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskId,
                    skipCount: paginationRequest.Page * paginationRequest.PerPage,
                    sortDefinition: new Interoperability.Domains.DataAccess.Contracts.DataRepository.SortDefinition<DbBackupHistory>
                    {
                        SortsBy = new List<(Expression<Func<DbBackupHistory, object>> Expression, Interoperability.Domains.DataAccess.Enum.SortDirectionType Direction)>
                        {
                            (dbs => dbs.CompletedDate, Interoperability.Domains.DataAccess.Enum.SortDirectionType.Ascending)
                        }
                    },
                    maxResultCount: paginationRequest.PerPage));

            // The total from the separate count query, not the page size, drives the pagination
            // information.
            PaginationInformation paginationInformation = Context.ObjectFactory.CreatePaginationInformation(paginationRequest.Page, paginationRequest.PerPage, count);
            return Context.ObjectFactory.CreateDbBackupHistoryPageResponse(resultSet, paginationInformation);
        }
    }
}
