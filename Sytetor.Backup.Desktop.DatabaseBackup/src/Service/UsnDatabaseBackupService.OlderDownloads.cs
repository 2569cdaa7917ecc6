/*
 * Handles downloads of older database backup versions, plus related cloud queries and task
 * deletion. Each method looks up the local backup task or task item whose CloudId matches the
 * request. It then calls the file API client with that record's cloud id, and runs the work
 * through TryServiceResponseAsync to produce the service response.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service
{
    public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
    {
        /// <summary>
        /// Requested databases are handled one at a time. A database is skipped with a debug log,
        /// rather than failing the call, when it has no matching task item, no backup file, or no
        /// cloud download operations.
        /// </summary>
        public async Task<IServiceResponse<bool>> DownloadDatabasesAsync(IServiceRequest<DatabaseBackupDownloadRequestData> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                foreach (var databaseToDownload in request.Data.DatabasesToDownload)
                {
                    var backupTaskItem = await _databaseBackupTaskItemRepository.QueryAsync(op => op.CloudId == databaseToDownload.DatabaseId);

                    // Only the first matching task item is used when several share the same
                    // CloudId.
                    var task = backupTaskItem.FirstOrDefault();
                    if (task == null)
                    {
                        Logger.LogDebug("Database Backup Task Item Not FOund. Id : {DatabaseId}", databaseToDownload.DatabaseId);
                        continue;
                    }

                    if (task.BackupFile == null)
                    {
                        Logger.LogDebug("Database Backup Task Item File Not Found. Id : {DatabaseId}", databaseToDownload.DatabaseId);
                        continue;
                    }

                    // A missing cloud file id is sent as 0, and the version number is passed to
                    // the API as a string.
                    var operations = await _usnFileApiClient.GetDownloadFileOperationAsync(task.BackupFile.CloudId.GetValueOrDefault(0), databaseToDownload.VersionNumber.ToString());

                    if (operations == null || !operations.Any())
                    {
                        Logger.LogDebug("No Operation Found in Cloud For Cloud File Id : {CloudId}", task.BackupFile.CloudId.GetValueOrDefault(0));
                        continue;
                    }

                    Logger.LogDebug("Download Operation is starting for database : {DbName}", task.DbName);
                    foreach (var operation in operations)
                    {
                        // Only the file-name part of the operation's FileName is kept. For
                        // example, FileName "a/b/db.bak" with download folder "C:\dl" gives
                        // "C:\dl\db.bak". Operations whose file names match therefore target the
                        // same destination.
                        var backupData = Context.MessageFactory.CreateServiceRequest(this, new DownloadVersionRequest() { VersionNumber = databaseToDownload.VersionNumber, Destination = System.IO.Path.Join(request.Data.DownloadFolder, System.IO.Path.GetFileName(operation.FileName)) });

                        // Each operation is awaited before the next one starts, so downloads run
                        // one after another. The destination is read back from the request built
                        // on the line above.
                        await _usnBackupDownloader.DownloadAsync(operation.Uuid, operation.TotalPartCount, backupData.Data.Destination, operation.BytesToWriteOnDisk, task.DbName);
                    }
                }

                // Returns true even when every requested database was skipped.
                return true;
            });
        }

        public async Task<IServiceResponse<IEnumerable<FileVersion>>> GetDownloadedDatabaseChangeLogsAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var backupTaskItem = await _databaseBackupTaskItemRepository.QueryAsync(op => op.CloudId == request.Data);

                // First() throws when no task item matches. CloudId.Value throws when the backup
                // file has no cloud id, and a null BackupFile fails here too.
                var versions = await _usnFileApiClient.GetDownloadedDatabaseChangeLogsAsync(backupTaskItem.First().BackupFile.CloudId.Value);

                return versions;
            });
        }

        public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemStatusInfo>>> GetDatabaseBackupTaskHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var backupTask = await _databaseBackupTaskRepository.QueryAsync(op => op.CloudId == request.Data.TaskId);

                // Defaults the sort property to "Id" by writing it back onto the caller's request
                // object.
                request.Data.OrderByProperty = request.Data.OrderByProperty ?? "Id";

                // First() throws when no backup task has the requested CloudId, so unknown task
                // ids fail instead of returning an empty page.
                return await _usnFileApiClient.GetDatabaseBackupTaskHistoryAsync(backupTask.First().CloudId.GetValueOrDefault(0), request.Data.PageNumber, request.Data.PageSize, request.Data.OrderByProperty, request.Data.OrderByDescending);
            });
        }

        public async Task<IServiceResponse<DatabaseBackupTaskInfo>> GetBackupTaskAsStatusInfoAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var backupTask = await _databaseBackupTaskRepository.QueryAsync(op => op.CloudId == request.Data);

                return await _usnFileApiClient.GetDatabaseBackupTaskInfoAsync(backupTask.First().CloudId.GetValueOrDefault(0));
            });
        }

        public async Task<IServiceResponse<bool>> DeleteDatabaseTaskByCloudIdAsync(IServiceRequest<long> request)
        {
            return await TryServiceResponseAsync(async () =>
            {
                var backupTask = await _databaseBackupTaskRepository.QueryAsync(op => op.CloudId == request.Data);

                // First() throws if the cloud id matches no local task, so nothing is deleted
                // anywhere.
                var task = backupTask.First();

                // The local task and its BackupTaskItems are removed before the cloud call. If the
                // cloud deletion then fails, the local rows are already gone. The long Id is cast
                // to int for the repository.
                await _databaseBackupTaskRepository.DeleteIncludingRelationsAsync((int)task.Id, include: x => x
                .Include(op => op.BackupTaskItems)); 

                // The task's DbName is read from the entity loaded before the delete, so it is
                // still available here.
                await _usnFileApiClient.DeleteDatabaseBackupTaskAsync(task.CloudId.GetValueOrDefault(0), task.DbName);
                return true;
            });
        }
    }
}
