/*
 * Handles a failed backup run by logging the error, marking the task's enabled backup items as
 * failed, then marking the task and its execution context as failed and saving both. Items are
 * fetched through the manager by the task's Id and saved in one batch call. Their count feeds the
 * task's completed/total text. Each save phase has its own catch, so a failed item update is
 * logged and the task status is still written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;


namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner, IExceptionProcessor<DatabaseBackupItem>
    {

        #region HandleException

        public async void HandleException(Exception exception, string executionStep)
        {
            Logger.LogError(exception, "{executionStep} failed!", executionStep);
            // Declared outside the try so the completed/total text below can use it; if fetching
            // items throws, it stays empty and the text becomes "0/0".
            var failedItems = new List<DatabaseBackupItem>();
            try
            {
            var items = (await manager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).ToList();

            // Only enabled items are marked as failed
            failedItems = items.Where(dbbi => dbbi.IsBackupEnabled).ToList();
            if (failedItems.Any())
            {
                Logger.LogDebug("Updating DatabaseBackupItems... Item count: {Count}", failedItems.Count);
                foreach (DatabaseBackupItem databaseBackupItem in failedItems)
                {
                    databaseBackupItem.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
                    databaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
                    databaseBackupItem.StatusDate = DateTime.Now;
                    // An earlier, more specific error message is kept, and only a blank message
                    // gets this generic text.
                    if (string.IsNullOrWhiteSpace(databaseBackupItem.LastErrorMessage))
                    {
                        databaseBackupItem.LastErrorMessage = $"Database backup task initialization failed: {exception.Message}";
                    }
                }
                if (!await manager.UpdateDatabaseBackupItemsAsync(failedItems))
                {
                    Logger.LogError("Database backup task items update failed!");
                }
                else
                {
                    Logger.LogDebug("Updated DatabaseBackupItems... Item count: {Count}", failedItems.Count);
                }
            }
            }
            catch (Exception itemsEx)
            {
                Logger.LogError(itemsEx, "Database backup task items update failed!");
            }


            // Update Task Status
            taskExecutionContext.ChangeStatus(Interoperability.Domains.Common.Model.ExecutionStatus.Failed);
            // The backup task and its underlying Task get the same failed status object and Id.
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
            databaseBackupTask.StatusTypeId = databaseBackupTask.StatusType.Id;
            databaseBackupTask.Task.StatusType = databaseBackupTask.StatusType;
            databaseBackupTask.Task.StatusTypeId = databaseBackupTask.Task.StatusType.Id;
            // For example, three enabled items give "0/3"; disabled items are not counted.
            databaseBackupTask.CompletedAndTotal = $"0/{failedItems.Count}"; // Set completed count

            try
            {
                // Save changes to DB
                await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask, true, true);
                // The journal commit runs only after the task update and is skipped if that update
                // throws.
                await _fileRepository.CommitJournalChangesAsync();
            }
            catch (Exception dbEx)
            {
                Logger.LogError(dbEx, "Database backup task update failed!");
            }
        } 

        #endregion

    }
}
