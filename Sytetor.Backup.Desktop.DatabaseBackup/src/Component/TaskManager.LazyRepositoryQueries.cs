/*
 * Read queries for database backup history and items. Each method opens a scope on a repository
 * factory and runs its count or query through the scoped repository. Each turns the results into a
 * list or a page response before the scope ends. The paged history query also counts the task's
 * rows separately, so callers get one page plus the task's full row count.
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
    #region DataOperations

    /// <summary>
    /// The count and the page query are separate round trips on the same scoped repository. The
    /// count filters only by task id, so TotalItemCount covers all of the task's history, not just
    /// what the page filter keeps.
    /// </summary>
    public async Task<PaginationResponse<DbBackupHistory>> GetDatabaseBackupItemsHistoryAsync(
        long? databaseBackupTaskId,
        PaginationRequest paginationRequest)
    {
        return await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository =>
        {
            // Item count at database
            var totalDatabaseBackupItemHistoryCountAtDB = await repository.CountAsync(
                dbbih =>
                    dbbih.DatabaseBackupTaskId == databaseBackupTaskId
            );
            // The If step adds its extra Where only when LastFetchedItemIndex is above zero. For 0
            // or a negative index, the page starts from every history row of the task.
            var selectedDatabaseBackupItems = await repository.QueryLazyContinuationAsync(
                query => query
                    .If(
                        paginationRequest.LastFetchedItemIndex > 0,
                        query => query.Where(dbbih => dbbih.Id == paginationRequest.LastFetchedItemIndex))
                    .Where(dbbih => dbbih.DatabaseBackupTaskId == databaseBackupTaskId)
                    .Include(
                        x => x.DatabaseBackupItem,
                        includes: new IncludePath[]
                        {
                            new IncludePath
                            {
                                // Both paths hang off DatabaseBackupItem, so each returned history
                                // row carries its item together with the item's task and status
                                // type.
                                Path = new Expression<Func<DbBackupHistory, object?>>[]
                                {
                                    dbbih => dbbih.DatabaseBackupItem.DatabaseBackupTask,
                                    dbbih => dbbih.DatabaseBackupItem.StatusType
                                }
                            }
                        }),
                paginationRequest);

            return new PaginationResponse<DbBackupHistory>
            {
                DataCollection = selectedDatabaseBackupItems,
                TotalItemCount = totalDatabaseBackupItemHistoryCountAtDB
            };
        });
    }
    #endregion

    /// <summary>
    /// A null databaseBackupItemId makes the first half of the condition true, so every history row
    /// is returned; any other value keeps only that item's rows. ToList runs inside the scope, so
    /// the list is complete before the scope ends.
    /// </summary>
    public async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemHistoryAsync(
        long? databaseBackupItemId)
        => await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => (await repository.QueryLazyAsync(
            expression: dbbi => (
                    databaseBackupItemId == null || dbbi.DatabaseBackupItemId == databaseBackupItemId
                ),
            includes: new IncludePath[]
            {
                new IncludePath
                {
                    Path = new Expression<Func<DbBackupHistory, object?>> [] {
                        dbbi => dbbi.DatabaseBackupItem.DatabaseBackupTask
                    }
                }
            })).ToList());

    /// <summary>
    /// Matches items whose backup file's CloudId equals cloudFileId, listed inside the scope; when
    /// nothing matches, the result is an empty list.
    /// </summary>
    public async Task<IEnumerable<DatabaseBackupItem>> GetDatabaseBackupItemsByCloudFileId(
        long cloudFileId)
        => await _databaseBackupItemRepositoryFactory.ScopeAsync(async repository =>
            (await repository.QueryLazyAsync(
                expression: dbbi => dbbi.BackupFile.CloudId == cloudFileId)).ToList());

}
