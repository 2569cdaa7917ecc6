/*
 * Sends file exception log records to the notification service. The constructor points the shared
 * API client at the notification base address with a service URI that already includes
 * "notification/v1/file-exception-log". CreateAsync posts the contract to that root and returns
 * the server's reply.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class FileExceptionLogApiClient : ApiClientBase, IFileExceptionLogApiClient
{
    private readonly IMapper _mapper;

    public FileExceptionLogApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) 
        : base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        apiClient.BaseAddress = Constants.NotificationBaseAddress;
        apiClient.ServiceUri = "notification/v1/file-exception-log";
        _mapper = mapper;
    }

    public async Task<FileExceptionLogApiContract> CreateAsync(FileExceptionLogApiContract apiContract)
    {
        // No cancellation token or options configurer is passed, so the API client's defaults for
        // those apply here, unlike the file client's requests.
        return await ApiClient.PostAsync<FileExceptionLogApiContract>(
            string.Empty,
            _emptyQueryParametersCollection,
            apiContract);
    }
}
