/*
 * Downloads backed-up database versions and reports on backup tasks, cloud SQL file items, restore
 * orders and download progress. Each public method runs its work inside TryServiceResponseAsync or
 * TryServiceResponse, so results come back as service responses. A download finds the local task
 * item by cloud id and asks the USN file API for the download operations of the requested version.
 * It then hands each operation to the shared downloader, whose progress GetDownloadStatus later
 * reads back.
 */
namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

using System.Linq.Expressions;
using System.Security.Principal;
using Component;
using Context;
using Interoperability.Base.Encapsulation.Service;
using Interoperability.Domains.Communication.Model.ApiContract.File;
using Interoperability.Domains.Communication.Model.ApiContract.UsnFile;
using Interoperability.Domains.Common.Pagination;
using Interoperability.Domains.DatabaseBackup.Context;
using Interoperability.Domains.DatabaseBackup.Factory;
using Interoperability.Domains.DatabaseBackup.Models;
using Interoperability.Domains.DatabaseBackup.Models.USN;
using Interoperability.Domains.DatabaseBackup.Service;
using Interoperability.Domains.DataAccess.Model;
using Interoperability.Domains.Synchronization.Models;
using Microsoft.Extensions.Logging;
using USNBackup;
using FileInfo = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File.FileInfo;

public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
{
    /// <summary>
    /// A database with no matching task item, no backup file or no cloud operations is logged and
    /// skipped, so the others still run. The result is true once the loop ends.
    /// </summary>
    public async Task<IServiceResponse<bool>> DownloadDatabasesAsync(
        IServiceRequest<DatabaseBackupDownloadRequestData> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            foreach (var databaseToDownload in request.Data.DatabasesToDownload)
            {
                // Only the first task item whose CloudId matches is used, so any further matches
                // are ignored.
                var x = await _databaseBackupTaskItemRepository.QueryAsync(op => op.CloudId == databaseToDownload.DatabaseId);
                var databaseBackupTaskItem = x.FirstOrDefault();

                if (databaseBackupTaskItem == null)
                {
                    Logger.LogDebug("Database Backup Task Item Not FOund. Id : {DatabaseId}", databaseToDownload.DatabaseId);
                    continue;
                }

                if (databaseBackupTaskItem.BackupFile == null)
                {
                    Logger.LogDebug("Database Backup Task Item File Not Found. Id : {DatabaseId}", databaseToDownload.DatabaseId);
                    continue;
                }

                // A null CloudId is sent as the default value of its type, and the version number
                // is sent as a string.
                var operations = await _usnFileApiClient.GetDownloadFileOperationAsync(databaseBackupTaskItem.BackupFile.CloudId ?? default, databaseToDownload.VersionNumber.ToString());

                if (operations == null || !operations.Any())
                {
                    Logger.LogDebug("No Operation Found in Cloud For Cloud File Id : {CloudId}",
                        databaseBackupTaskItem.BackupFile.CloudId ?? default);
                    continue;
                }
                    
                Logger.LogDebug("Download Operation is starting for database : {DbName}", databaseBackupTaskItem.DbName);

                foreach (var @do in  operations)
                {
                    // Only the file-name part of the operation's FileName is kept and joined to
                    // the download folder. For example, folder "D:\dl" and name "x\db.bak" give
                    // "D:\dl\db.bak".
                    var serviceRequest = Context.MessageFactory.CreateServiceRequest(this, new DownloadVersionRequest
                    {
                        VersionNumber = databaseToDownload.VersionNumber,
                        Destination = Path.Join(request.Data.DownloadFolder, Path.GetFileName(@do.FileName))
                    });

                    // Each download is awaited before the next starts, so the operations of a
                    // database, and the databases themselves, download one at a time.
                    await _usnBackupDownloader.DownloadAsync(@do.Uuid, @do.TotalPartCount, serviceRequest.Data.Destination, @do.BytesToWriteOnDisk, databaseBackupTaskItem.DbName);
                }
            }

            return true;
        }, false);


    }

    /// <summary>
    /// Throws a component exception when no task has the given id. DatabaseList holds only the
    /// task's items with IsBackupEnabled set.
    /// </summary>
    public async Task<IServiceResponse<DatabaseBackupTaskInfo>> GetDatabaseBackupTaskAsync(
        IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var task = await _taskManager.GetDatabaseBackupTaskAsync(request.Data);

            if (task == null)
                throw Context.MessageFactory.CreateComponentException(this, "Database backup task not found!");

            var x = (await _taskManager.GetDatabaseBackupItemsAsync(task.Id))
                .Where(dbbi => dbbi.IsBackupEnabled);

            var map = Context.Mapper.Map<DatabaseBackupTaskInfo>(task);
            map.DatabaseList = Context.Mapper.Map<IEnumerable<DatabaseBackupItemInfo>>(x.ToList());
            return map;
        });
    }

    public async Task<IServiceResponse<PaginationResponse<UsnSqlFileItem>>> GetSqlFileItemsAsync(
        IServiceRequest<UsnSqlFileFilter> serviceRequest)
    {
        return await TryServiceResponseAsync(async () =>
        {
            return await _usnFileApiClient
                .GetSqlFileItems(serviceRequest.Data);
        });
    }


    public async Task<IServiceResponse<IEnumerable<RestoreOrder>>> GetRestoresAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Loads every restore order with its RestoreOrderItems included, then sorts them so
            // the highest Id comes first.
            var restores = await _restoreOrderRepository.GetAllAsync("RestoreOrderItems");

            restores = restores.OrderByDescending(op => op.Id).ToList();

            var items = restores.SelectMany(r => r.RestoreOrderItems);

            foreach (var item in items)
            {
                // A local MDF path gives the name without a cloud call: "C:\data\Sales.mdf"
                // becomes "Sales". Other items make one API call each, in turn, and keep their old
                // name if no file info comes back.
                if (!string.IsNullOrEmpty(item.MdfPath))
                {
                    item.DatabaseName = Path.GetFileNameWithoutExtension(item.MdfPath);
                }
                else
                {
                    var fileInfo = await _usnFileApiClient.GetAsync(item.CloudFileId);

                    if (fileInfo != null)
                    {
                        item.DatabaseName = fileInfo.Name;
                    }
                }
            }

            // The names were set on the item objects in place, so the returned orders carry them.
            return restores;
        });
    }

    /// <summary>
    /// Runs synchronously and returns the downloader's current monitors, including those of
    /// downloads started by DownloadDatabasesAsync.
    /// </summary>
    public IServiceResponse<IEnumerable<UsnDownloadMonitor>> GetDownloadStatus(IServiceRequest request)
    {
        return TryServiceResponse(() =>
        {
            return _usnBackupDownloader.GetUsnDownloads();
        });
    }
}
