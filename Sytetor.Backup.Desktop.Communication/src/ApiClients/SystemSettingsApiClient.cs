/*
 * Reads, creates and updates system settings through the shared API client, aimed at the backup
 * service's "settings" path. Each call targets the service root with an empty relative path, the
 * inherited empty query collection and the inherited cancellation token source's token. Reading
 * maps a list of setting items into one SystemSettings, while create and update send and return
 * SystemSettings directly.
 */
using System.Linq.Expressions;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.SystemSettings;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class SystemSettingsApiClient : ApiClientBase, ISystemSettingsApiClient
{
    /// <summary>
    /// Used only by GetSystemSettingsAsync to turn the item list into one settings object.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// The configured FileApiServiceUri passed to the base is replaced by the fixed "settings" path
    /// and the backup base address below.
    /// </summary>
    public SystemSettingsApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(
        lifetimeScope, apiClient, (Expression<Func<CommunicationServiceConfiguration, string>>)(config => config.FileApiServiceUri))
    {
        _mapper = mapper;
        apiClient.BaseAddress = Constants.BackupBaseAddress;
        apiClient.ServiceUri = "settings";
    }

    public async Task<SystemSettings?> GetSystemSettingsAsync()
    {
        // The empty relative path targets the service root. The list of setting items is mapped
        // into a single SystemSettings.
        var systemSettings =
            await ApiClient.GetAsync<IEnumerable<SystemSettingsItemInfo>>(string.Empty,
                queryParameters: _emptyQueryParametersCollection,
                ct: _cancellationTokenSource.Token);
        return _mapper.Map<SystemSettings>(systemSettings);
    }

    public async Task<SystemSettings?> CreateSystemSettingsAsync(SystemSettings systemSettings)
    {
        // The reply is returned as it comes, with no mapping step, so the server's reply must fit
        // SystemSettings itself rather than the item list that the read receives.
        var response = await ApiClient.PostAsync(string.Empty,
            queryParameters: _emptyQueryParametersCollection,
            requestBody: systemSettings,
            ct: _cancellationTokenSource.Token);
        return response;
    }

    public async Task<SystemSettings?> UpdateSystemSettingsAsync(SystemSettings systemSettings)
    {
        // The same root path as create, so only the HTTP verb tells the server whether to create
        // or replace.
        var response = await ApiClient.PutAsync(string.Empty,
            queryParameters: _emptyQueryParametersCollection,
            requestBody: systemSettings,
            ct: _cancellationTokenSource.Token);
        return response;
    }
}
