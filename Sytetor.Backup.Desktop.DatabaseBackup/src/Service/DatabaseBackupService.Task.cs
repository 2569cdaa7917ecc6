/*
 * Builds a status report for database backup items: it loads the items for the requested key, maps
 * them to status records, then fills in each record's file sizes and elapsed time from its backup
 * history entries. Each record is handled in turn, with history looked up in separate repository
 * scopes.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService
    {
        /// <summary>
        /// The nullable key in request.Data is passed unchanged to the task manager, which chooses
        /// the items.
        /// </summary>
        public async Task<List<DatabaseBackupItemStatusInfo>> RequestGetDatabaseBackupItemsByStatusAsync(IMessage<long?> request)
        {
            var databaseBackupItems = (await _taskManager.GetDatabaseBackupItemsAsync(request.Data)).ToList();
            var result = Context.Mapper.Map<IEnumerable<DatabaseBackupItemStatusInfo>>(databaseBackupItems).ToList();
            foreach (var databaseBackupItemStatusInfo in result)
            {
                // History entries count only if they started at or after the task's last
                // execution, and are ordered by end time, which is StartTime plus Duration in
                // seconds. This takes the earliest-ending entry, or null if there is none.
                var startHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => {
                    var querible = await repository.QueryLazyAsync(history => history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id && history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime);
                    return new[] { querible.OrderBy(history => history.StartTime.AddSeconds(history.Duration)).FirstOrDefault() };
                })).FirstOrDefault();

                // Same filter and order, but takes the latest-ending entry. It supplies the finish
                // time for finished statuses.
                var lastHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => {
                    var querible = await repository.QueryLazyAsync(history => history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id && history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime);
                    return new[] { querible.OrderBy(history => history.StartTime.AddSeconds(history.Duration)).LastOrDefault() };
                })).LastOrDefault();

                var lastActiveHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => {
                    var querible = await repository.QueryLazyAsync(history => history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id && history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime);
                    return new[] { querible.OrderBy(history => history.StartTime.AddSeconds(history.Duration)).LastOrDefault() };
                })).LastOrDefault();

                // If no history matches, the mapped total size is kept.
                databaseBackupItemStatusInfo.TotalBackupFileSize = lastActiveHistory?.Length ?? databaseBackupItemStatusInfo.TotalBackupFileSize;
                // A Backupped item counts as fully done, so its completed size equals the total
                // without asking for the file size.
                databaseBackupItemStatusInfo.CompletedBackupFileSize = databaseBackupItemStatusInfo.Status == DatabaseBackupStatus.Backupped
                    ? databaseBackupItemStatusInfo.TotalBackupFileSize
                    : await GetFinisedBackupFileSizeAsync(databaseBackupItemStatusInfo.BackupFileId);

                // With no matching history, the start falls back to the current time.
                var fallbackTime = startHistory?.StartTime ?? DateTime.Now;
                // For an in-progress status, time runs up to now. For a finished status, it ends
                // at the latest entry's end. For any other status, finish equals start.
                var finishTime = Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupItemStatusInfo.Status)
                    ? startHistory != null
                        ? DateTime.Now
                        : fallbackTime
                    : Context.Data.Lookup.FinishedTaskStatusLookups.Any(lookup =>
                        lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupItemStatusInfo.Status)
                        ? lastHistory != null
                            ? lastHistory.StartTime.AddSeconds(lastHistory.Duration)
                            : DateTime.Now
                        : fallbackTime;
                // Example: earliest start at 10:00 and latest entry at 10:05 lasting 120 seconds
                // give a finished duration of 7 minutes.
                databaseBackupItemStatusInfo.Duration = finishTime - fallbackTime;
            }
            return result;
        }
    }
}
