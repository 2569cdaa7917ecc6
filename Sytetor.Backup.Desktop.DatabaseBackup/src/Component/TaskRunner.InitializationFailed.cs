/*
 * Handles a failed initialization step of a database backup task by recording the failure in
 * storage as well as in the log. Each enabled backup item is marked failed, given a status date
 * and, if it has none, an error message, and the items are saved through the manager. After that,
 * and whether or not the item update succeeded, the execution context is set to Detained. The task
 * and its wrapped Task are marked failed, the task is saved, and the file repository's journal
 * changes are committed.
 */
using MongoDB.Driver;
using MySqlX.XDevAPI.Relational;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Component
{
    public partial class TaskRunner : ComponentBase<IDatabaseBackupContext>, ITaskRunner, IExceptionProcessor<Interoperability.Domains.DataAccess.Model.DatabaseBackupItem>
    {
        /// <summary>
        /// Runs as async void, so callers cannot await it; any exception thrown outside the try
        /// blocks below escapes unobserved. Only the item updates and the final save are guarded.
        /// </summary>
        private async void OnInitializationFailed(Exception exception, string executionStep)
        {
            Logger.LogError(exception, "{executionStep} failed!", executionStep);

            // Declared outside the try so the progress text below still has a count if loading
            // items throws, in which case it stays 0 and gives "0/0".
            var enabledItemCount = 0;

            try
            {
                // Only items with backup enabled are marked failed and counted; disabled items
                // keep their current status.
                var databaseBackupItems = (await manager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id))
                    .Where(dbbi => dbbi.IsBackupEnabled)
                    .ToList();
                enabledItemCount = databaseBackupItems.Count;

                // With no enabled items, no update call is made for items.
                if (databaseBackupItems.Any())
                {
                    Logger.LogDebug("Updating DatabaseBackupItems... Item count: {Count}", databaseBackupItems.Count);

                    foreach (var databaseBackupItem in databaseBackupItems)
                    {
                        // Both the id and the lookup object are set, so the status reads the same
                        // either way.
                        databaseBackupItem.StatusTypeId = Context.Data.Lookup.DatabaseBackupStatusFailed.Id;
                        databaseBackupItem.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
                        databaseBackupItem.StatusDate = DateTime.Now;

                        // An existing error message is kept; only a null, empty or whitespace one
                        // is replaced with the initialization error.
                        if (string.IsNullOrWhiteSpace(databaseBackupItem.LastErrorMessage))
                        {
                            databaseBackupItem.LastErrorMessage = $"Database backup task initialization failed: {exception.Message}";
                        }
                    }

                    // A false result is only logged; the task below is still marked failed.
                    var updated = await manager.UpdateDatabaseBackupItemsAsync(databaseBackupItems);

                    if (!updated)
                    {
                        Logger.LogError("Database backup task items update failed!");
                    }
                    else
                    {
                        Logger.LogDebug("Updated DatabaseBackupItems... Item count: {Count}", databaseBackupItems.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Database backup task items update failed!");
            }

            ((Interoperability.Domains.VersionManagement.Models.ExecutionContext)taskExecutionContext).ChangeStatus(ExecutionStatus.Detained);
            // The status is set from the lookup, its id is copied from it, and both are mirrored
            // onto the wrapped Task so all four values agree.
            databaseBackupTask.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
            databaseBackupTask.StatusTypeId = databaseBackupTask.StatusType.Id;
            databaseBackupTask.Task.StatusType = databaseBackupTask.StatusType;
            databaseBackupTask.Task.StatusTypeId = databaseBackupTask.Task.StatusType.Id;
            // Example: three enabled items give "0/3", since nothing counts as completed.
            databaseBackupTask.CompletedAndTotal = $"0/{enabledItemCount}";

            try
            {
                await manager.UpdateDatabaseBackupTaskAsync(databaseBackupTask, true, true);
                // Runs only if the task update did not throw; otherwise the commit is skipped and
                // the error is logged.
                await _fileRepository.CommitJournalChangesAsync();
            }
            catch (Exception ex)
            {
                // Logging here keeps a failed save from escaping the async void method unobserved.
                Logger.LogError(ex, "Database backup task update failed!");
            }
        }
    }
}
