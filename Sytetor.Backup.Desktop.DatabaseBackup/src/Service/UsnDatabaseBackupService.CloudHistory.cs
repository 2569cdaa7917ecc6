/*
 * Lists and downloads backup history for a database backup item, using local history records or
 * the cloud file API. Each method first resolves the item or its containers through the task
 * manager. The two listing methods filter the records they get and map them to FileVersion through
 * the context mapper. The download method walks containers, their local files and matching history
 * records to find the requested history id. It then asks the cloud API for download operations and
 * hands each one to the local file manager.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Service;
using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

/// <summary>
/// <seealso cref="UsnDatabaseBackupService"/> class provides operations related to db backup service.
/// </summary>
public partial class UsnDatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IUsnDatabaseBackupService
{

    public async Task<IEnumerable<FileVersion>> GetNearestHistoryAsync(IServiceRequest<long> request)
    {
        // The repository is built on each call from the base component container.
        var repository = new UsnRepository<DbBackupHistory, long>(base.ComponentContainer);

        var databaseBackupItemStatusInfo = await _taskManager.GetDatabaseBackupItemFromCloudAsync(request.Data);

        // The filter keeps records of this item whose status is "local backup created" and that
        // started at or after the task's last execution time.
        var query = repository.QueryLazyAsync(history => 
            history.DatabaseBackupItem.Id == databaseBackupItemStatusInfo.Id &&
            history.StatusType.Id == Context.Data.Lookup.DatabaseBackupStatusVersionForLocalBackupCreated.Id &&
            history.StartTime >= databaseBackupItemStatusInfo.TaskLastExecutionTime);

        // Records are ordered by end time (start plus Duration seconds), and the last one wins.
        // For example, a record starting at 10:00 with duration 120 ends at 10:02, so it beats one
        // starting at 10:01 with duration 30. If nothing matches, LastOrDefault yields null, and
        // the array still holds that single element.
        var historyList = new[] {

            (await query).OrderBy(history => history.StartTime.AddSeconds(history.Duration)).LastOrDefault()
        };

        return Context.Mapper.Map<IEnumerable<FileVersion>>(historyList);
    }

    public async Task<IEnumerable<FileVersion>> GetCloudHistoriesAsync(IServiceRequest<long> request)
    {
        var databaseBackupItemInfo = await _taskManager.GetDatabaseBackupItemFromCloudAsync(request.Data);

        // When the item has no cloud file, -1 is passed as the file id.
        var historyVersions = await _usnFileApiClient.GetFileVersionsAsync(databaseBackupItemInfo.CloudFile?.Id ?? -1);

        var completedVersions = historyVersions.Where(version => version.StatusId == (long)StatusType.Completed);

        // The exception is raised only when the API returns no versions at all. If versions exist
        // but none are completed, an empty sequence is mapped instead.
        if (!historyVersions.Any())
            throw Context.MessageFactory.CreateComponentException(this, "Database is not backed up to the cloud yet!") ;

        return Context.Mapper.Map<IEnumerable<FileVersion>>(completedVersions);
    }

    public async Task<bool> DownloadHistoryAsync(IServiceRequest<DatabaseBackupDownloadRequestData> request)
    {
        foreach (var downloadItemInfo in request.Data.DownloadItems)
        {
            // Containers are fetched again for every download item, always using the request's Id.
            var containers = await _taskManager.GetCreatedContainersFromCloudAsync(request.Data.Id);

            foreach (var container in containers)
            {
                var files = await _localFileManager.GetLocalFilesAsync(container.Id);

                var option = new GetLocalHistoriesOptions() { FileIds = files.Select(file => file.Id) };

                var histories = await _adapter.GetRuntimeInfoAsync<DbBackupHistory, long>().QueryAllAsync<GetLocalHistoriesOptions, DbBackupHistory>(option);

                // The history is matched by the requested file version's HistoryId. Containers
                // without a match are skipped.
                var history = histories.FirstOrDefault(history => history.Id == downloadItemInfo.FileVersion.HistoryId);

                if (history == null)
                    continue;

                // Download operations are looked up by the history's UniqueId, and each one
                // supplies its own local output path.
                var usnFileDownloadOperations = await _usnFileApiClient.GetDownloadOperationsAsync(history.UniqueId);

                foreach (var usnFileDownloadOperation in usnFileDownloadOperations)
                {
                    var downloadFileRequest = new DownloadFileRequest()
                    {
                        FileRestoreVersion = request.Data.RestoreVersion,

                        FileName = history.LocalFile.FileAccess.FileName,

                        OutputFilePath = usnFileDownloadOperation.LocalPath,

                        Operation = usnFileDownloadOperation
                    };

                    // TaskIOHelper turns the request into the option object that the local file
                    // manager downloads with.
                    var fileOption = TaskIOHelper.GetFileOption(downloadFileRequest);

                    var downloadResult = await _localFileManager.DownloadAsync(fileOption);
                }
            }

        }

        // True is returned once all loops finish, whatever each download returned.
        return true;
    }
}
