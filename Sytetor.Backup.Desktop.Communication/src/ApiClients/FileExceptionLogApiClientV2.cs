/*
 * Sends file exception records to the backup service's "file-exception-logs" endpoint, a second
 * route alongside the notification-based client. The constructor sets the base address and service
 * URI on the injected API client. CreateAsync posts the contract and returns once the call
 * completes.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class FileExceptionLogApiClientV2 : ApiClientBase, IFileExceptionLogApiClientV2
{
    private readonly IMapper _mapper;

    public FileExceptionLogApiClientV2(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) 
        : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        apiClient.BaseAddress = Constants.BackupBaseAddress;
        apiClient.ServiceUri = "file-exception-logs";
        _mapper = mapper;
    }

    public async Task CreateAsync(FileExceptionApiContractV2 apiContract)
    {
        // The response is awaited but not returned, so callers only learn whether the post
        // finished or threw.
        await ApiClient.PostAsync<FileExceptionApiContractV2>(
            string.Empty,
            _emptyQueryParametersCollection,
            apiContract);
    }
}
