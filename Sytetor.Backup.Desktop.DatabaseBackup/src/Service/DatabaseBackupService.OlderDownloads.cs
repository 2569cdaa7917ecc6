/*
 * Starts and cancels downloads of stored database backups and keeps every download request in a
 * shared _downloadQueue of request groups. DownloadDatabaseBackup resolves each requested cloud id
 * to a local backup record. It refuses files that are already queued and either pending or
 * complete, and hands the rest to the version management service. CancelDownloadDatabaseBackup
 * checks the live download status, asks the version service to cancel, and then marks matching
 * unfinished queue entries as cancelled. Both methods return true whatever happens to individual
 * items.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Npgsql;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>
        , IDatabaseBackupService
    {
        /// <summary>
        /// Per-item outcomes are written into each DatabaseBackupDownloadItemInfo of the request as
        /// FileId, Status and Message; the returned value is always true.
        /// </summary>
        public async Task<bool> DownloadDatabaseBackup(IServiceRequest<DatabaseBackupDownloadRequestData> request)
        {
            foreach (DatabaseBackupDownloadItemInfo downloadItem in (request as IMessage<DatabaseBackupDownloadRequestData>)
                .Data.Databases)
            {
                DatabaseBackupItem? databaseBackupItem = await _taskManager.GetDatabaseBackupItemByCloudIdAsync(downloadItem.DatabaseBackupItemCloudId);
                if (databaseBackupItem == null)
                {
                    // Without a local record there is no backup file id, so FileId is filled with
                    // the cloud id and the caller can still match the error to its item.
                    downloadItem.FileId = downloadItem.DatabaseBackupItemCloudId;
                    downloadItem.Status = FileTransferStatus.Error;
                    downloadItem.Message = "Local file record for database not found!";
                    continue;
                }
                downloadItem.DownloadRequestDate = DateTime.Now;
                (string DownloadFolder, DatabaseBackupDownloadItemInfo? TransferItem) downloadData =
                    _downloadQueue.SelectMany(downloadGroup => downloadGroup.Databases
                        .Select(downloadItem => (downloadGroup.DownloadFolder, downloadItem)))
                        .FirstOrDefault(downloadInfo => downloadInfo.downloadItem.FileId == databaseBackupItem.BackupFile.Id);
                // The lookup above returns the first entry, across all earlier groups, whose
                // FileId equals this backup file's id. A default tuple with a null TransferItem
                // means the file was never queued.
                if (downloadData.TransferItem != null)
                {
                    // The live download status is read by blocking on .Result inside this async
                    // method.
                    var versionInfo = _versionManagementService
                        .QueryDownloadStatus(request.Reuse(databaseBackupItem?.BackupFileId ?? 0)).Result.Data;
                    // An entry not yet in a finished status is promoted to Completed once the
                    // version service reports Done, so the queue reflects downloads that ended in
                    // the background.
                    if (!_finishedDownloadStatuses.Contains(downloadData.TransferItem.Status)
                        &&
                        versionInfo == DownloadStatus.Done)
                    {
                        downloadData.TransferItem.Status = FileTransferStatus.Completed;
                    }
                    // Idle is the status given to a download that was started successfully, and
                    // Completed marks a finished one. Either way a second download of the same
                    // file is refused: a queued Idle entry for file 42 rejects a new request for
                    // file 42.
                    if (downloadData.TransferItem.Status == FileTransferStatus.Completed
                        || downloadData.TransferItem.Status == FileTransferStatus.Idle)
                    {
                        downloadItem.FileId = databaseBackupItem.BackupFile.Id;
                        downloadItem.Status = FileTransferStatus.Error;
                        downloadItem.Message = "Database backup is already in the download list!";
                        continue;
                    }
                }
                // The file is saved in the request's DownloadFolder under the backup file's own
                // name; for example, folder C:\Backups and name db.bak give C:\Backups\db.bak.
                var versionDownloadRequest = Context
                        .MessageFactory
                            .CreateServiceRequest<DownloadVersionRequest>(this,
                                new DownloadVersionRequest()
                                {
                                    File = databaseBackupItem.BackupFile,
                                    VersionNumber = downloadItem.VersionNumber,
                                    Destination = Path.Join((request as IMessage<DatabaseBackupDownloadRequestData>).Data.DownloadFolder, databaseBackupItem.BackupFile.Name)
                                });
                var result = await _versionManagementService.DownloadVersionAsync(versionDownloadRequest);
                downloadItem.FileId = databaseBackupItem.BackupFile.Id;
                // Success needs both a successful call and a true result. Otherwise the item is
                // Failed and its message is the exception message, which is null when the call
                // failed without an exception.
                downloadItem.Status = result.IsSuccessful && result.Data ? FileTransferStatus.Idle : FileTransferStatus.Failed;
                downloadItem.Message = result.IsSuccessful && result.Data ? "Ok." : result.Exception?.Message;
            }
            // The whole request group is queued after the loop, including items that ended in
            // Error or Failed, so later calls to both methods search it.
            _downloadQueue.Add((request as IMessage<DatabaseBackupDownloadRequestData>).Data);
            return true;
        }

        /// <summary>
        /// Items with no local backup record are skipped without any status change, and the method
        /// always returns true.
        /// </summary>
        public async Task<bool> CancelDownloadDatabaseBackup(IServiceRequest<IEnumerable<DatabaseBackupDownloadItemInfo>> request)
        {
            foreach (DatabaseBackupDownloadItemInfo downloadItem in (request as IMessage<IEnumerable<DatabaseBackupDownloadItemInfo>>).Data)
            {
                DatabaseBackupItem? databaseBackupItem = await _taskManager.GetDatabaseBackupItemByCloudIdAsync(downloadItem.DatabaseBackupItemCloudId);
                if (databaseBackupItem == null)
                {
                    continue;
                }
                DownloadStatus downloadStatus = (await _versionManagementService
                    .QueryDownloadStatus(request.Reuse(databaseBackupItem.BackupFile.Id))).Data;
                bool cancelFailed = false;
                // Only Downloading or Done downloads get a cancel call. For any other status no
                // call is made and cancelFailed stays false, so the queue entries are still marked
                // cancelled below.
                if (downloadStatus == DownloadStatus.Downloading || downloadStatus == DownloadStatus.Done)
                {
                    IServiceRequest<long> cancelRequest = Context
                        .MessageFactory
                            .CreateServiceRequest<long>(this, databaseBackupItem.BackupFile.Id);
                    // An exception from the cancel call is caught and leaves cancelFailed false,
                    // so the queue entries are marked cancelled just as after a successful call.
                    try
                    {
                        var cancelResult = await _versionManagementService.CancelDownloadAsync(cancelRequest);
                        cancelFailed = !cancelResult.IsSuccessful || !cancelResult.Data;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!cancelFailed)
                {
                    // Entries are matched by cloud id across all queued groups, and only those not
                    // in a finished status are changed, so finished entries keep their outcome.
                    foreach (DatabaseBackupDownloadItemInfo transferItem in _downloadQueue
                        .SelectMany(downloadGroup => downloadGroup.Databases
                            .Where(innerDownloadItem => innerDownloadItem.DatabaseBackupItemCloudId == downloadItem.DatabaseBackupItemCloudId
                                && !_finishedDownloadStatuses.Contains(innerDownloadItem.Status))))
                    {
                        transferItem.Status = FileTransferStatus.Cancelled;
                        transferItem.Message = "Cancelled by the user!";
                    }
                }
            }
            return true;
        }
    }
}
