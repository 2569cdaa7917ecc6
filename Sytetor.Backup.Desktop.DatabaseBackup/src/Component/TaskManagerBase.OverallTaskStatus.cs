/*
 * Recomputes a database backup task's overall status from the statuses of its backup items,
 * measures how long its latest run has taken, and saves the task only when its status or its
 * completed/total counter has changed. Status ids are grouped by the lookup sets on
 * Context.Data.Lookup (in progress, finished, successful, inactive). The run's start comes from
 * the schedule's last execution time, or else from the task's backup history. The method returns
 * whether the status changed.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
{
    #region TaskManager
    public virtual async Task<bool> CheckOverallTaskStatusAsync(long databaseBackupTaskId)
    {
        var databaseBackupTask = await GetDatabaseBackupTaskAsync(databaseBackupTaskId);

        // Read before the status is reassigned, so the end of a run can be detected further down.
        var databaseBackupTaskWasInProgress =
            Context.Data.Lookup.InProgressTaskStatusLookups
                .Any(lookup => lookup.Id == databaseBackupTask.StatusTypeId);

        var databaseBackupItems = (await GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).ToList();

        var finishedTaskStatusIds = Context.Data.Lookup.FinishedTaskStatusLookups.Select(lookup => lookup.Id);

        var successfulTaskStatusIds = Context.Data.Lookup.SuccessfulTaskStatusLookups.Select(lookup => lookup.Id);

        var inactiveTaskStatusIds = Context.Data.Lookup.InactiveTaskStatusLookups.Select(lookup => lookup.Id);

        // Kept so the recomputed status can be compared against the stored one.
        var currentStatusId = databaseBackupTask.StatusTypeId;

        if (databaseBackupItems.All(dbbi =>
            !dbbi.IsBackupEnabled || dbbi.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusDisabled.Id ||
            finishedTaskStatusIds.Contains(dbbi.StatusTypeId)))
        {
            // Every item is disabled or finished here, and the checks run in this order: all items
            // disabled gives Passive (an empty item list also lands here); any enabled item still
            // in progress gives InProgress; all enabled items successful gives Successful; any
            // cancelled item gives Cancelled; anything else gives Failed. For example, three
            // enabled items with two successful and one cancelled end as Cancelled.
            databaseBackupTask.StatusType = databaseBackupItems.All(dbbi => !dbbi.IsBackupEnabled)
                ? Context.Data.Lookup.DatabaseBackupStatusPassive
                : databaseBackupItems.Any(dbbi => dbbi.IsBackupEnabled &&
                                                  Context.Data.Lookup.InProgressTaskStatusLookups.Any(lookup =>
                                                      lookup.Id == dbbi.StatusTypeId))
                    ? Context.Data.Lookup.DatabaseBackupStatusInProgress
                    : databaseBackupItems.All(dbbi => !dbbi.IsBackupEnabled ||
                                                      successfulTaskStatusIds.Contains(dbbi.StatusTypeId))
                        ? Context.Data.Lookup.DatabaseBackupStatusSuccessful
                        : databaseBackupItems.Any(dbbi =>
                            dbbi.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusCancelled.Id)
                            ? Context.Data.Lookup.DatabaseBackupStatusCancelled
                            : Context.Data.Lookup.DatabaseBackupStatusFailed;
        }
        else if (databaseBackupItems.Any(dbbi => dbbi.IsBackupEnabled &&
                                                 Context.Data.Lookup.InProgressTaskStatusActualLookups.Any(lookup =>
                                                     lookup.Id == dbbi.StatusTypeId)))
        {
            // Reached while some items are still unfinished and an enabled item has a status in
            // the in-progress "actual" lookup set.
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusInProgress;
        }
        else if (databaseBackupItems.All(dbbi => inactiveTaskStatusIds.Contains(dbbi.StatusTypeId)))
        {
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusPassive;
        }
        else if (databaseBackupItems.All(dbbi =>
                     dbbi.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusCreated.Id))
        {
            // If none of these branches matches, StatusType keeps the value it was loaded with.
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusCreated;
        }

        try
        {
            Logger.LogDebug("Trying to calculate duration");
            // The repository is reached through a factory resolved from the lifetime scope and
            // used only inside ScopeAsync.
            var repositoryFunc = _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>();

            // This query runs only when the schedule has no last execution time. It takes the
            // task's history entry with the earliest end (start plus Duration seconds) and uses
            // its start time. With no history at all, it falls back to the current time.
            var lastExecutionTimeOfTask =
                databaseBackupTask.Task.TaskSchedule.LastExecutionTime ??
                (await repositoryFunc.ScopeAsync(async repository =>
                {
                    var databaseBackupHistory = await repository.QueryLazyAsync(history =>
                        history.DatabaseBackupItem.DatabaseBackupTask.Id == databaseBackupTask.Id &&
                        (databaseBackupTask.Task.TaskSchedule.LastExecutionTime == null ||
                         history.StartTime >= databaseBackupTask.Task.TaskSchedule.LastExecutionTime));

                    return new[]
                    {
                        databaseBackupHistory.OrderBy(history => history.StartTime.AddSeconds(history.Duration))
                            .FirstOrDefault()
                    };
                })).FirstOrDefault()?.StartTime ?? DateTime.Now;

            var now = DateTime.Now;
            // A duration is stored only for a start in the past, e.g. a start at 10:00 checked at
            // 10:05 gives 5 minutes.
            if (now > lastExecutionTimeOfTask)
            {
                databaseBackupTask.LastExecutionDuration = now - lastExecutionTimeOfTask;
            }
            else
            {
                databaseBackupTask.LastExecutionDuration = null;
            }
        }
        catch (Exception ex)
        {
            // A failure here only clears the duration, so the status update still goes ahead.
            Logger.LogDebug("Error while calculating last execution duration {ex}", ex.Message);
            databaseBackupTask.LastExecutionDuration = null;
        }

        // The status is copied to the id and to the parent Task, so both records agree.
        databaseBackupTask.StatusTypeId = databaseBackupTask.StatusType.Id;
        databaseBackupTask.Task.StatusType = databaseBackupTask.StatusType;
        databaseBackupTask.Task.StatusTypeId = databaseBackupTask.Task.StatusType.Id;

        var hasTaskStatusChanged = !(currentStatusId == databaseBackupTask.StatusTypeId);
        var oldValueCompletedAndTotal = databaseBackupTask.CompletedAndTotal;
        // Written as "successful/enabled": two successful items out of three enabled ones give
        // "2/3". The first count includes every item with a successful status.
        databaseBackupTask.CompletedAndTotal =
            $"{databaseBackupItems.Count(item => successfulTaskStatusIds.Contains(item.StatusTypeId))}/{databaseBackupItems.Count(dbbi => dbbi.IsBackupEnabled)}";

        if (databaseBackupTaskWasInProgress &&
            Context.Data.Lookup.InProgressTaskStatusLookups.All(lookup =>
                lookup.Id != databaseBackupTask.StatusTypeId))
        {
            // Logs the moment a task that was in progress has moved to a status outside the
            // in-progress set.
            Logger.LogDebug("Database backup task overall execution ended. Task: {TaskName}",
                databaseBackupTask.Task.Name);
            hasTaskStatusChanged = true;
        }

        if (hasTaskStatusChanged || !oldValueCompletedAndTotal.Equals(databaseBackupTask.CompletedAndTotal))
        {
            try
            {
                // Update errors are logged and not rethrown, so the caller still gets the computed
                // change flag.
                await UpdateDatabaseBackupTaskAsync(databaseBackupTask, true, hasTaskStatusChanged);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Database backup task update failed!");
            }
        }

        return hasTaskStatusChanged;
    }
    #endregion
}
