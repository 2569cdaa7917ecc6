/*
 * Builds progress and timing records for database backup items by combining task-manager data with
 * backup history. Items from the task manager are mapped with AutoMapper into status records, and
 * each record's history is limited to entries that started at or after its task's last execution
 * time. Each history query opens its own repository scope. Those entries supply each record's
 * total size and duration; the completed size comes from the record's status or the current backup
 * file size.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, Interoperability.Domains.DatabaseBackup.Service.IUsnDatabaseBackupService
    {
        #region Get Backup Item Status
        private async Task<List<DatabaseBackupItemStatusInfo>> GetDatabaseBackupItemStatusAsync()
        {
            var databaseBackupItems = (await _taskManager.GetDatabaseBackupItemsAsync(request.Data))
                .ToList();
            var databaseBackupItemStatusInfos = Context.Mapper.Map<IEnumerable<DatabaseBackupItemStatusInfo>>(databaseBackupItems)
                .ToList();
            foreach (var databaseBackupItemStatusInfo in databaseBackupItemStatusInfos)
            {
                // Finds the entry that finishes first, ordered by start time plus Duration
                // seconds. The one-element array lets ScopeAsync return a sequence, and the outer
                // FirstOrDefault unwraps it to that entry or null.
                var startHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => new[]
                    {
                        (await repository.QueryLazyAsync(history =>
                            history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id
                            && history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime))
                            .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                            .FirstOrDefault()
                    }))
                    .FirstOrDefault();
                // Same filter and ordering, but takes the entry that finishes last.
                var lastHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => new[]
                    {
                        (await repository.QueryLazyAsync(history =>
                            history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id
                            && history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime))
                            .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                            .LastOrDefault()
                    }))
                    .LastOrDefault();
                // Takes the last entry in the query's own order, with no sorting applied, unlike
                // the two queries above.
                var lastBackupProcessHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => await repository
                    .QueryLazyAsync(history =>
                        history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id
                        && history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime)))
                    .LastOrDefault();
                // Keeps the mapped total size when no history entry matches.
                databaseBackupItemStatusInfo.TotalBackupFileSize = lastBackupProcessHistory?.Length ?? databaseBackupItemStatusInfo.TotalBackupFileSize;
                // A completed item reports its full total; any other status reads the current size
                // of the file identified by BackupFileId.
                databaseBackupItemStatusInfo.CompletedBackupFileSize = databaseBackupItemStatusInfo.Status == DatabaseBackupStatus.COMPLETED
                    ? databaseBackupItemStatusInfo.TotalBackupFileSize : await GetCurrentFileSizeAsync(databaseBackupItemStatusInfo.BackupFileId);
                var startTime = startHistory?.StartTime ?? DateTime.Now;
                // In-progress statuses end now, or at the start (zero duration) when there is no
                // history. Finished statuses end when the latest entry finishes. For example, a
                // first entry at 10:00 and a latest entry at 10:05 lasting 90 seconds give
                // 10:06:30 and a duration of 6:30. Any other status ends at the start.
                var endTime = Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup => lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupItemStatusInfo.Status)
                    ? (startHistory == null ? startTime : DateTime.Now)
                    : (Context.Data.Lookup.FinishedTaskStatusLookups.Any(lookup => lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupItemStatusInfo.Status) 
                        ? lastHistory?.StartTime.AddSeconds(lastHistory.Duration) ?? DateTime.Now : startTime);
                databaseBackupItemStatusInfo.Duration = endTime - startTime;
            }
            return databaseBackupItemStatusInfos;
        }
        #endregion
    }
}
