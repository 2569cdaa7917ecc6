/*
 * Fetches the signed-in account's policy from the backup service and turns it into an
 * AccountPolicy. GetMyPolicyAsync makes two GET calls in sequence, one for the policy at
 * "me/policy" and one for the organization settings. It attaches the second result to the first
 * and maps the combined object with AutoMapper. It then overrides the monitored-files update date
 * with the one the shared runtime context holds from the last heartbeat.
 */
using AutoMapper;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class UsersApiClient : ApiClientBase, IUsersApiClient
{
    private readonly IMapper _mapper;
    public UsersApiClient(
        ILifetimeScope lifetimeScope,
        IApiClient apiClient,
        IMapper mapper)
        : base(lifetimeScope, apiClient, config => config.UsersApiServiceUri)
    {
        _mapper = mapper;
        apiClient.BaseAddress = Constants.BackupBaseAddress;

        apiClient.ServiceUri = "users";
    }


    public async Task<AccountPolicy?> GetMyPolicyAsync()
    {
        var response = await ApiClient.GetAsync<PolicyInfo>("me/policy", _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);

        // Unlike the first call, this one passes SetExactRequestUri a full URI built from
        // BaseAddress plus the path. The result must be attached before the mapping below so that
        // it reaches the AccountPolicy.
        response.OrganizationalSettings = await ApiClient.GetAsync<OrganizationalSettingsInfo>("organization-settings/my-setting", 
            _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token, (ApiRequestOptions options) => options.SetExactRequestUri(ApiClient.BaseAddress + "organization-settings/my-setting"));

        var account = this._mapper.Map<AccountPolicy>(response);
        if (account.MonitoredFiles is not null && this.Context.Runtime.LastHeartBeatResponse?.OrganizationalSettingsUpdateDate is not null)
        {
            // This runs only when both MonitoredFiles and the heartbeat date exist; otherwise the
            // date set by the mapping is kept.
            account.MonitoredFiles.UpdateDate = this.Context.Runtime.LastHeartBeatResponse.OrganizationalSettingsUpdateDate ?? DateTime.MinValue;
        }
       return account;
    }

}
