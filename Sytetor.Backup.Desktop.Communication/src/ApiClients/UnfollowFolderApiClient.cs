/*
 * Registers and removes unfollowed folders on the backup service's "unfollow-folders" route.
 * Creating posts the folder and installation cloud ids and returns the server's
 * UnFollowFolderInfo, while deleting addresses the record by folder id.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Folder;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class UnfollowFolderApiClient : ApiClientBase, IUnfollowFolderApiClient
{
    private readonly IMapper _mapper;

    public UnfollowFolderApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) :
        base(lifetimeScope, apiClient, config => config.ArchiveApiServiceUri)
    {
        _mapper = mapper;
        apiClient.ServiceUri = "unfollow-folders";
        apiClient.BaseAddress = Constants.BackupBaseAddress;
    }

    public async Task<UnFollowFolderInfo> CreateAsync(long folderId, long installationId)
    {
        // The anonymous object's property names become the request body's field names, so renaming
        // FolderCloudId or InstallationCloudId changes what the server receives.
        return await ApiClient.PostAsync<UnFollowFolderInfo, object>(string.Empty, _emptyQueryParametersCollection,
            new { FolderCloudId = folderId, InstallationCloudId = installationId }, _cancellationTokenSource.Token);
    }

    public async Task<bool> DeleteAsync(long folderId)
    {
        await ApiClient.DeleteAsync($"{folderId}", _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        // Returns true whenever DeleteAsync completes; failures surface only as exceptions from
        // the call above.
        return true;
    }
}
