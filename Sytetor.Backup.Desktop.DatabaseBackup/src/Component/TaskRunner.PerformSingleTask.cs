/*
 * Runs one database backup item through a fixed pipeline: reload its task, validate, create the
 * backup (skipped for native Firebird servers), detect encryption, create a version, then
 * synchronize the backup file. One history request object is reused throughout, so each stage
 * writes a record carrying the accumulated status, duration, length and progress. The shared
 * cancellation token is checked between stages, and a cancelled run returns without writing a
 * further record. On any exception the item is logged, optionally queued for retry with the shared
 * execution context switched to Retrying, and a Failed history record is written.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using ExecutionContext = Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models.ExecutionContext;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component;

public partial class TaskRunner
{
    /// <summary>
    /// When willBeRetried is true, a failure adds the item to the context's retry list. A success
    /// removes it from that list whatever the flag is.
    /// </summary>
    private async Task PerformSingleTask(DatabaseBackupItem databaseBackupItem, ExecutionContext taskExecutionContext, bool willBeRetried)
    {
        // This logs the task held before the reload below, so the name can be stale.
        Logger.LogDebug("Database backup validation started. Database: {DbName}, Task: {TaskName}", databaseBackupItem.DbName, databaseBackupTask.Task.Name);

        // StartTime is set to now and the other values start as zeros and an empty message. Each
        // stage overwrites fields on this same object before writing a history record, and
        // StartTime is reset after each record so every duration covers only its own stage.
        var databaseBackupItemHistoryCreateRequestData = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(databaseBackupItem.Id, DateTime.Now, 0, 0, 0D, null, string.Empty);

        try
        {
            // Reloads the shared task field by id and links the item to it, so validation and the
            // server type check below see current task data.
            databaseBackupTask = await manager.GetDatabaseBackupTaskAsync(databaseBackupTask.Id);
            // Later steps reach the task through databaseBackupItem.DatabaseBackupTask, so the
            // item must point at the reloaded task.
            databaseBackupItem.DatabaseBackupTask = databaseBackupTask;

            // A validation failure is thrown into the outer catch, so it is recorded as Failed and
            // may be queued for retry.
            if (!ValidateDatabaseBackupItemAsync(databaseBackupItem, out var message))
                throw Context.MessageFactory.CreateComponentException(this, message);

            Logger.LogDebug("Database backup execution started. Database: {DbName}, Task: {Name}", databaseBackupItem.DbName, databaseBackupTask.Task.Name);

            databaseBackupItemHistoryCreateRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusInProgress;
            // This first duration spans the task reload and validation, measured from the
            // StartTime set when the request was created.
            databaseBackupItemHistoryCreateRequestData.DurationInSeconds = (long)(DateTime.Now - databaseBackupItemHistoryCreateRequestData.StartTime).TotalSeconds;
            databaseBackupItemHistoryCreateRequestData.Message = databaseBackupItemHistoryCreateRequestData.StatusType.EnumerationKey;
            await manager.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCreateRequestData);

            // The status is changed only when it differs, so later items in the same run do not
            // repeat the transition.
            if (taskExecutionContext.Status != ExecutionStatus.Started)
                taskExecutionContext.ChangeStatus(ExecutionStatus.Started);

            // Returning here leaves the InProgress record as the item's last history entry; no
            // Failed record is written for cancellation.
            if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                return;

            databaseBackupItemHistoryCreateRequestData.StartTime = DateTime.Now;

            // For NativeFirebird no backup is created here, so BackupFile keeps whatever the item
            // already holds and Length stays at its earlier value, 0 on the first pass.
            if (databaseBackupItem.DatabaseBackupTask.ServerType.AsEnumeration<DatabaseServerType>() != DatabaseServerType.NativeFirebird)
            {
                var databaseBackupCreateOutput = await CreateDatabaseBackupAsync(databaseBackupItem, taskExecutionContext.UltimateCancellationToken);

                Logger.LogDebug("Native db backup create responded: {DbName}", databaseBackupItem.DbName);

                if (!databaseBackupCreateOutput.IsSuccessful || databaseBackupCreateOutput.Data == null)
                    throw Context.MessageFactory.CreateComponentException(this, "Database backup creation failed!", databaseBackupCreateOutput.Exception);

                databaseBackupItem.BackupFile = databaseBackupCreateOutput.Data;

                databaseBackupItemHistoryCreateRequestData.Length = databaseBackupItem.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.NativeFirebird ? 0 : databaseBackupCreateOutput.Data.Length;
            }

            try
            {
                // A null result is taken as unknown, and the item's encryption fields are then
                // left untouched.
                var isEncrypted = await _databaseConnector.DetectEncryptionAsync(databaseBackupItem, taskExecutionContext.UltimateCancellationToken);
                if (isEncrypted != null)
                {
                    // The previous run's flag comes from the shared context map; if the id is
                    // absent, TryGetValue yields the type's default.
                    taskExecutionContext.PreviousRunIsEncryptedByItemId.TryGetValue(databaseBackupItem.Id, out var previousEncrypted);
                    databaseBackupItem.WasEncrypted = previousEncrypted;
                    databaseBackupItem.IsEncrypted = isEncrypted;

                    await manager.UpdateDatabaseBackupItemLocalAsync(databaseBackupItem);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it reaches the outer catch. Any other error is only
                // logged, and the backup goes on with the earlier encryption state.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Encryption detection or local persistence failed; preserving previous state. Db: {DbName}", databaseBackupItem.DbName);
            }

            databaseBackupItemHistoryCreateRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusLocalBackupCreated;
            databaseBackupItemHistoryCreateRequestData.DurationInSeconds = (long)(DateTime.Now - databaseBackupItemHistoryCreateRequestData.StartTime).TotalSeconds;
            databaseBackupItemHistoryCreateRequestData.Message = databaseBackupItemHistoryCreateRequestData.StatusType.EnumerationKey;
            // Progress advances through fixed markers, 0.01, 0.02 and 0.03, one for each stage
            // completed before upload.
            databaseBackupItemHistoryCreateRequestData.Progress = 0.01;
            await manager.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCreateRequestData);

            if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                return;

            databaseBackupItemHistoryCreateRequestData.StartTime = DateTime.Now;

            // Version
            Logger.LogDebug("Calling version create for native backup of database: {DbName}", databaseBackupItem.DbName);

            var databaseBackupVersionCreateOutput = await VersionDatabaseBackupAsync(databaseBackupItem, taskExecutionContext.UltimateCancellationToken);

            if (!databaseBackupVersionCreateOutput.IsSuccessful || databaseBackupVersionCreateOutput.Data == null)
                throw Context.MessageFactory.CreateComponentException(this, "Database backup file version creation failed!", databaseBackupVersionCreateOutput.Exception);

            // From here on, Length reports the version length instead of the raw backup size.
            databaseBackupItemHistoryCreateRequestData.Length = databaseBackupVersionCreateOutput.Data.VersionLength;

            databaseBackupItemHistoryCreateRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusVersionForLocalBackupCreated;
            databaseBackupItemHistoryCreateRequestData.DurationInSeconds = (long)(DateTime.Now - databaseBackupItemHistoryCreateRequestData.StartTime).TotalSeconds;
            databaseBackupItemHistoryCreateRequestData.Message = databaseBackupItemHistoryCreateRequestData.StatusType.EnumerationKey;
            databaseBackupItemHistoryCreateRequestData.Progress = 0.02;
            await manager.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCreateRequestData);

            if (taskExecutionContext.UltimateCancellationToken.IsCancellationRequested)
                return;

            databaseBackupItemHistoryCreateRequestData.StartTime = DateTime.Now;

            // StartTime was reset just above, so the WaitingForUpload record's duration comes out
            // near 0 seconds.
            databaseBackupItemHistoryCreateRequestData.Length = databaseBackupVersionCreateOutput.Data.VersionLength;

            databaseBackupItemHistoryCreateRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusWaitingForUpload;
            databaseBackupItemHistoryCreateRequestData.DurationInSeconds = (long)(DateTime.Now - databaseBackupItemHistoryCreateRequestData.StartTime).TotalSeconds;
            databaseBackupItemHistoryCreateRequestData.Message = databaseBackupItemHistoryCreateRequestData.StatusType.EnumerationKey;
            databaseBackupItemHistoryCreateRequestData.Progress = 0.03;
            await manager.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCreateRequestData);

            // Apply version information
            if (databaseBackupVersionCreateOutput.Data.Uuid.HasValue)
            {
                databaseBackupItem.BackupFile.Uuid = databaseBackupVersionCreateOutput.Data.Uuid.Value;
                databaseBackupItem.BackupFile.Length = databaseBackupVersionCreateOutput.Data.RealLength;
            }

            // Success requires both a successful output and a true result; either one failing
            // throws into the outer catch.
            var synchronizeOutput = await SynchronizeDatabaseBackupAsync(databaseBackupItem.BackupFile, databaseBackupVersionCreateOutput.Data);

            if (!synchronizeOutput.IsSuccessful || !synchronizeOutput.Data)
                throw Context.MessageFactory.CreateComponentException(this, "Database backup file synchronize failed!", synchronizeOutput.Exception);

            // Finished is set on the shared context after each successful item.
            taskExecutionContext.ChangeStatus(ExecutionStatus.Finished);
            // Clears the item from the retry list in case an earlier failed attempt had queued it.
            taskExecutionContext.DatabaseBackupItemsToRetry.Remove(databaseBackupItem);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Database backup failed! Task: {DatabaseBackupTaskId}-{TaskBaseName}, Server: {ServerAddress}, Database: {DatabaseBackupItemId}-{DatabaseBackupItemName}",
                databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, databaseBackupItem.Id, databaseBackupItem.DbName);

            if (willBeRetried)
            {
                // The Contains check keeps an item that fails repeatedly from being queued twice.
                if (!taskExecutionContext.DatabaseBackupItemsToRetry.Contains(databaseBackupItem))
                    taskExecutionContext.DatabaseBackupItemsToRetry.Add(databaseBackupItem);

                if (taskExecutionContext.Status != ExecutionStatus.Retrying)
                    taskExecutionContext.ChangeStatus(ExecutionStatus.Retrying);
            }

            databaseBackupItemHistoryCreateRequestData.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
            // Long messages are cut to their first 300 characters; for example, a 450-character
            // message keeps characters 0 to 299.
            databaseBackupItemHistoryCreateRequestData.Message = ex.Message.Length > 300 ? ex.Message.Remove(300) : ex.Message;
            databaseBackupItemHistoryCreateRequestData.Progress = 0.0D;
            // The duration runs from the most recent StartTime reset, so it covers only the stage
            // that failed.
            databaseBackupItemHistoryCreateRequestData.DurationInSeconds = (long)(DateTime.Now - databaseBackupItemHistoryCreateRequestData.StartTime).TotalSeconds;

            try
            {
                // This write is guarded so that a failure to record the error is logged and does
                // not escape the method.
                await manager.CreateDatabaseBackupItemHistoryAsync(databaseBackupItemHistoryCreateRequestData);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Database backup exception handling failed! Task: {DatabaseBackupTaskId}-{TaskBaseName}, Server: {ServerAddress}, Database: {DatabaseBackupItemId}-{DatabaseBackupItemName}", 
                    databaseBackupTask.Id, databaseBackupTask.Task.Name, databaseBackupTask.ServerAddress, databaseBackupItem.Id, databaseBackupItem.DbName);
            }
        }
    }
}
