/*
 * Runs one database backup task from start to finish. It refreshes and loads the task's enabled
 * database items, orders them, backs up each one through ExecuteSingleTaskIn, then retries the
 * items placed in the execution context's retry list and sets the final status. Firebird servers
 * get a deferred version task whose callback signals a database change, and their retries run in
 * up to three rounds over the whole retry list. Other servers retry each item separately, up to
 * three times. The execution context holds the shared state: the cancellation token, the retry
 * list, the encryption flags and the status history.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner
    {
        public async Task RunTask()
        {
            Logger.LogDebug("Database backup task execution started. Task: {TaskName}", _databaseBackupTask.Task.Name);

            // Both are declared outside the try block because the backup and retry stages below
            // use them. workVersion stays null unless the server is Firebird, which is why later
            // calls use ?.
            var databasesToBackup = default(List<DatabaseBackupItem>);
            var workVersion = default(IDeferredVersionTask);

            try
            {
                // The result may be null, so it is passed on as runsOnDatabase?.ToList().
                var runsOnDatabase = await _manager.HandleMissingDatabasesAsync(_databaseBackupTask.Id);

                var loggedDbs = default(List<string>);

                // The list is refreshed only when BackupNewDbs is exactly true. It is skipped when
                // the flag is false or null.
                if(_databaseBackupTask.BackupNewDbs == true)
                {
                    // Collects the names of the items that are backup-enabled before the update,
                    // so the list update knows which databases were already enabled.
                    loggedDbs = (await _manager.GetDatabaseBackupItemsAsync(_databaseBackupTask.Id)).ToList().Where(dbbi => dbbi.IsBackupEnabled).Select(dbbi => dbbi.DbName).ToList();
                    if(!await _manager.UpdateDatabaseBackupItemListAsync(_databaseBackupTask.Id, Interoperability.Base.Audit.ActivityCharacteristics.Update, loggedDbs, runsOnDatabase?.ToList()))
                        throw Context.MessageFactory.CreateComponentException(this, "Database list update failed!");
                }

                // Reloads the items after the possible update, so newly added databases are
                // included. Disabled items are dropped.
                databasesToBackup = (await _manager.GetDatabaseBackupItemsAsync(_databaseBackupTask.Id)).Where(item => item.IsBackupEnabled).ToList();

                Logger.LogDebug("Getting last backup statistics of each databases. Task: {TaskName}", _databaseBackupTask.Task.Name);
                foreach (var item in databasesToBackup)
                {
                    // Sums the durations of the two most recent history rows with either
                    // local-backup-created status. ifnull gives 0 when no such rows exist, so an
                    // item that was never backed up gets duration 0.
                    var lastLogRecordsSumSql = $"select ifnull(sum(duration), 0) as duration from (select * from DbBackupHistory where DatabaseBackupItemId = {item.Id} and StatusTypeId in ({Context.Data.Lookup.DatabaseBackupStatusVersionForLocalBackupCreated.Id}, {Context.Data.Lookup.DatabaseBackupStatusLocalBackupCreated.Id}) order by StartTime desc limit 2);";
                    var lastLogRecordsSum = (await _databaseBackupTaskRepository.ExecuteSqlQueryAsync<int>(lastLogRecordsSumSql)).ToList();
                    item.LastLocalBackupDuration = lastLogRecordsSum.Sum();
                }

                // Items whose backup file was synced most recently come first, by year and then by
                // day of year. Among equals, smaller files and shorter recent durations come
                // first. Because a null year or day sorts below every value, items with no synced
                // file end up last under the descending order.
                databasesToBackup = databasesToBackup.OrderByDescending(item => item.BackupFile?.SynchedAt?.Year).ThenByDescending(item => item.BackupFile?.SynchedAt?.DayOfYear).ThenBy(item => item.BackupFile?.Length).ThenBy(item => item.LastLocalBackupDuration).ToList();

                if (!databasesToBackup.Any())
                {
                    // The status code is set before the throw, so it is already in place when the
                    // catch block reports the error.
                    _databaseBackupTask.StatusTypeCode = "DBE-NODB";

                    throw Context.MessageFactory.CreateComponentException(this, "No database to backup!");
                }

                // Preparation must succeed before the progress counter is published and the task
                // is saved.
                if (!await _manager.PrepareDatabaseBackupItemsAsync(databasesToBackup))
                    throw Context.MessageFactory.CreateComponentException(this, "Preparing database backup items failed!");

                // For five items this yields "0/5".
                _databaseBackupTask.CompletedAndTotal = $"{0}/{databasesToBackup.Count}";

                await _manager.UpdateDatabaseBackupTaskAsync(_databaseBackupTask, isLocalUpdate: true);

                if (_databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.Firebird)
                    workVersion = await CreateDeferredParallelTask(databasesToBackup, item =>
                    {
                        // The returned task is discarded, so the signal runs without being awaited
                        // and its failures do not reach this method.
                        _ = Sytetor.Backup.USNBackup.API.SignalDatabaseChangeAsync(item.DbLocation).ConfigureAwait(false);

                        item.BackupFile.ModifiedAt = DateTime.Now;
                    });

                if (databasesToBackup.Count == 0)
                {
                    _databaseBackupTask.StatusTypeCode = "DBE-NODB";

                    throw Context.MessageFactory.CreateComponentException(this, "No databases to backup! Task: " + _databaseBackupTask.Task.Name);
                }
            }
            catch(Exception ex)
            {
                // Any failure during preparation ends the run here. No backup, retry, status
                // change or journal commit happens.
                ReportTaskError(ex, "Database backup task preparation");

                return;
            }

            // Every item's encryption flag is recorded before any item runs. The indexer
            // overwrites a flag left from an earlier run with the same id.
            foreach (var item in databasesToBackup)
                _taskExecutionContext.PreviousRunIsEncryptedByItemId[item.Id] = item.IsEncrypted;

            foreach (var item in databasesToBackup)
            {
                // Cancellation skips the remaining items, but execution still passes through the
                // retry stage, the status change and the journal commit.
                if (_taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                    break;

                await ExecuteSingleTaskIn(item);

                // ExecuteSingleTaskIn signals failure by adding the item to the retry list, not by
                // throwing.
                if (_taskExecutionContext.DatabaseBackupItemsToRetry.Contains(item))
                {
                    workVersion?.FinishVersionExecution(item.BackupFile);

                    Logger.LogDebug("Failed database backup will be retried. Database: {DbName}, Task: {TaskName}", item.DbName, _databaseBackupTask.Task.Name);
                }
                else
                    Logger.LogDebug("Database backup local execution ended. Database: {DbName}, Task: {TaskName}", item.DbName, _databaseBackupTask.Task.Name);
            }

            if (_databaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.Firebird)
            {
                var retryNumber = 0;

                // Because of short-circuiting, retryNumber increases only when items are waiting
                // and no cancellation is pending. This gives rounds 1, 2 and 3 at most.
                while (_taskExecutionContext.DatabaseBackupItemsToRetry.Count > 0 && !_taskExecutionContext.UltimateCancellationToken.IsCancellationRequested && ++retryNumber <= 3)
                {
                    // A cancellation during this pause ends the retry rounds. The status change
                    // and the journal commit below are still reached.
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30), _taskExecutionContext.UltimateCancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // Each round creates a new deferred version task over the current retry list,
                    // and its callback removes the item from that list.
                    workVersion = await CreateDeferredParallelTask(_taskExecutionContext.DatabaseBackupItemsToRetry, item => _taskExecutionContext.DatabaseBackupItemsToRetry.Remove(item));

                    // The loop iterates over a snapshot, because the retry list can change while
                    // items are re-executed.
                    foreach (var item in _taskExecutionContext.DatabaseBackupItemsToRetry.ToList())
                    {
                        var isSuccessful = false;

                        try
                        {
                            Logger.LogDebug("Retrying failed database backup. Database: {DbName}, Task: {TaskName}, Retry: {RetryNumber}/3.", item.DbName, _databaseBackupTask.Task?.Name, retryNumber);
                            item.BackupRetryNumber = retryNumber;

                            // Files are attached to the transaction journal on rounds 1 and 2
                            // only. On round 3 this is false.
                            await ExecuteSingleTaskIn(item, attachFilesToTransactionJournal: retryNumber < 3);

                            // When the item is still in the retry list, ThrowIf raises, and the
                            // empty catch leaves isSuccessful false.
                            _taskExecutionContext.DatabaseBackupItemsToRetry.Contains(item).ThrowIf(true, "Retry is still unsuccessful!");

                            isSuccessful = true;
                        }
                        catch (Exception)
                        {
                        }

                        // Cancellation stops the rest of this round's items. The while condition
                        // then ends the rounds.
                        if (_taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                            break;

                        // An item still listed after this round is handed to
                        // FinishVersionExecution. The retry log appears only if a round remains.
                        if (_taskExecutionContext.DatabaseBackupItemsToRetry.Contains(item))
                        {
                            workVersion?.FinishVersionExecution(item.BackupFile);

                            if (retryNumber < 3)
                                Logger.LogDebug("Failed database backup will be retried. Database: {DbName}, Task: {TaskName}", item.DbName, _databaseBackupTask.Task.Name);
                        }
                        else
                            Logger.LogDebug("Database backup local execution ended. Database: {DbName}, Task: {TaskName}, Status: {BackupSuccessful}", item.DbName, _databaseBackupTask.Task?.Name, (isSuccessful ? "Successful" : "Failed"));
                    }
                }
            }
            else
            {
                foreach (var item in _taskExecutionContext.DatabaseBackupItemsToRetry.ToList())
                {
                    // Each item gets its own counter, so every failed database has up to three
                    // attempts.
                    var retryNumber = 0;
                    var isSuccessful = false;

                    while (!isSuccessful && !_taskExecutionContext.UltimateCancellationToken.IsCancellationRequested && ++retryNumber <= 3)
                    {
                        try
                        {
                            Logger.LogDebug("Retrying failed database backup. Database: {DbName}, Task: {TaskName}, Retry: {RetryNumber}/3.", item.DbName, _databaseBackupTask.Task?.Name, retryNumber);
                            item.BackupRetryNumber = retryNumber;
                            // As with Firebird, only the third attempt leaves files out of the
                            // transaction journal.
                            await ExecuteSingleTaskIn(item, attachFilesToTransactionJournal: retryNumber < 3);

                            _taskExecutionContext.DatabaseBackupItemsToRetry.Contains(item).ThrowIf(true, "Retry is still unsuccessful!");

                            isSuccessful = true;
                        }
                        catch (Exception)
                        {
                            // The 30-second pause comes only between attempts. No pause follows
                            // the third failure.
                            if (retryNumber < 3)
                            {
                                try
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(30), _taskExecutionContext.UltimateCancellationToken);
                                }
                                catch (OperationCanceledException)
                                {
                                }
                            }
                        }

                        if (_taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                            break;
                    }

                    // Logged once per item after its attempts end, with the outcome of the last
                    // attempt.
                    Logger.LogDebug("Database backup local execution ended. Database: {DbName}, Task: {TaskName}, Status: {BackupSuccessful}", item.DbName, _databaseBackupTask.Task?.Name, (isSuccessful ? "Successful" : "Failed"));
                }
            }

            // NotExecuted is chosen for an empty list, and Erroneous if any status entry is
            // Erroneous. For example, three items where one entry is Erroneous give Erroneous,
            // even if a later retry succeeded.
            _taskExecutionContext.ChangeStatus(
                !databasesToBackup.Any() ? ExecutionStatus.NotExecuted :
                    _taskExecutionContext.StatusHistory.Any(item => item.Value == ExecutionStatus.Erroneous) ? ExecutionStatus.Erroneous :
                        ExecutionStatus.Successful);

            // An erroneous run only logs the local end and skips
            // FinishDatabaseBackupTaskExecutionAsync.
            if (_taskExecutionContext.Status == ExecutionStatus.Erroneous)
                Logger.LogDebug("Database backup task local execution ended. Task: {TaskName}", _databaseBackupTask.Task?.Name);
            else
            {
                await FinishDatabaseBackupTaskExecutionAsync(_databaseBackupTask);

                Logger.LogDebug("Database backup task overall execution ended. Task: {TaskName}", _databaseBackupTask.Task?.Name);
            }

            // Runs after both status branches, so journal changes are committed whether the run
            // succeeded or failed, once preparation has passed.
            await _fileRepository.CommitJournalChangesAsync();
        }
    }
}
