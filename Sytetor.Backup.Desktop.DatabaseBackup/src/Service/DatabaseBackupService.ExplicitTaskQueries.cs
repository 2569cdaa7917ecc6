/*
 * Implements two read queries of the database backup service: one loads a single task with its
 * enabled items and maps both into a DTO, the other maps task summaries and fills in a missing
 * last-execution duration from backup history records. Both read through the task manager and
 * Context.Mapper, and the second opens two repository scopes for each summary that has no
 * duration.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.FileSystem;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.TaskManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
{
    async Task<DatabaseBackupTaskInfo> IDatabaseBackupService.GetDatabaseBackupTaskAsync(IServiceRequest<long> request)
    {
        // The request payload is the task id; a null result is turned into a component exception
        // rather than returned.
        DatabaseBackupTask? databaseBackupTaskAsync = await this._taskManager.GetDatabaseBackupTaskAsync(request.Data);

        if (databaseBackupTaskAsync == null)
            throw Context.MessageFactory.CreateComponentException(this, $"Database backup task not found!");

        // Items with IsBackupEnabled false are left out, so DatabaseList holds only the enabled
        // databases.
        IEnumerable<DatabaseBackupItem> source = (await this._taskManager.GetDatabaseBackupItemsAsync(databaseBackupTaskAsync.Id)).Where(dbbi => dbbi.IsBackupEnabled);

        DatabaseBackupTaskInfo result = Context.Mapper.Map<DatabaseBackupTaskInfo>(databaseBackupTaskAsync);

        result.DatabaseList = Context.Mapper.Map<IEnumerable<DatabaseBackupItemInfo>>(source.ToList());

        return result;
    }


    async Task<List<DatabaseBackupTaskSummaryInfo>> IDatabaseBackupService.GetDatabaseBackupTasksAsync(IServiceRequest<bool> request)
    {
        List<DatabaseBackupTaskSummaryInfo> list = Context.Mapper.Map<IEnumerable<DatabaseBackupTaskSummaryInfo>>(await this._taskManager.GetDatabaseBackupTasksAsync(request.Data)).ToList();

        // Only summaries without LastExecutionDuration are processed; ToList copies the filtered
        // set first, because the loop body assigns LastExecutionDuration, which the Where
        // predicate reads.
        foreach (DatabaseBackupTaskSummaryInfo databaseBackupTaskSummaryInfo in list.Where(op => op.LastExecutionDuration.HasValue == false).ToList())
        {
            // Both queries match history of this task's items starting at or after
            // LastExecutionTime and order it by end time (start plus Duration seconds); this one
            // takes the earliest-ending record, the next one the latest-ending.
            DbBackupHistory? lastHistories = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository =>
            {
                IQueryable<DbBackupHistory> lastExecutedHistories = await repository.QueryLazyAsync(predicate: history => history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskSummaryInfo.Id && history.StartTime >= databaseBackupTaskSummaryInfo.LastExecutionTime);

                return new[] { lastExecutedHistories.OrderBy(history => history.StartTime.AddSeconds(history.Duration)).FirstOrDefault() };
            })).FirstOrDefault();

            DbBackupHistory? finishHistories = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository =>
            {
                IQueryable<DbBackupHistory> lastExecutedHistories = await repository.QueryLazyAsync(predicate: history => history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskSummaryInfo.Id && history.StartTime >= databaseBackupTaskSummaryInfo.LastExecutionTime);

                return new[] { lastExecutedHistories.OrderBy(history => history.StartTime.AddSeconds(history.Duration)).LastOrDefault() };
            })).LastOrDefault();

            // The start falls back from LastExecutionTime to the earliest-ending history's start,
            // then to the current time.
            DateTime dateTime1 = databaseBackupTaskSummaryInfo.LastExecutionTime ?? lastHistories?.StartTime ?? DateTime.Now;

            // The end is the current time while the status is one of the in-progress lookups;
            // otherwise it is the latest history's end, or the start itself when none exists (zero
            // duration). Example: start 10:00, latest history starting 10:05 with Duration 120
            // gives end 10:07 and a 7-minute duration.
            DateTime dateTime2 = Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupTaskSummaryInfo.TaskStatus) ? DateTime.Now : (finishHistories == null ? dateTime1 : finishHistories.StartTime.AddSeconds(finishHistories.Duration));

            databaseBackupTaskSummaryInfo.LastExecutionDuration = dateTime2 - dateTime1;

            // LastExecutionTime is filled only after the duration is computed, and only when it
            // was missing.
            if (databaseBackupTaskSummaryInfo.LastExecutionTime == null)
                databaseBackupTaskSummaryInfo.LastExecutionTime = lastHistories?.StartTime;
        }
        return list;
    }
}
