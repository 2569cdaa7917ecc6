/*
 * Queues downloads of database backup versions through the version management service, reports
 * their progress, checks whether task activity may run, and stops the task runner when the
 * application is told to stop. DownloadDatabasesAsync resolves each requested item through the
 * task manager and turns away items already waiting or in progress in the shared _downloadQueue.
 * It asks for a version download for the rest, records a status and message on each item, then
 * appends the whole request group to _downloadQueue. GetDatabaseDownloadListAsync reads the same
 * queue objects, refreshes their status, and returns them flattened with the newest request first.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.TaskScheduling.Services;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
    {
        /// <summary>
        /// Each item's result goes into its own FileId, Status and Message rather than into the
        /// return value. The method returns true unless an exception escapes into
        /// TryServiceResponseAsync.
        /// </summary>
        public async Task<IServiceResponse<bool>> DownloadDatabasesAsync(IServiceRequest<DatabaseBackupDownloadRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                foreach (DatabaseBackupDownloadItemInfo databaseToDownload in request.Data.Databases)
                {
                    DatabaseBackupItem? databaseBackupItem = await _taskManager.GetDatabaseBackupItemByCloudIdAsync(databaseToDownload.DatabaseBackupItemCloudId);

                    if (databaseBackupItem == null)
                    {
                        // With no local record there is no backup file id, so the cloud id is
                        // stored as FileId. The item stays in request.Data and is still queued at
                        // the end, so the listing shows it as Failed.
                        databaseToDownload.FileId = databaseToDownload.DatabaseBackupItemCloudId;
                        databaseToDownload.Status = FileTransferStatus.Failed;
                        databaseToDownload.Message = "Local file record for database not found!";

                        continue;
                    }

                    // This is set only for items whose record was found; items rejected above keep
                    // their previous DownloadRequestDate, which later drives the sort order of the
                    // listing.
                    databaseToDownload.DownloadRequestDate = DateTime.Now;

                    // Every queued group is flattened into (folder, item) pairs, and the first
                    // pair whose FileId matches this backup file is taken. When nothing matches,
                    // the default tuple has a null Item2, so the duplicate check below is skipped.
                    ValueTuple<string, DatabaseBackupDownloadItemInfo> downloadInfoItem = _downloadQueue.SelectMany((downloadGroup) =>
                    {
                        return downloadGroup.Databases.Select((downloadItem) =>
                        {
                            return (downloadGroup.DownloadFolder, downloadItem);
                        });
                    }).FirstOrDefault((downloadInfo) =>
                    {
                        return (downloadInfo.Item2.FileId == databaseBackupItem.BackupFile.Id);
                    });

                    if (downloadInfoItem.Item2 != null)
                    {
                        DownloadStatus? downloadStatus = (await _versionManagementService.QueryDownloadStatus(request.Reuse(databaseBackupItem?.BackupFileId ?? 0))).Data;

                        // A queued item that is not in a finished status but that version
                        // management reports as NotInQueue is treated as in progress. The listing
                        // method applies the same rule.
                        if (!_finishedDownloadStatuses.Contains(downloadInfoItem.Item2.Status) && downloadStatus == DownloadStatus.NotInQueue)
                        {
                            downloadInfoItem.Item2.Status = FileTransferStatus.InProgress;
                        }

                        // Only Waiting or InProgress entries block a new request, so a backup
                        // whose earlier download ended, for example as Cancelled, can be requested
                        // again.
                        if (downloadInfoItem.Item2.Status == FileTransferStatus.InProgress || downloadInfoItem.Item2.Status == FileTransferStatus.Waiting)
                        {
                            databaseToDownload.FileId = databaseBackupItem.BackupFile.Id;
                            databaseToDownload.Status = FileTransferStatus.Failed;
                            databaseToDownload.Message = "Database backup is already in the download list!";

                            continue;
                        }
                    }

                    // The destination joins the request folder and the backup file name. For
                    // example, "D:\Backups" and "db.bak" give "D:\Backups\db.bak".
                    DownloadVersionRequest downloadRequest = new DownloadVersionRequest()
                    {
                        File = databaseBackupItem.BackupFile,
                        VersionNumber = databaseToDownload.VersionNumber,
                        Destination = Path.Join(request.Data.DownloadFolder, databaseBackupItem.BackupFile.Name),
                    };

                    IServiceRequest<DownloadVersionRequest> downloadServiceRequest = Context.MessageFactory.CreateServiceRequest(this, downloadRequest);
                    IServiceResponse<bool> downloadServiceResponse = await _versionManagementService.DownloadVersionAsync(downloadServiceRequest);

                    databaseToDownload.FileId = downloadServiceRequest.Data.File.Id;
                    // The status is Waiting only when the call succeeded and returned true;
                    // otherwise it is Cancelled. A successful call that returns false has no
                    // exception, so Message becomes null, and the listing later fills it with
                    // "Download cancelled!".
                    databaseToDownload.Status = (downloadServiceResponse.IsSuccessful && downloadServiceResponse.Data) ? FileTransferStatus.Waiting : FileTransferStatus.Cancelled;
                    databaseToDownload.Message = (downloadServiceResponse.IsSuccessful && downloadServiceResponse.Data) ? "Ok." : downloadServiceResponse.Exception?.Message;
                }

                // The whole group is added once, after the loop, and includes the failed items.
                // The listing holds these same item objects, so status changes made there persist
                // in the queue.
                _downloadQueue.Add(request.Data);

                return true;
            });
        }

        public async Task<IServiceResponse<bool>> CancelDatabaseDownloadsAsync(IServiceRequest<IEnumerable<DatabaseBackupDownloadItemInfo>> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                return true;
            });
        }

        /// <summary>
        /// The work runs synchronously inside TryServiceResponse, and the finished response is
        /// wrapped with Task.FromResult.
        /// </summary>
        public Task<IServiceResponse<IEnumerable<DataTransferStatus<DatabaseBackupItemInfo>>>> GetDatabaseDownloadListAsync(IServiceRequest request)
        {
            return Task.FromResult(TryServiceResponse(() =>
            {
                return (IEnumerable<DataTransferStatus<DatabaseBackupItemInfo>>)_downloadQueue.SelectMany((downloadGroup) =>
                {
                    return downloadGroup.Databases.Select((downloadItem) =>
                    {
                        // Both lookups block on .Result because this lambda is synchronous. The
                        // origin is fetched from the cloud side for every item on every call.
                        DatabaseBackupItemInfo origin = _taskManager.GetDatabaseBackupItemFromCloudAsync(downloadItem.DatabaseBackupItemCloudId).Result;
                        DownloadStatus? downloadStatus = _versionManagementService.QueryDownloadStatus(request.Reuse(downloadItem.FileId)).Result.Data;

                        // The status change is written back to the queued item, so it persists
                        // across later calls and affects the duplicate check in
                        // DownloadDatabasesAsync.
                        if (!_finishedDownloadStatuses.Contains(downloadItem.Status) && downloadStatus == DownloadStatus.NotInQueue)
                        {
                            downloadItem.Status = FileTransferStatus.InProgress;
                        }

                        // The ??= operator keeps any message that is already set, such as "Ok."
                        // from a successful request, so the default text below applies only when
                        // the message is null, and a later status change does not replace an
                        // existing message.
                        downloadItem.Message ??= downloadItem.Status switch
                        {
                            FileTransferStatus.Failed => "Invalid download request!",
                            FileTransferStatus.Waiting => "Waiting for download to be started!",
                            FileTransferStatus.InProgress => "Downloading.",
                            FileTransferStatus.TransferCompleted => "Download finished! Preparing for finalization.",
                            FileTransferStatus.Finalizing => "Finalizing.",
                            FileTransferStatus.Successful => "Download completed.",
                            FileTransferStatus.Invalid => "Download failed!",
                            FileTransferStatus.Cancelled => "Download cancelled!",
                            _ => "Unknown!"
                        };

                        return new DataTransferStatus<DatabaseBackupItemInfo>()
                        {
                            Origin = origin,
                            Path = Path.Join(downloadGroup.DownloadFolder, origin.CloudFile?.Name),
                            Size = origin.DatabaseSize,
                            StatusDate = DateTime.Now,
                            Status = downloadItem.Status,
                            StatusDescription = downloadItem.Message,
                            DownloadRequestDate = downloadItem.DownloadRequestDate
                        };
                    }).ToList();
                })
                .ToList()
                .OrderByDescending((item) =>
                {
                    // The lists are built before sorting, so every status query runs once, and the
                    // newest requests come first.
                    return item.DownloadRequestDate;
                });
            },
            null));
        }

        /// <summary>
        /// The checks run in order and stop at the first one that fails, which sets
        /// validationResult and returns false. The license check always runs.
        /// checkServiceRunningStatus covers both this service and the task scheduling service. The
        /// returned task is always already completed.
        /// </summary>
        private Task<bool> CanPerformTaskActivityAsync(out string validationResult, bool checkAppRunningStatus = true, bool checkServiceRunningStatus = true, bool checkCloudServiceAccessibility = true)
        {
            if (Context.Configuration.ServiceLicense.GetActiveLicenseByLicenseType(LicenseType.Professional) == null)
            {
                validationResult = "Inappropriate license type.";

                return Task.FromResult(false);
            }

            if (checkAppRunningStatus && Context.Runtime.Application.StatusAction != ApplicationAction.Run)
            {
                validationResult = "The app is not running.";

                return Task.FromResult(false);
            }

            if (checkServiceRunningStatus && !IsRunning())
            {
                validationResult = "The service is not running.";

                return Task.FromResult(false);
            }

            if (checkServiceRunningStatus && _taskSchedulingService.Status != Interoperability.Base.Encapsulation.Component.ComponentStatus.Running)
            {
                validationResult = "The task scheduling service is not running.";

                return Task.FromResult(false);
            }

            if (checkCloudServiceAccessibility && Context.Runtime.CloudServiceStatus != CloudServiceStatus.Online)
            {
                validationResult = "The cloud service is not accessible.";

                return Task.FromResult(false);
            }

            validationResult = "OK";

            return Task.FromResult(true);
        }

        /// <summary>
        /// The task runner is stopped only when the requested action is Stop and the new status is
        /// not Terminating.
        /// </summary>
        private async Task On(ApplicationStatusChangedEvent @event)
        {
            ApplicationAction actionOnApp = Context.Runtime.Application.StatusAction;

            if ((actionOnApp == ApplicationAction.Stop) && @event.NewValue != ApplicationStatus.Terminating)
            {
                await _taskRunner.StopAsync();
            }
        }
    }
}
