/*
 * Fetches the current license from the deployment management server and maps it into the License
 * model. The constructor points the shared API client at the license service, and GetLicenseAsync
 * depends on those settings to resolve its relative path.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    /// <summary>
    ///     Deployment Management Server API Client.
    /// </summary>
    public class DMSApiClient : ApiClientBase, IDMSApiClient
    {
        public DMSApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient)
            : base(
                lifetimeScope,
                apiClient,
                (Expression<Func<CommunicationServiceConfiguration, string>>)
                (
                    config => config.LicenseApiServiceUri
                )
            )
        {
            // The base constructor runs before this body, so these two assignments are applied to
            // the injected client after whatever the base does with it.
            apiClient.BaseAddress = Constants.DMSApiBaseAddress;
            apiClient.ServiceUri = "licenses";
        }
        
        public async Task<License> GetLicenseAsync()
        {
            // The path is "my", relative to the "licenses" service URI. Null options means no
            // request customization is applied, unlike the file client, which marks its exceptions
            // as handled externally.
            var result = await ApiClient.GetAsync<LicenseInfo>(
                "my",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token,
                null
            );

            // Mapping uses the mapper from the base class's Context rather than an injected
            // IMapper.
            return Context.Mapper.Map<License>(result);
        }
    }
}
