/*
 * When the account policy allows database backups, this starts three event consumers. Scheduled
 * backup tasks go to DatabaseBackupSchedulingEventHandler. Download results update the matching
 * entry in the shared download queue. Desktop-backup synchronization events copy history fields
 * onto backup history records and send a usage log. The synchronization consumer is started only
 * if it is not already running.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.UsageLog;
using System.Collections.Concurrent;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
    {
        private readonly IConsumer<TaskSchedulingEvent> _taskSchedulingConsumer;
        private readonly IConsumer<SynchronizationEvent> _synchronizationEventConsumer;
        private readonly IConsumer<DownloadEvent> _downloadEventConsumer;
        /// <summary>
        /// Groups of requested databases, each with its DownloadFolder; the download handler reads
        /// these entries and changes their Status in place.
        /// </summary>
        private readonly IList<DatabaseBackupDownloadRequestData> _downloadQueue;

        protected override async Task<bool> StartInternalAsync(IServiceRequest request)
        {
            // When backups are not allowed, no consumer is started, yet the method still reports
            // success.
            if (Context.Configuration.AccountPolicy.AllowDatabaseBackup)
            {
                await _taskSchedulingConsumer.StartAsync(TaskSchedulingTopic.DatabaseBackup.ToString(), 1,
                    DatabaseBackupSchedulingEventHandler);

                await _downloadEventConsumer.StartAsync(VersionManagementTopic.DatabaseBackupDownload.ToString(), 1, (downloadEvent) =>
                {
                    // Flattens every group into (folder, item) pairs, orders them newest request
                    // first, and takes the first Started or Queued item for this file. For
                    // example, with the same file queued at 10:00 and 10:05, the 10:05 entry is
                    // chosen. With no match, FirstOrDefault yields a default tuple, so
                    // downloadItem is null.
                    var downloadItem = _downloadQueue.SelectMany(downloadGroup => downloadGroup.Databases.Select(downloadItem => (downloadGroup.DownloadFolder, downloadItem)))
                    .OrderByDescending(downloadInfo => downloadInfo.downloadItem.DownloadRequestDate)
                    .FirstOrDefault(downloadInfo => downloadInfo.downloadItem.FileId == downloadEvent.File.Id && (downloadInfo.downloadItem.Status == FileTransferStatus.Started ||
                        downloadInfo.downloadItem.Status == FileTransferStatus.Queued))
                    .downloadItem;

                    if (downloadItem != null)
                    {
                        // A failed download is recorded as Cancelled, as there is no separate
                        // failure status here.
                        downloadItem.Status = downloadEvent.IsSucceded ? FileTransferStatus.Completed : FileTransferStatus.Cancelled;

                    }

                    // The handler does no asynchronous work, so it returns an already completed
                    // task.
                    return Task.CompletedTask;
                });

                // This guard keeps the consumer from being started a second time if it is already
                // running.
                if (_synchronizationEventConsumer.Status != ComponentStatus.Started)
                {

                    await _synchronizationEventConsumer.StartAsync(SynchronizationTopic.DesktopBackup.ToString(), 1, async (synchronizationEvent) =>
                    {
                        // History fields are copied only when the modified entity resolves to a
                        // DatabaseBackupItem. Every DbBackupHistory record with the event's
                        // CloudId gets that item's RegisterHistory and ContentHistory.
                        var databaseBackupItem = await Context.DataAccess.FindAsync<DatabaseBackupItem>(synchronizationEvent.ModifiedEntity);

                        if (databaseBackupItem != null)
                        {
                            var histories = await Context.DataAccess.FindAsync<DbBackupHistory>(predicate => predicate.CloudId == synchronizationEvent.Model.CloudId);

                            foreach (var history in histories)
                            {
                                history.RegisterHistory = databaseBackupItem.RegisterHistory;
                                history.ContentHistory = databaseBackupItem.ContentHistory;
                            }
                        }

                        // If no task matches, the handler stops before logging, but any history
                        // copying above has already happened.
                        var databaseBackupTask = await Context.DataAccess.FindAsync<DatabaseBackupTask>(synchronizationEvent.Model.TaskId);

                        if (databaseBackupTask == null)
                        {
                            return;
                        }

                        // Started maps to Start and Abort maps to Cancel. Any other status,
                        // including unexpected ones, counts as Finish.
                        var eventPeriod = synchronizationEvent.Model.EventStatus switch
                        {
                            EventStatusType.Started => "Start",
                            EventStatusType.Abort => "Cancel",
                            _ => "Finish",
                        };

                        // The period string picks the usage event and is also sent below as the
                        // Period value.
                        UsageLogEvent usageLogEvent = eventPeriod switch
                        {
                            "Start" => UsageLogEvent.DatabaseBackupStarted,
                            "Cancel" => UsageLogEvent.DatabaseBackupCanceled,
                            _ => UsageLogEvent.DatabaseBackupFinished,
                        };

                        // Duration is the current runtime time minus the event's origination date,
                        // so it measures from when the event was raised.
                        await SendUsageLogAsync(usageLogEvent, synchronizationEvent.OriginalRequest,
                            ("CustomerCode", Context.Configuration.CustomerCode),
                            ("TaskId", databaseBackupTask.TaskId),
                            ("TaskCode", databaseBackupTask.Code),
                            ("TaskTitle", databaseBackupTask.Title),
                            ("Status", databaseBackupTask.Status.ToString()),
                            ("Date", Context.Runtime.Date),
                            ("Period", eventPeriod),
                            ("CollectionId", databaseBackupTask.CollectionId),
                            ("TaskType", "Database"),
                            ("Duration", Context.Runtime.Time - synchronizationEvent.OriginationDate));
                    });
                }
            }


            // True is returned both when consumers were started and when backups are disallowed.
            return true;


        }
    }
}
