/*
 * Query and delete operations of the database backup service, each exposed as a response-returning
 * method. Every method takes the payload from request.Data, passes it to _taskManager,
 * _databaseBackupFileApiClient or _taskRunner, and usually converts the result into info types
 * through Context.Mapper. All work runs inside the TryServiceResponse wrappers, so thrown
 * component exceptions, such as "not found" cases, are handled there instead of escaping to the
 * caller. No method keeps state between calls beyond these shared fields.
 */
using AutoMapper;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Pagination;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.DatabaseBackup.Service;

public partial class DatabaseBackupService : ServiceBase<IDatabaseBackupContext>, IDatabaseBackupService
{
    public async Task<IServiceResponse<DatabaseBackupTaskInfo>> GetDatabaseBackupTaskAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(request.Data);

            // A missing task is reported by throwing, because the wrapper turns exceptions into
            // the response rather than returning null.
            if (databaseBackupTask is null)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Database backup task not found!");
            }

            // Only items with IsBackupEnabled are attached, so disabled databases of the task
            // never appear in DatabaseList.
            var databaseBackupItems = (await _taskManager.GetDatabaseBackupItemsAsync(databaseBackupTask.Id)).Where(dbbi => dbbi.IsBackupEnabled);

            var mapped = Context.Mapper.Map<DatabaseBackupTaskInfo>(databaseBackupTask);

            // ToList runs the deferred Where filter once before mapping, instead of leaving a lazy
            // query on the returned object.
            mapped.DatabaseList = Context.Mapper.Map<IEnumerable<DatabaseBackupItemInfo>>(databaseBackupItems.ToList());

            return mapped;
        });
    }

    public async Task<IServiceResponse<IEnumerable<DatabaseBackupTaskSummaryInfo>>> GetDatabaseBackupTasksAsync(IServiceRequest<bool> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // request.Data is a flag passed straight through, and its meaning is decided by the
            // task manager; this method and the next differ only in which manager query they call.
            var databaseBackupTasks = await _taskManager.GetDatabaseBackupTasksAsync(request.Data);

            return Context.Mapper.Map<List<DatabaseBackupTaskSummaryInfo>>(databaseBackupTasks);
        });
    }

    public async Task<IServiceResponse<IEnumerable<DatabaseBackupTaskSummaryInfo>>> GetDatabaseBackupTaskListAsync(IServiceRequest<bool> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var databaseBackupTasks = await _taskManager.GetDatabaseBackupTaskListAsync(request.Data);

            return Context.Mapper.Map<List<DatabaseBackupTaskSummaryInfo>>(databaseBackupTasks);
        });
    }

    public async Task<IServiceResponse<IEnumerable<DatabaseBackupTask>>> GetDatabaseBackupTaskListAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // This parameterless overload always asks for tasks with isDeleted false and returns
            // the domain entities without mapping.
            return await _taskManager.GetDatabaseBackupTaskListAsync(isDeleted: false);
        });
    }

    public async Task<IServiceResponse<IEnumerable<DatabaseBackupItemStatusInfo>>> GetDatabaseBackupItemsStatusAsync(IServiceRequest<long?> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // The nullable id is forwarded unchanged, so whether a null id selects all items is up
            // to the task manager.
            var databaseBackupItems = (await _taskManager.GetDatabaseBackupItemsAsync(request.Data)).ToList();

            return Context.Mapper.Map<List<DatabaseBackupItemStatusInfo>>(databaseBackupItems);
        });
    }

    public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemStatusInfo>>> GetDatabaseBackupTaskHistoryAsync(IServiceRequest<DatabaseBackupTaskHistoryRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Paging is done by the task manager; the mapper converts the whole
            // PaginationResponse, including its items.
            var databaseBackupHistory = await _taskManager.GetDatabaseBackupItemsHistoryAsync(databaseBackupTaskId: request.Data.DatabaseBackupTaskId, paginationRequest: request.Data.PaginationRequest);

            return Context.Mapper.Map<PaginationResponse<DatabaseBackupItemStatusInfo>>(databaseBackupHistory);
        });
    }

    public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemInfo>>> GetDatabaseBackupItemListAsync(IServiceRequest<DatabaseBackupItemRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Both item list calls return manager results as they are; the second reads items from
            // the cloud instead of local storage.
            return await _taskManager.GetDatabaseBackupItemsAsync(request: request.Data);
        });
    }

    public async Task<IServiceResponse<PaginationResponse<DatabaseBackupItemInfo>>> GetDatabaseBackupItemListFromCloudAsync(IServiceRequest<DatabaseBackupItemRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            return await _taskManager.GetDatabaseBackupItemsFromCloudAsync(databaseBackupItemRequest: request.Data);
        });
    }

    public async Task<IServiceResponse<IEnumerable<Interoperability.Domains.FileSystem.Model.FileVersion>>> GetDatabaseBackupItemVersionListAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var databaseBackupItem = await _taskManager.GetDatabaseBackupItemFromCloudAsync(databaseBackupItemCloudId: request.Data);

            // When the item has no CloudFile, -1 is sent as the file id instead of skipping the
            // call.
            var fileVersionListResponse = await _databaseBackupFileApiClient.GetSqlFileVersionsAsync(databaseBackupItem.CloudFile?.Id ?? -1);

            // Keeps only versions whose StatusId equals 2; Where is lazy and is evaluated when
            // mapped.
            var fileVersionSucceedList = fileVersionListResponse.Where(version => version.StatusId == 2);

            // The check runs on the full list, so with versions present but none at status 2 an
            // empty list is returned instead of this error.
            if (!fileVersionListResponse.Any())
            {
                throw Context.MessageFactory.CreateComponentException(this, "Database is not backed up to the cloud yet!");
            }

            return Context.Mapper.Map<IEnumerable<Interoperability.Domains.FileSystem.Model.FileVersion>>(fileVersionSucceedList);
        });
    }

    public async Task<IServiceResponse<bool>> DeleteDatabaseBackupTaskAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // The task is loaded first because deletion needs its TaskId, which differs from the
            // request's backup task id.
            var databaseBackupTask = await _taskManager.GetDatabaseBackupTaskAsync(id: request.Data);

            return await _taskManager.DeleteTaskAsync(databaseBackupTask.TaskId);
        });
    }

    public Task<IServiceResponse<IEnumerable<DatabaseBackupTask>>> GetRunningDatabaseBackupTasksAsync(IServiceRequest request)
    {
        // The running-task lookup is synchronous; AsTaskResult wraps the response so the method
        // still fits the async interface.
        return TryServiceResponse(() =>
        {
            return _taskRunner.GetRunningDatabaseBackupTasks();
        }).AsTaskResult();
    }
}
