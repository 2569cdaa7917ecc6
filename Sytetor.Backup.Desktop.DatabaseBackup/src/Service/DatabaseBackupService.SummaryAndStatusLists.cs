/*
 * Builds display lists for database backup tasks and their items by mapping stored tasks or items
 * to info objects and then filling in timing from backup history records. For each entry, two
 * separate repository scopes fetch the history records that started at or after the entry's last
 * execution time, sorted by end time (start plus duration seconds), taking the earliest and the
 * latest. Those records, the in-progress status lookups and the current clock together give the
 * last execution duration. Item entries also get an upload progress value read from the matching
 * upload task.
 */
using Autofac;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
{
    /// <summary>
    /// Passes request.Data to the task manager unchanged, then adds duration and start time to each
    /// mapped summary.
    /// </summary>
    public async Task<List<DatabaseBackupTaskSummaryInfo>> GetDatabaseBackupTaskSummaryListAsync(
        IServiceRequest<bool> request)
    {
        var databaseBackupTaskSummaryInfoList = Context.Mapper
            .Map<IEnumerable<DatabaseBackupTaskSummaryInfo>>(await _taskManager
                .GetDatabaseBackupTaskListAsync(request.Data))
            .ToList();

        foreach (var databaseBackupTaskSummaryInfo in databaseBackupTaskSummaryInfoList)
        {
            // ScopeAsync returns a one-element array, so the outer FirstOrDefault just unwraps the
            // earliest-ending record, which may be null when no history matches.
            var firstExecutionRecord = (await _dbBackupHistoryRepositoryFactory
                .ScopeAsync(async repository => new[]
                {
                    (await repository.QueryLazyAsync(history =>
                        history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskSummaryInfo.Id &&
                        history.StartTime >= databaseBackupTaskSummaryInfo.LastExecutionTime))
                    .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                    .FirstOrDefault()
                }))
                .FirstOrDefault();
            // Runs in its own repository scope and uses the same filter and ordering as the query
            // above, but keeps the record that ends last.
            var lastExecutionRecord =
                (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => new[]
                {
                    (await repository.QueryLazyAsync(history =>
                        history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskSummaryInfo.Id &&
                        history.StartTime >= databaseBackupTaskSummaryInfo.LastExecutionTime))
                    .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                    .LastOrDefault()
                })).LastOrDefault();

            // The start falls back from the stored time to the first record's start, and then to
            // now.
            var lastExecutionTime = databaseBackupTaskSummaryInfo.LastExecutionTime ??
                                    firstExecutionRecord?.StartTime ?? DateTime.Now;
            // An in-progress task is measured up to now. A finished task with no history gets a
            // zero duration. Otherwise the latest record's end is used: with a start of 10:00 and
            // a last record at 10:05 lasting 120 seconds, the end is 10:07 and the duration is 7
            // minutes.
            var endTime = Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup =>
                lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupTaskSummaryInfo.TaskStatus)
                ? DateTime.Now
                : lastExecutionRecord == null
                    ? lastExecutionTime
                    : lastExecutionRecord.StartTime.AddSeconds(lastExecutionRecord.Duration);

            databaseBackupTaskSummaryInfo.LastExecutionDuration = endTime - lastExecutionTime;
            // Unlike the item version, this leaves LastExecutionTime null when there is no stored
            // time and no matching history.
            databaseBackupTaskSummaryInfo.LastExecutionTime ??= firstExecutionRecord?.StartTime;
        }

        return databaseBackupTaskSummaryInfoList;
    }

    /// <summary>
    /// Uses the task id held in the context as the request data.
    /// </summary>
    public async Task<List<DatabaseBackupItemStatusInfo>?> GetDatabaseBackupItemStatusListAsync()
    {
        return await GetDatabaseBackupItemStatusListAsync(
            new ServiceRequestBase<long?>() { Data = Context.Task.DatabaseBackupTaskId });
    }

    public async Task<List<DatabaseBackupItemStatusInfo>?> GetDatabaseBackupItemStatusListAsync(
        IServiceRequest<long?> request)
    {
        // A null task id returns null rather than an empty list; the local functions below run
        // only when an id is given.
        return request.Data == null ? null : await GetDatabaseBackupItemStatusInfoListAsync();

        async Task<List<DatabaseBackupItemStatusInfo>> GetDatabaseBackupItemStatusInfoListAsync()
        {
            // Items are selected by their task id, and each one is mapped before the history
            // lookup.
            var databaseBackupItemStatusInfoList = Context.Mapper
                .Map<IEnumerable<DatabaseBackupItemStatusInfo>>(
                    await _dbBackupItemRepository.QueryLazyAsync(backupItem => backupItem.DatabaseBackupTaskId == request.Data))
                .ToList();

            foreach (var databaseBackupItemStatusInfo in databaseBackupItemStatusInfoList)
            {
                // History here is filtered by the item's task id rather than by the item, so items
                // of the same task with the same last execution time get the same records.
                var firstExecutionRecord = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => new[]
                {
                    (await repository.QueryLazyAsync(history =>
                        history.DatabaseBackupTaskId == databaseBackupItemStatusInfo.DatabaseBackupTaskId &&
                        history.StartTime >= databaseBackupItemStatusInfo.LastExecutionTime))
                    .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                    .FirstOrDefault()
                })).FirstOrDefault();
                var lastExecutionRecord = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => new[]
                {
                    (await repository.QueryLazyAsync(history =>
                        history.DatabaseBackupTaskId == databaseBackupItemStatusInfo.DatabaseBackupTaskId &&
                        history.StartTime >= databaseBackupItemStatusInfo.LastExecutionTime))
                    .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                    .LastOrDefault()
                })).LastOrDefault();
                // Runs one upload-task lookup per item, keyed by the item's file id.
                databaseBackupItemStatusInfo.Progress = await GetProgressAsync(databaseBackupItemStatusInfo.FileId);

                var lastExecutionTime = databaseBackupItemStatusInfo.LastExecutionTime ??
                                        firstExecutionRecord?.StartTime ?? DateTime.Now;
                // Uses the same end-time rule as the task summary: now while in progress, zero
                // duration without history, otherwise the end of the latest record.
                var endTime = Context.Data.Lookup.InProgressTaskStatusLookups
                    .Any(lookup =>
                        lookup.AsEnumeration<DatabaseBackupStatus>() == databaseBackupItemStatusInfo.TaskStatus)
                    ? DateTime.Now
                    : lastExecutionRecord == null
                        ? lastExecutionTime
                        : lastExecutionRecord.StartTime.AddSeconds(lastExecutionRecord.Duration);

                databaseBackupItemStatusInfo.LastExecutionDuration = endTime - lastExecutionTime;
                // Unlike the task summary, this always leaves a value here, falling back to now.
                databaseBackupItemStatusInfo.LastExecutionTime ??= firstExecutionRecord?.StartTime ??
                                                                   DateTime.Now;
            }

            return databaseBackupItemStatusInfoList;
        }

        // Multiplies the upload task's VersionLength by its Progress and truncates the product to
        // long. Returns 0 when no upload task has this file id.
        async Task<long> GetProgressAsync(long fileId)
        {
            var foundUploadTask = await _uploadTaskRepository.FirstOrDefaultAsync(uploadTask =>
                uploadTask.FileId == fileId);
            return foundUploadTask != null
                ? (long)(foundUploadTask.VersionLength * foundUploadTask.Progress)
                : 0L;
        }
    }
}
