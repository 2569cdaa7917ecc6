/*
 * Builds the list of USN database backup task summaries shown to callers, filling in each task's
 * last run duration from its backup history. Task summaries are fetched from the task manager and
 * mapped, then each one is enriched with two history queries. Those queries find the earliest and
 * the latest history entry, by finish time, at or after the task's last execution time.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models.USN;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
    {
        public Task<List<UsnDbBackupTaskSummary>> GetUsnDatabaseBackupTaskListAsync()
        {
            var request = ServiceRequestFactory.Create(true);

            // All work runs on the thread pool, and the tasks are returned only after every
            // summary has been updated.
            return Task.Run(async () =>
            {
                var databaseBackupTasksResponse = await _taskManager.GetDatabaseBackupTaskListAsync(request.Data);

                var tasks = Context.Mapper.Map<IEnumerable<UsnDbBackupTaskSummary>>(databaseBackupTasksResponse).ToList();

                foreach (var databaseBackupTaskSummaryInfo in tasks)
                {
                    // Finish time is StartTime plus Duration in seconds, so FirstOrDefault picks
                    // the entry that finished earliest; the one-element array is then unwrapped,
                    // giving null when no history matches.
                    var lastSuccededHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository =>
                        new[]
                        {
                            (await repository.QueryLazyAsync(history => history.DatabaseBackupItem.DatabaseBackupTask.Id ==
                                databaseBackupTaskSummaryInfo.Id
                                && history.StartTime >=
                                    databaseBackupTaskSummaryInfo.LastExecutionTime))
                                .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                                .FirstOrDefault()
                        })).FirstOrDefault();

                    // Same query as above, but LastOrDefault takes the entry that finished latest,
                    // which marks the end of the run.
                    var lastForFailedHistory = (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository =>
                        new[]
                        {
                            (await repository.QueryLazyAsync(history => history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTaskSummaryInfo.Id
                                    && history.StartTime >=
                                        databaseBackupTaskSummaryInfo.LastExecutionTime))
                                .OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                                .LastOrDefault()
                        }))
                        .LastOrDefault();

                    // Falls back to the earliest history start, then to the current time.
                    var startTime = databaseBackupTaskSummaryInfo.LastExecutionTime
                        ?? lastSuccededHistory?.StartTime
                        ?? DateTime.Now;

                    // A task whose status matches an in-progress lookup is measured up to now.
                    // Otherwise the end is the latest entry's finish, or startTime when there is
                    // no history, which gives a zero duration.
                    var finishTime = Context.Data.Lookup.InProgressTaskStatusLookups
                        .Any(lookup => lookup.AsEnumeration<DatabaseBackupStatus>() ==
                                databaseBackupTaskSummaryInfo.TaskStatus)
                       ? DateTime.Now
                       : lastForFailedHistory?.StartTime.AddSeconds(lastForFailedHistory.Duration) ?? startTime;

                    // Example: start 10:00:00, latest entry starting 10:05:00 with Duration 120
                    // finishes at 10:07:00, giving 7 minutes.
                    databaseBackupTaskSummaryInfo.LastExecutionDuration = finishTime - startTime;
                    // Fills LastExecutionTime only if it was unset, after the duration has been
                    // computed.
                    databaseBackupTaskSummaryInfo.LastExecutionTime ??= lastSuccededHistory?.StartTime;
                }

                return tasks;
            });
        }
    }
}
