/*
 * Reads and reports installation records and related product metadata through the inherited
 * ApiClient, rooted at the "installations" service path set in the constructor. Plain reads return
 * the wire contract as received. ReportInstallationAsync maps the domain Installation to an
 * InstallationReport before posting. GetFeatureListAsync maps the received contract to the
 * configuration-side FeatureList through the injected AutoMapper instance. The two aliases at the
 * top keep apart the two FeatureList types that share a name.
 */
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FeatureList = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FeatureList;
using FeatureListApiContract = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation.FeatureList;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class InstallationApiClient : ApiClientBase, IInstallationApiClient
    {
        private readonly IMapper _mapper;

        public InstallationApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.InstallationApiServiceUri)
        {
            _mapper = mapper;
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "installations";
        }

        public async Task<System.Collections.Generic.IEnumerable<InstallationInfo>> GetInstallationsAsync()
        {
            var response = await ApiClient.GetAsync<System.Collections.Generic.IEnumerable<InstallationInfo>>("", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            return response;
        }

        public async Task<System.Collections.Generic.IEnumerable<InstallationInfo>> GetMyInstallationsAsync()
        {
            // Unlike the heartbeat client, relative paths here carry no trailing slash; for
            // example, cloud id 7 gives "7".
            var response = await ApiClient.GetAsync<System.Collections.Generic.IEnumerable<InstallationInfo>>("me", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            return response;
        }

        public async Task<InstallationInfo> GetInstallationAsync(long installationCloudId)
        {
            var response = await ApiClient.GetAsync<InstallationInfo>($"{installationCloudId}", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            return response;
        }

        public async Task<InstallationInfo> ReportInstallationAsync(Installation installation)
        {
            // The mapping runs before the request, so a missing AutoMapper configuration for
            // Installation fails here without any network call.
            var content = _mapper.Map<InstallationReport>(installation);
            var response = await ApiClient.PostAsync<InstallationInfo, InstallationReport>("", queryParameters: _emptyQueryParametersCollection, requestBody: content, ct: _cancellationTokenSource.Token, configurator: options =>
            {
                // Only this request in the class sets ForbidRetries, and it shares
                // ExceptionsHandledExternally with GetLatestProductVersionAsync.
                options.ForbidRetries = true;
                options.ExceptionsHandledExternally = true;
            });

            return response;
        }

        public async Task<FeatureList> GetFeatureListAsync()
        {
            var response = await ApiClient.GetAsync<FeatureListApiContract>($"feature_list/", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);

            var mapOfFeatureList = _mapper.Map<FeatureList>(response);

            return mapOfFeatureList;
        }

        public async Task<string> GetLatestProductVersionAsync()
        {
            // The response is read as dynamic, so its version member is resolved at run time, and
            // the method returns null when the whole response is null.
            var response = await ApiClient.GetAsync<dynamic>($"version", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token, configurator: options =>
            {
                options.ExceptionsHandledExternally = true;
            });

            return response?.version;
        }

        public async Task<InstallationInfo> GetActiveInstallationAsync()
        {
            // The status filter is written into the relative path rather than passed through
            // queryParameters, and the result is read as a list.
            var installations = await ApiClient.GetAsync<System.Collections.Generic.List<InstallationInfo>>("?status=1", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            // The first installation returned is taken; an empty list and a null response both
            // yield null.
            var installationInfo = installations?.FirstOrDefault();
            return installationInfo;
        }
    }
}
