/*
 * Reads, creates and updates system settings on the backup service's "settings" route. Each call
 * uses an empty relative path, the inherited empty query collection and the inherited cancellation
 * token source. Reads map a list of SystemSettingsItemInfo entries into one SystemSettings object,
 * while create and update send and receive SystemSettings directly.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings;
using SystemSettings = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.SystemSettings;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class SystemSettingsApiClient : ApiClientBase, ISystemSettingsApiClient
{
    private readonly IMapper _mapper;

    public SystemSettingsApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) :
        base(lifetimeScope, apiClient, config => config.FileApiServiceUri)
    {
        _mapper = mapper;
        // Both values are assigned after the base constructor has run, so they are in place before
        // any request method can be called.
        apiClient.BaseAddress = Constants.BackupBaseAddress;
        apiClient.ServiceUri = "settings";
    }

    public async Task<SystemSettings> GetSystemSettingsAsync()
    {
        var response = await ApiClient.GetAsync<IEnumerable<SystemSettingsItemInfo>>(string.Empty, _emptyQueryParametersCollection, _cancellationTokenSource.Token);
        // Turning a collection of items into a single SystemSettings depends on a matching map
        // registered in the injected mapper; AutoMapper throws if none exists.
        return _mapper.Map<SystemSettings>(response);
    }

    public async Task<SystemSettings> CreateSystemSettingsAsync(SystemSettings systemSettings)
    {
        return await ApiClient.PostAsync<SystemSettings>(string.Empty, _emptyQueryParametersCollection, systemSettings,
            _cancellationTokenSource.Token);
    }

    public async Task<SystemSettings> UpdateSystemSettingsAsync(SystemSettings systemSettings)
    {
        return await ApiClient.PutAsync<SystemSettings>(string.Empty, _emptyQueryParametersCollection, systemSettings,
            _cancellationTokenSource.Token);
    }
}
