/*
 * Runs one database backup item through its pipeline: reload the owning task, validate the item,
 * create a native backup unless the server type is FileSystem, create a version of the backup
 * file, then synchronize it. A single history request object is reused across the steps, and after
 * each step its status, length, progress and per-step duration are updated and a history row is
 * written. The item's history therefore moves from in progress, through local backup created and
 * version created, to waiting for upload. The method relies on the class's databaseBackupTask,
 * manager and taskExecutionContext fields, and sets the shared execution status to Running,
 * Completed or, when a retry is planned, Waiting. An exception from any step lands in one catch
 * that writes a final failed row, while cancellation between steps just returns.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

/// <inheritdoc cref="ComponentBase{T}" />
public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner
{
    /// <summary>
    /// willBeRetried only affects the catch path. When true, a failed item is kept in the retry
    /// list and the execution status becomes Waiting. When false, the failure is written to history
    /// and the status is left as it was.
    /// </summary>
    private async Task DatabaseTaskAsync(
        DatabaseBackupItem databaseBackupItem,
        bool willBeRetried)
    {
        Logger.LogDebug(
            "Database backup validation started. Database: {DbName}, Task: {TaskName}",
            databaseBackupItem.DbName,
            databaseBackupTask.Task.Name);


        // StartTime is taken here, so the first InProgress row's duration also covers reloading
        // and validating. The numeric fields start at zero and the message starts empty, and each
        // step overwrites them on this same object before writing.
        var historyRequestData = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(
            databaseBackupItem.Id,
            DateTime.Now,
            0,
            0,
            0,
            null!,
            string.Empty);

        try
        {
            // The task is reloaded by Id, and the reloaded instance replaces the field and is
            // attached to the item on the next line, so the later steps read the stored state of
            // the task.
            databaseBackupTask =
                await manager.GetDatabaseBackupTaskAsync(databaseBackupTask.Id)
                    .ConfigureAwait(false);

            databaseBackupItem.DatabaseBackupTask = databaseBackupTask;

            // A validation failure is turned into an exception so that it follows the same
            // logging, retry and failed-row path as any other step failure.
            if (!ValidateDatabaseBackupItemAsync(databaseBackupItem, out var error))
            {
                throw Context.MessageFactory.CreateComponentException(this, error);
            }

            Logger.LogDebug(
                "Database backup execution started. Database: {DbName}, Task: {Name}",
                databaseBackupItem.DbName,
                databaseBackupTask.Task.Name);

            historyRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusInProgress;
            historyRequestData.DurationInSeconds =
                (long)((DateTime.Now - historyRequestData.StartTime).TotalSeconds);
            historyRequestData.Message = historyRequestData.StatusType.EnumerationKey;

            await manager
                .CreateDatabaseBackupItemHistoryAsync(historyRequestData)
                .ConfigureAwait(false);

            // The status changes only when it is not already Running, so later items in the same
            // run do not issue the change again.
            if (taskExecutionContext.Status != ExecutionStatus.Running)
            {
                taskExecutionContext.ChangeStatus(ExecutionStatus.Running);
            }

            // Returning here writes no Failed row and leaves the retry list alone, so the last row
            // written for the item stays InProgress.
            if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
            {
                return;
            }

            // StartTime is reset before each step so that each row's DurationInSeconds covers only
            // that step. The catch uses the same StartTime, so a failed row shows the duration of
            // the step that failed.
            historyRequestData.StartTime = DateTime.Now;

            // For a FileSystem server no native backup is made, and the item's current BackupFile
            // goes on to versioning as it is.
            if (databaseBackupItem.DatabaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() != DatabaseServerType.FileSystem)
            {
                var result =
                    await CreateDatabaseBackupAsync(
                        databaseBackupItem,
                        taskExecutionContext.UltimateCancellationToken);

                Logger.LogDebug(
                    "Native db backup create responded: {DbName}",
                    databaseBackupItem.DbName);

                if (!result.IsSuccessful || result.Data is null)
                {
                    throw Context.MessageFactory.CreateComponentException(
                        this,
                        "Database backup creation failed!",
                        result.Exception);
                }

                databaseBackupItem.BackupFile = result.Data!;

                // This branch has already excluded FileSystem, so the length recorded is the
                // Length of the backup file just created.
                historyRequestData.Length = databaseBackupItem.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>() ==
                                            DatabaseServerType.FileSystem
                    ? 0
                    : result.Data!.Length;
            }


            historyRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusLocalBackupCreated;
            historyRequestData.DurationInSeconds =
                (long)((DateTime.Now - historyRequestData.StartTime).TotalSeconds);
            historyRequestData.Message = historyRequestData.StatusType.EnumerationKey;
            // The three local milestones use the fixed progress values 0.01, 0.02 and 0.03.
            historyRequestData.Progress = 0.01;

            await manager
                .CreateDatabaseBackupItemHistoryAsync(historyRequestData)
                .ConfigureAwait(false);

            if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
            {
                return;
            }

            historyRequestData.StartTime = DateTime.Now;

            Logger.LogDebug(
                "Calling version create for native backup of database: {DbName}",
                databaseBackupItem.DbName);

            var versionActivityOut =
                await VersionDatabaseBackupAsync(databaseBackupItem, taskExecutionContext.UltimateCancellationToken);

            if (!versionActivityOut.IsSuccessful || versionActivityOut.Data is null)
            {
                throw Context.MessageFactory.CreateComponentException(
                    this,
                    "Database backup file version creation failed!",
                    versionActivityOut.Exception);
            }

            historyRequestData.Length = versionActivityOut.Data.VersionLength;
            historyRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusVersionForLocalBackupCreated;
            historyRequestData.DurationInSeconds =
                (long)((DateTime.Now - historyRequestData.StartTime).TotalSeconds);
            historyRequestData.Message = historyRequestData.StatusType.EnumerationKey;
            historyRequestData.Progress = 0.02;

            await manager
                .CreateDatabaseBackupItemHistoryAsync(historyRequestData)
                .ConfigureAwait(false);

            if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
            {
                return;
            }

            // StartTime is reset right before the duration below is computed, so the
            // WaitingForUpload row records about zero seconds.
            historyRequestData.StartTime = DateTime.Now;

            historyRequestData.Length = versionActivityOut.Data!.VersionLength;
            historyRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusWaitingForUpload;
            historyRequestData.DurationInSeconds =
                (long)((DateTime.Now - historyRequestData.StartTime).TotalSeconds);
            historyRequestData.Message = historyRequestData.StatusType.EnumerationKey;
            historyRequestData.Progress = 0.03;

            await manager
                .CreateDatabaseBackupItemHistoryAsync(historyRequestData)
                .ConfigureAwait(false);

            // Uuid and RealLength are copied only when versioning returned a Uuid. Otherwise
            // BackupFile keeps its earlier values for synchronization.
            if (versionActivityOut.Data.Uuid is not null)
            {
                databaseBackupItem.BackupFile.Uuid = versionActivityOut.Data.Uuid;
                databaseBackupItem.BackupFile.Length = versionActivityOut.Data.RealLength;
            }

            var synchronizeActivityOutput =
                await SynchronizeDatabaseBackupAsync(databaseBackupItem.BackupFile, versionActivityOut.Data);


            // Only an explicit false in Data counts as a failure here, so a successful result
            // whose Data is null passes this check.
            if (!synchronizeActivityOutput.IsSuccessful ||
                synchronizeActivityOutput.Data is false)
            {
                throw Context.MessageFactory.CreateComponentException(
                    this,
                    "Database backup file synchronize failed!",
                    synchronizeActivityOutput.Exception);
            }

            // On success the item is removed from the retry list, and the return skips the final
            // history write, so the WaitingForUpload row is the last one written.
            taskExecutionContext.ChangeStatus(ExecutionStatus.Completed);
            taskExecutionContext.DatabaseBackupItemsToRetry.Remove(databaseBackupItem);
            return;
        }
        catch (Exception exception)
        {
            // If the reload itself threw, these values come from the task as the field held it
            // before this call.
            Logger.LogError(
                exception,
                "Database backup failed! Task: {DatabaseBackupTaskId}-{TaskBaseName}, Server: {ServerAddress}, Database: {DatabaseBackupItemId}-{DatabaseBackupItemName}",
                this.databaseBackupTask.Id,
                this.databaseBackupTask.Task.Name,
                this.databaseBackupTask.ServerAddress,
                databaseBackupItem.Id,
                databaseBackupItem.DbName);


            if (willBeRetried)
            {
                // The Contains check keeps an item listed once, even when it fails again on a
                // retry run.
                if (!this.taskExecutionContext.DatabaseBackupItemsToRetry.Contains(databaseBackupItem))
                {
                    this.taskExecutionContext.DatabaseBackupItemsToRetry.Add(databaseBackupItem);
                }

                if (taskExecutionContext.Status != ExecutionStatus.Waiting)
                {
                    taskExecutionContext.ChangeStatus(ExecutionStatus.Waiting);
                }
            }

            historyRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
            // Remove(300) keeps only the first 300 characters, so a 450-character message is
            // stored as characters 0 to 299, and a shorter message is stored whole.
            historyRequestData.Message = exception.Message.Length > 300 ? exception.Message.Remove(300) : exception.Message;
            historyRequestData.Progress = 0;
            // The duration runs from the StartTime of the step that threw, or from the creation of
            // the request data if the failure came before the first step.
            historyRequestData.DurationInSeconds =
                (long)((DateTime.Now - historyRequestData.StartTime).TotalSeconds);
        }

        // This runs only after the catch, not after a successful run or an early return on
        // cancellation. A failure while writing the row is only logged, so it never leaves this
        // method.
        try
        {
            await manager
                .CreateDatabaseBackupItemHistoryAsync(historyRequestData)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Logger.LogError(
                exception,
                "Database backup exception handling failed! Task: {DatabaseBackupTaskId}-{TaskBaseName}, Server: {ServerAddress}, Database: {DatabaseBackupItemId}-{DatabaseBackupItemName}",
                this.databaseBackupTask.Id,
                this.databaseBackupTask.Task.Name,
                this.databaseBackupTask.ServerAddress,
                databaseBackupItem.Id,
                databaseBackupItem.DbName);
        }
    }
}
