/*
 * Reads, creates, updates and deletes scheduled task bases on the backup service's
 * "schedules/tasks" route, addressing single items by their cloud id as the relative path. Create
 * and update first map the local TaskBase into a TaskBaseRequestInfo through AutoMapper and return
 * the server's TaskBaseInfo. The delete methods report true whenever they finish without an
 * exception.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.ScheduledTask;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class TaskBaseApiClient : ApiClientBase, ITaskBaseApiClient
{
    private readonly IMapper _mapper;

    public TaskBaseApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) :
        base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        _mapper = mapper;
        apiClient.BaseAddress = Constants.BackupBaseAddress;
        apiClient.ServiceUri = "schedules/tasks";
    }

    public async Task<IEnumerable<TaskBaseInfo>> GetTaskBasesAsync()
    {
        return await ApiClient.GetAsync<IEnumerable<TaskBaseInfo>>(string.Empty, _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<TaskBaseInfo> GetTaskBaseAsync(long taskBaseCloudId)
    {
        return await ApiClient.GetAsync<TaskBaseInfo>($"{taskBaseCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
    }

    public async Task<TaskBaseInfo> CreateTaskBaseAsync(TaskBase taskBase)
    {
        var taskBaseRequestInfo = _mapper.Map<TaskBaseRequestInfo>(taskBase);
        return await ApiClient.PostAsync<TaskBaseInfo, TaskBaseRequestInfo>(string.Empty, _emptyQueryParametersCollection,
            taskBaseRequestInfo, _cancellationTokenSource.Token);
    }

    public async Task<TaskBaseInfo> UpdateTaskBaseAsync(TaskBase taskBase)
    {
        var taskBaseRequestInfo = _mapper.Map<TaskBaseRequestInfo>(taskBase);
        // The path comes from the mapped request's Id, so a TaskBase whose mapping yields no
        // usable Id targets the wrong item.
        return await ApiClient.PutAsync<TaskBaseInfo, TaskBaseRequestInfo>($"{taskBaseRequestInfo.Id}", _emptyQueryParametersCollection,
            taskBaseRequestInfo, _cancellationTokenSource.Token);
    }

    public async Task<bool> DeleteTaskBaseAsync(long taskBaseCloudId)
    {
        // Checks for the item before deleting; for id 42, a GET on relative path 42 returning null
        // skips the DELETE, and the method still returns true.
        if (await GetTaskBaseAsync(taskBaseCloudId) != null)
        {
            await ApiClient.DeleteAsync($"{taskBaseCloudId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        }

        return true;
    }

    public async Task<bool> DeleteBulkTaskAsync(long taskBaseCloudId)
    {
        // Sends the DELETE to relative path {id}/bulk without the existence check used by
        // DeleteTaskBaseAsync.
        await ApiClient.DeleteAsync($"{taskBaseCloudId}/bulk", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        return true;
    }
}
