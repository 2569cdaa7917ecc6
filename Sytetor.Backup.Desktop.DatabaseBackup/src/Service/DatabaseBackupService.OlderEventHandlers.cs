/*
 * Turns backup-related events into database backup bookkeeping. When a backup file's
 * synchronization finishes, the matching backup item gets a history entry with its start time,
 * duration, size and outcome. The owning task is then finished if its status is one of the
 * finished statuses. When the application status changes under an exit or sleep-enabling action,
 * the task runner is stopped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.DatabaseBackup;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
{
    private async Task HandleTransferSyncEvent(SynchronizationEvent synchronizationEvent)
    {
        try
        {
            if (synchronizationEvent?.File == null)
            {
                Logger.LogWarning("Synchronization event file is null. se.IsSucceeded: {IsSucceded}", synchronizationEvent?.IsSucceded);
                return;
            }

            // The backup item is looked up by the synced file's id. Unknown items and cancelled
            // items get no history entry.
            var databaseBackupItem = await _taskManager.GetDatabaseBackupItemByBackupFileIdAsync(synchronizationEvent.File.Id);
            if (databaseBackupItem == null || databaseBackupItem.StatusTypeId == Context.Data.Lookup.DatabaseBackupStatusCancelled.Id)
                return;

            // The start time is the StartTime of this item's latest "waiting for upload" history
            // entry. The one-element array carries that entry, or null, out of the repository
            // scope. If there is no such entry, the event date is used, so the duration becomes
            // zero.
            var lastValidCreationTime = 
                (await _dbBackupHistoryRepositoryFactory.ScopeAsync(async repository => 
                        new[]
                        {
                            (await repository.QueryLazyAsync(history => 
                                history.DatabaseBackupItem.Id == databaseBackupItem.Id &&
                                history.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusWaitingForUpload.Id))
                            .OrderBy(history => history.StartTime)
                            .LastOrDefault()
                        }))
                .LastOrDefault()?.StartTime
                ?? synchronizationEvent.Date;

            // Example: a waiting entry at 10:00:00 and an event at 10:02:30 give 150 seconds,
            // which is truncated to long below.
            var duration = (synchronizationEvent.Date - lastValidCreationTime).TotalSeconds;

            // For Firebird tasks whose event replies to a VersionReadyEvent with a local version
            // length, that transferred byte count is recorded. Otherwise the backup file's length
            // is recorded.
            var request = Context.ObjectFactory.CreateDatabaseBackupItemHistoryCreateRequestData(
                databaseBackupItem.Id,
                lastValidCreationTime,
                (long)duration,
                databaseBackupItem.DatabaseBackupTask?.ServerType.AsEnumeration<DatabaseServerType>() == DatabaseServerType.Firebird &&
                synchronizationEvent.ReplyFor is VersionReadyEvent { LocalVersionInfo.VersionLength: { } transferredBytes }
                ? transferredBytes : databaseBackupItem.BackupFile.Length,
                1,
                Context.Data.Lookup.DatabaseBackupStatusSuccessful,
                nameof(DatabaseBackupStatus.Successful));

            // On failure, the successful status and the progress of 1 built above are overridden
            // with the failed status, the exception text and a progress of 0.1.
            if (!synchronizationEvent.IsSucceded)
            {                
                request.StatusType = Context.Data.Lookup.DatabaseBackupStatusFailed;
                request.Message = $"Backup file synchronization failed! {synchronizationEvent.Exception}";
                request.Progress = .1;
            }

            await _taskManager.CreateDatabaseBackupItemHistoryAsync(request);

            // The task is re-read after the history entry is written. It is finished only when its
            // current status id is in the finished status lookups.
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(databaseBackupItem.DatabaseBackupTaskId);
            if (Context.Data.Lookup.FinishedTaskStatusLookups.Any(item => item.Id == databaseBackupTask.StatusTypeId))
                await _taskRunner.FinishDatabaseBackupTaskExecutionAsync(databaseBackupTask);
        }
        catch (Exception exception)
        {
            // Any failure in the lookups, the history creation or the finishing step is logged
            // here and not rethrown.
            Logger.LogError(exception, "Database backup upload handling failed!");
        }
    }

    private async Task HandleApplicationStatusChangedEvent(ApplicationStatusChangedEvent @event)
    {
        var action = Context.Runtime.Application.StatusAction;
        // This parses as (Exit or EnableSleep) && NewValue != Executing. The runner is stopped
        // only for those two actions, and only when the application is not executing.
        if (action is ApplicationAction.Exit or ApplicationAction.EnableSleep && @event.NewValue != ApplicationStatus.Executing)
            await _taskRunner.StopAsync();
    }
}
