/*
 * Reads licensing data from the "licenses" service root. Both methods send the same GET and differ
 * only in how the LicenseInfo response is mapped: one projects its Licenses collection to
 * LicenseItem values, and the other maps the whole response to a License.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.License;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class LicenseApiClient : ApiClientBase, ILicenseApiClient
    {
        private readonly IMapper _mapper;

        public LicenseApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.LicenseApiServiceUri)
        {
            _mapper = mapper;
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "licenses";
        }

        public async Task<IEnumerable<LicenseItem>> GetMyLicensesAsync()
        {
            var response = await ApiClient.GetAsync<LicenseInfo>("", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            // Licenses is read directly from the response, so a null response throws a
            // NullReferenceException here before any mapping.
            return _mapper.Map<IEnumerable<LicenseItem>>(response.Licenses);
        }

        public async Task<License> GetServiceLicenseAsync()
        {
            var response = await ApiClient.GetAsync<LicenseInfo>("", queryParameters: _emptyQueryParametersCollection, ct: _cancellationTokenSource.Token);
            // The whole response is mapped here, so the same payload serves both methods.
            return _mapper.Map<License>(response);
        }
    }
}
