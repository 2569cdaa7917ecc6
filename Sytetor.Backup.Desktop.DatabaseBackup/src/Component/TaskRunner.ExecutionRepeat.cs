/*
 * Runs one database backup task from start to finish: it prepares the list of databases, backs
 * each one up locally, retries the failures and then sets the task's final status. Preparation
 * refreshes and filters the task's database items, estimates each one's recent local backup time,
 * sorts them, stores the prepared list and, for SQL Server, opens a deferred version; any
 * exception there goes to ProcessException and ends the run. The local pass and both retry schemes
 * share taskExecutionContext: an item still in DatabaseBackupItemsToRetry after ExecuteLocalPart
 * counts as failed, and its cancellation token is checked between items and rounds. A run that
 * isn't cancelled is finished through FinishDatabaseBackupTaskExecutionAsync, and journal changes
 * are then committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner
    {
        public async Task RunTask()
        {
            Logger.LogDebug("Database backup task execution started. Task: {TaskName}", databaseBackupTask.Task.Name);

            // Declared outside the try so the local part can use the prepared list; that part is
            // only reached after preparation has assigned it.
            List<DatabaseBackupItem> databasesToBackup = null;

            // Stays null unless the server is SQL Server, so every later FinishVersionExecution
            // call is skipped through the null-conditional for other server types.
            IDeferredVersionTask deferredTask = null;

            try
            {
                #region Database list update for next backup cycle

                // When new databases should be picked up, the stored item list is refreshed first,
                // and a false result aborts preparation.
                if (databaseBackupTask.BackupNewDbs)
                {
                    if (!await manager.UpdateDatabaseBackupItemListAsync(databaseBackupTask.Id))
                        throw Context.MessageFactory.CreateComponentException(this, "Database list update failed!");
                }

                #endregion Database list update for next backup cycle

                #region Getting candidate database list

                var list = await manager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id);

                // Items with backup disabled are dropped here and never counted in
                // CompletedAndTotal.
                databasesToBackup = list.Where(item => item.IsBackupEnabled).ToList();

                Logger.LogDebug("Getting last backup statistics of each databases. Task: {TaskName}", databaseBackupTask.Task.Name);

                // Set last local backup duration of each database
                foreach (var item in databasesToBackup)
                {
                    // Sum durations of the last two local backups
                    var estimationResult = await _databaseBackupTaskRepository.ExecuteSqlQueryAsync<int>(
                        $"select ifnull(sum(duration), 0) as duration from (select * from DbBackupHistory where DatabaseBackupItemId = {item.Id} and StatusTypeId in ({Context.Data.Lookup.DatabaseBackupStatusVersionForLocalBackupCreated.Id}, {Context.Data.Lookup.DatabaseBackupStatusLocalBackupCreated.Id}) order by StartTime desc limit {2});");

                    var estimationResultList = estimationResult.ToList();

                    // The query returns one row thanks to ifnull(sum) over at most two rows, e.g.
                    // last two local backups of 30 and 45 give 75, and a database with no history
                    // gives 0.
                    item.LastLocalBackupDuration = estimationResultList.Sum();
                }

                // Backup order: year (desc), day of year (desc), file size (asc), last backup duration (asc)
                databasesToBackup = databasesToBackup
                        .OrderByDescending(item =>
                        {
                            // A missing backup file or sync time gives a null key, and the default
                            // comparer ranks null below every year, so descending order puts
                            // never-synced databases last.
                            var synchedAt = item.BackupFile?.SynchedAt;

                            if (synchedAt == null)
                                return (int?)null;

                            return synchedAt.Value.Year;
                        })
                        .ThenByDescending(item =>
                        {
                            var synchedAt = item.BackupFile?.SynchedAt;

                            if (synchedAt == null)
                                return (int?)null;

                            // Within the same year, one synced on day 120 comes before one synced
                            // on day 40; ties then go to the smaller file, then the shorter
                            // estimated duration.
                            return synchedAt.Value.DayOfYear;
                        })
                        .ThenBy(item => item.BackupFile?.Length)
                        .ThenBy(item => item.LastLocalBackupDuration)
                        .ToList();

                // An empty list after filtering is thrown as an error so the task ends through
                // ProcessException instead of running with nothing.
                if (!databasesToBackup.Any())
                    throw Context.MessageFactory.CreateComponentException(this, "No database to backup!");

                #endregion Getting candidate database list

                #region Filling database list to backup in the database

                if (!await manager.PrepareDatabaseBackupItemsAsync(databasesToBackup))
                    throw Context.MessageFactory.CreateComponentException(this, "Preparing database backup items failed!");

                // The counter starts at zero completed out of the prepared count, e.g. "0/5" for
                // five databases, and is saved before any backup begins.
                databaseBackupTask.CompletedAndTotal = $"{0}/{databasesToBackup.Count}";

                await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask);

                #endregion Filling database list to backup in the database

                #region Creating new version

                if (databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.SQLServer)
                {
                    // The callback copies each item's ServerVersion onto the task.
                    deferredTask = await CreateNewVersionAsync(databasesToBackup, item => databaseBackupTask.ServerVersion = item.ServerVersion);
                }

                #endregion Creating new version

                ServiceExtensions.ThrowIf(databasesToBackup.Count, 0, $"No databases to backup! Task: {databaseBackupTask.Task.Name}");
            }
            catch (Exception ex)
            {
                // Preparation errors end the run here, so no status change, task finishing or
                // journal commit happens.
                ProcessException(ex, "Database backup task preparation");

                return;
            }

            #region Local part

            // First pass goes through every prepared item in the sorted order.
            foreach (var databaseBackupItem in databasesToBackup)
            {
                // Execution will be ended after current item if execution stop is requested
                if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // The first attempt always allows a retry.
                await ExecuteLocalPart(databaseBackupItem, retry: true);

                if (taskExecutionContext.DatabaseBackupItemsToRetry.Contains(databaseBackupItem))
                {
                    // A failed item's version execution is closed for its backup file before the
                    // item waits for the retry phase.
                    deferredTask?.FinishVersionExecution(databaseBackupItem.BackupFile);

                    Logger.LogDebug("Failed database backup will be retried. Database: {DbName}, Task: {TaskName}", databaseBackupItem.DbName, databaseBackupTask.Task.Name);
                }
                else
                {
                    Logger.LogDebug("Database backup local execution ended. Database: {DbName}, Task: {TaskName}", databaseBackupItem.DbName, databaseBackupTask.Task.Name);
                }
            }

            #region Retry mechanism

            if (databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.SQLServer)
            {
                // SQL Server retries run in up to three rounds over the whole retry set, stopping
                // early once the set is empty or the run is cancelled.
                for (int i = 1; i <= 3; i++)
                {
                    if (taskExecutionContext.DatabaseBackupItemsToRetry.Count <= 0)
                        break;

                    if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        // The 30 second pause is cancellable; cancellation during it leaves the
                        // retry loop at once.
                        await Task.Delay(TimeSpan.FromSeconds(30), taskExecutionContext.UltimateCancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // A fresh deferred version is created for each round; its callback removes a
                    // given item from the retry set, so such an item is left out of the copy taken
                    // below.
                    deferredTask = await CreateNewVersionAsync(taskExecutionContext.DatabaseBackupItemsToRetry, item => taskExecutionContext.DatabaseBackupItemsToRetry.Remove(item));

                    // Iterates a copy so changes to the retry set during the round don't break the
                    // enumeration.
                    foreach (var databaseBackupItem in taskExecutionContext.DatabaseBackupItemsToRetry.ToList())
                    {
                        bool backupSuccessful = false;

                        try
                        {
                            Logger.LogDebug(
                                "Retrying failed database backup. Database: {DbName}, Task: {TaskName}, Retry: {RetryNumber}/3.",
                                databaseBackupItem.DbName, databaseBackupTask.Task?.Name, i);

                            databaseBackupItem.BackupRetryNumber = i;

                            // Rounds 1 and 2 pass retry true and round 3 passes false, marking the
                            // last attempt.
                            await ExecuteLocalPart(databaseBackupItem, retry: i < 3);

                            // An item still in the retry set counts as failed; the throw lands in
                            // the catch and leaves backupSuccessful false.
                            ServiceExtensions.ThrowIf(taskExecutionContext.DatabaseBackupItemsToRetry.Contains(databaseBackupItem), true, "Retry is still unsuccessful!");

                            backupSuccessful = true;
                        }
                        catch (Exception ex)
                        {
                        }

                        // Cancellation ends this round, and the round loop then stops at its own
                        // cancellation check.
                        if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                            break;

                        if (taskExecutionContext.DatabaseBackupItemsToRetry.Contains(databaseBackupItem))
                        {
                            deferredTask?.FinishVersionExecution(databaseBackupItem.BackupFile);

                            if (i < 3)
                                Logger.LogDebug("Failed database backup will be retried. Database: {DbName}, Task: {TaskName}", databaseBackupItem.DbName, databaseBackupTask.Task.Name);
                        }
                        else
                        {
                            Logger.LogDebug("Database backup local execution ended. Database: {DbName}, Task: {TaskName}, Status: {BackupSuccessful}",
                            databaseBackupItem.DbName, databaseBackupTask.Task?.Name, backupSuccessful ? "Successful" : "Failed");
                        }
                    }
                }
            }
            else
            {
                // Other servers retry each failed item on its own, up to three attempts, before
                // moving to the next item.
                foreach (var databaseBackupItem in taskExecutionContext.DatabaseBackupItemsToRetry.ToList())
                {
                    int numberOfRetry = 0;
                    bool backupCompletedSuccessfully = false;

                    // The pre-increment makes the attempts 1, 2 and 3; a fourth pass fails the
                    // check, and success or cancellation stops sooner.
                    while (!backupCompletedSuccessfully && !taskExecutionContext.UltimateCancellationToken.IsCancellationRequested && ++numberOfRetry <= 3)
                    {
                        var doWait = false;

                        try
                        {
                            Logger.LogDebug(
                                    "Retrying failed database backup. Database: {DbName}, Task: {TaskName}, Retry: {RetryNumber}/3.",
                                    databaseBackupItem.DbName, databaseBackupTask.Task?.Name, numberOfRetry);

                            databaseBackupItem.BackupRetryNumber = numberOfRetry;

                            await ExecuteLocalPart(databaseBackupItem, retry: numberOfRetry < 3);

                            ServiceExtensions.ThrowIf(taskExecutionContext.DatabaseBackupItemsToRetry.Contains(databaseBackupItem), true, "Retry is still unsuccessful!");

                            backupCompletedSuccessfully = true;
                        }
                        catch (Exception ex)
                        {
                            doWait = true;
                        }

                        // The 30 second wait only follows a failed attempt that still has attempts
                        // left, so no delay follows the third failure.
                        if (doWait == true && numberOfRetry < 3)
                        {
                            try
                            {
                                await Task.Delay(TimeSpan.FromSeconds(30), taskExecutionContext.UltimateCancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }

                        // A cancelled delay is swallowed above and the loop is left here instead.
                        if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                            break;
                    }

                    Logger.LogDebug("Database backup local execution ended. Database: {DbName}, Task: {TaskName}, Status: {BackupSuccessful}",
                        databaseBackupItem.DbName, databaseBackupTask.Task?.Name, backupCompletedSuccessfully ? "Successful" : "Failed");

                }
            }

            #endregion Retry mechanism

            taskExecutionContext.ChangeStatus(!databasesToBackup.Any()
            ? ExecutionStatus.Failed
            : (taskExecutionContext.StatusHistory.Any(item => item.Value == ExecutionStatus.Cancelled) // If at least one run cancelled, then the whole task is regarded as cancelled
                ? ExecutionStatus.Cancelled
                : ExecutionStatus.Ended));

            // A cancelled task skips the finishing step, so only ended or failed runs are
            // finished.
            switch (taskExecutionContext.Status)
            {
                case ExecutionStatus.Cancelled:
                    {
                        Logger.LogDebug("Database backup task local execution ended. Task: {TaskName}", databaseBackupTask.Task?.Name);
                        break;
                    }
                default:
                    {
                        await FinishDatabaseBackupTaskExecutionAsync(databaseBackupTask);

                        Logger.LogDebug("Database backup task overall execution ended. Task: {TaskName}", databaseBackupTask.Task?.Name);

                        break;
                    }
            }

            // Journal changes are committed for every run that got past preparation, cancelled or
            // not.
            await _fileRepository.CommitJournalChangesAsync();

            #endregion Local part
        }
    }
}
