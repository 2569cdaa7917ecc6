/*
 * Recomputes a backup task's status and progress from its items' statuses, and saves it only when
 * something visible changed. Monitor loads the task and its items and picks a new status from the
 * items. It then measures the run's duration from the schedule's last execution time, or failing
 * that from the latest successful history entry. It copies the status onto the linked task and
 * rebuilds a finished/enabled count. It returns whether the status changed or a run just left an
 * in-progress state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public abstract partial class TaskManagerBase : EntityComponentBase<IDatabaseBackupContext>
{
    public async Task<bool> Monitor(long databaseBackupTaskId)
    {
        var databaseBackupTask = await GetDatabaseBackupTaskAsync(databaseBackupTaskId);
        var toBeMarkedForAsInProgress = Context.Data.Lookup.InProgressTaskStatusLookups
            .Any(lookup => lookup.Id == databaseBackupTask.StatusTypeId);
        var databaseBackupItems = (await GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).ToList();
        var finishedTaskStatusIds = Context.Data.Lookup.FinishedTaskStatusLookups.Select(lookup => lookup.Id);
        var successfulTaskStatusIds = Context.Data.Lookup.SuccessfulTaskStatusLookups.Select(lookup => lookup.Id);
        var inactiveTaskStatusIds = Context.Data.Lookup.InactiveTaskStatusLookups.Select(lookup => lookup.Id);
        var currentStatusCode = databaseBackupTask.StatusTypeId;
        // With no items, All is true here and again on the next check, so an empty task becomes
        // Passive.
        if (databaseBackupItems.All(dbbi => finishedTaskStatusIds.Contains(dbbi.StatusTypeId)))
        {
            // Checked in order, and the first match wins: all items disabled gives Passive, then
            // any InProgress, then all Successful, then any Cancelled, and otherwise Failed.
            databaseBackupTask.StatusType = databaseBackupItems.All(dbbi => !dbbi.IsBackupEnabled)
                ? Context.Data.Lookup.DatabaseBackupStatusPassive
                : databaseBackupItems.Any(dbbi => dbbi.StatusTypeId == (long)DatabaseBackupStatus.InProgress)
                    ? Context.Data.Lookup.DatabaseBackupStatusInProgress
                    : databaseBackupItems.All(dbbi => dbbi.StatusTypeId == (long)DatabaseBackupStatus.Successful)
                        ? Context.Data.Lookup.DatabaseBackupStatusSuccessful
                        : databaseBackupItems.Any(dbbi => dbbi.StatusTypeId == (long)DatabaseBackupStatus.Cancelled)
                            ? Context.Data.Lookup.DatabaseBackupStatusCancelled
                            : Context.Data.Lookup.DatabaseBackupStatusFailed;
        }
        else if (databaseBackupItems.Any(dbbi => affectedDatabaseBackupStatusCodes.Contains(dbbi.StatusTypeId)))
        {
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusInProgress;
        }
        else if (databaseBackupItems.All(dbbi => inactiveTaskStatusIds.Contains(dbbi.StatusTypeId)))
        {
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusPassive;
        }
        else if (databaseBackupItems.All(dbbi => successfulTaskStatusIds.Contains(dbbi.StatusTypeId)))
        {
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusCreated;
        }

        try
        {
            Logger.LogDebug("Trying to calculate duration");
            var databaseBackupHistoryRepository =
                _lifetimeScope.Resolve<Func<IDataEntityRepository<DbBackupHistory, long>>>();
            DateTime? databaseBackupTaskStartTime;
            if (databaseBackupTask.Task.TaskSchedule.LastExecutionTime == null)
            {
                // Uses the newest successful history entry, since the list is sorted by StartTime
                // descending.
                var databaseBackupHistory = await databaseBackupHistoryRepository.ScopeAsync(async dbHistoryRepository =>
                    await dbHistoryRepository.ListAsync(dbh =>
                        dbh.DatabaseBackupTaskId == databaseBackupTask.Id &&
                        dbh.StatusTypeId == (long)DatabaseBackupStatus.Successful, dbh => dbh.StartTime,
                        Specifications.OrderingPaging<DbBackupHistory>.OrderBy.Descending));
                // If there is no history either, the start is the current time, so the duration
                // comes out null or near zero.
                databaseBackupTaskStartTime = databaseBackupHistory.FirstOrDefault()?.StartTime ?? DateTime.Now;
            }
            else
            {
                databaseBackupTaskStartTime = databaseBackupTask.Task.TaskSchedule.LastExecutionTime;
            }

            DateTime now = DateTime.Now;
            // A start time at or after now, or a null start, yields a null duration rather than a
            // zero or negative one.
            if (now > databaseBackupTaskStartTime)
            {
                databaseBackupTask.LastExecutionDuration = now - databaseBackupTaskStartTime;
            }
            else
            {
                databaseBackupTask.LastExecutionDuration = null;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Error while calculating last execution duration {ex}", ex.Message);
            databaseBackupTask.LastExecutionDuration = null;
        }

        // The Id fields are synced from the chosen lookup, so the entity and its linked Task carry
        // the same status.
        databaseBackupTask.StatusTypeId = databaseBackupTask.StatusType.Id;
        databaseBackupTask.Task.StatusType = databaseBackupTask.StatusType;
        databaseBackupTask.Task.StatusTypeId = databaseBackupTask.Task.StatusType.Id;
        var isResultOperationVisibility = currentStatusCode != databaseBackupTask.StatusTypeId;
        var currentCompletedAndTotal = databaseBackupTask.CompletedAndTotal;
        // Finished items are counted over enabled items. For example, 4 items with 3 enabled and 2
        // finished give "2/3".
        databaseBackupTask.CompletedAndTotal =
            $"{databaseBackupItems.Count(dbbi => finishedTaskStatusIds.Contains(dbbi.StatusTypeId))}/{databaseBackupItems.Count(dbbi => dbbi.IsBackupEnabled)}";
        // The task was in progress before this call and its new status is no in-progress lookup,
        // so the run has ended. This reports a change even if the status id is unchanged.
        if (toBeMarkedForAsInProgress &&
            Context.Data.Lookup.InProgressTaskStatusLookups.All(lookup =>
                 lookup.Id != databaseBackupTask.StatusTypeId))
        {
            Logger.LogDebug(
                "Database backup task overall execution ended. " +
                 "Task: {TaskName}",
                 databaseBackupTask.Task.Name);
            isResultOperationVisibility = true;
        }

        // The task is saved only when its status or progress text changed, which avoids a write on
        // every poll.
        if (isResultOperationVisibility ||
             !currentCompletedAndTotal.Equals(databaseBackupTask.CompletedAndTotal))
        {
            try
            {
                await UpdateDatabaseBackupTaskAsync(databaseBackupTask, true, isResultOperationVisibility);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Database backup task update failed!");
            }
        }


        return isResultOperationVisibility;
    }
}
