/*
 * Both methods are read-only queries that open a repository through a factory's ScopeAsync for
 * each step. GetDatabaseBackupItemsAsync builds one filter from the request, counts the matches
 * and, only if there are any, runs a paged query. That query projects each item together with its
 * task and metadata, sorts the rows and maps their status fields.
 * GetDatabaseBackupItemsHistoryAsync reads history rows, optionally limited to one task, and sorts
 * them newest first by the first date each row has set.
 */
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskManager : TaskManagerBase, ITaskManager
    {
        /// <summary>
        /// The count and the paged query run in two separate ScopeAsync calls, one after the other,
        /// so each gets its own repository.
        /// </summary>
        public async Task<PaginationResponse<DatabaseBackupItemInfo>> GetDatabaseBackupItemsAsync(DatabaseBackupItemRequest request)
        {
            // The same predicate object is passed to both CountAsync and QueryAsync, so the count
            // and the page apply the same filter.
            var predicate = DatabaseBackupItemRequestBuilder.BuildPredicate(request);
            var count = await _databaseBackupItemRepositoryFactory.ScopeAsync(async (repository) => await repository.CountAsync(predicate));
            // An empty match returns a default response without running the paged query.
            if (count == 0) return new PaginationResponse<DatabaseBackupItemInfo>();
            // Items are sorted by whether their task is in progress, then uploaded items come
            // before the rest, then by upload progress, highest first.
            return await _databaseBackupItemRepositoryFactory.ScopeAsync(async (repository) => (await repository.QueryAsync(predicate, request.PageSize, request.Page, static x => new DatabaseBackupItemInfo { DatabaseBackupItem = x, DatabaseBackupTask = x.DatabaseBackupTask, DatabaseBackupTaskType = x.DatabaseBackupTask.TaskType, DatabaseMetaData = x.DatabaseMetaData, DatabaseName = x.DatabaseMetaData.DatabaseName, ServerInstance = x.DatabaseBackupTask.ServerInstance }, x => x.OrderByDescending(y => y.DatabaseBackupTask.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusInProgress.Id ? 0 : 1).ThenBy(y => y.SubStatusTypeId == Context.Data.Lookup.DatabaseBackupItemSubStatusUploaded.Id ? 0 : 1).ThenByDescending(y => GetUploadQueueItemProgressStatus(y)))).AsPagination(_mapper.For<DatabaseBackupItemInfo>(x => {
                // The item status shown is the name of the item's sub-status type, not its
                // StatusType; StatusType is used only as the fallback for BackupRestoreStatus
                // below.
                x.Map(y => y.DatabaseBackupItemStatus, y => y.DatabaseBackupItem.SubStatusType.Name);
                // A non-empty restore description takes the place of the item's status name.
                x.Map(y => y.BackupRestoreStatus, y => string.IsNullOrEmpty(y.BackupRestoreDescription) ? y.DatabaseBackupItem.StatusType.Name : y.BackupRestoreDescription);
            }))).ConfigureAwait(false);
        }
        /// <summary>
        /// The result is a list that is already sorted, not a lazy query.
        /// </summary>
        public async Task<IEnumerable<DbBackupHistory>> GetDatabaseBackupItemsHistoryAsync(long? databaseBackupTaskId)
        {
            // ToList runs inside the scope callback, so the rows are read and sorted before
            // ScopeAsync returns.
            return await _dbBackupHistoryRepositoryFactory.ScopeAsync(async (repository) =>
            {
                // A null task id matches every history row.
                return (await repository.QueryAsync(x => !databaseBackupTaskId.HasValue || x.TaskId == databaseBackupTaskId))
                    .OrderByDescending(task =>
                    {
                        // Newest first, using the finish date, or the start date if there is no
                        // finish date, or the creation date if neither is set.
                        if (task.BackupFinishDate.HasValue)
                            return task.BackupFinishDate;

                        // For example, a row finished at 10:00 sorts below a row with no finish
                        // date that started at 11:00.
                        if (task.BackupStartDate.HasValue)
                            return task.BackupStartDate;

                        // This is reached only when both backup dates are null.
                        return task.CreationDate;
                    })
                    .ToList();
            }).ConfigureAwait(false);
        }
    }
}
