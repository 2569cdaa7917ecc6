/*
 * Reads backup policies from the 'policies' service and converts the records it receives into the
 * configuration model with AutoMapper. Each method does one GET with the shared cancellation token
 * and then maps the result, so the shape of the returned objects depends on the configured maps.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Policy;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class PolicyApiClient : ApiClientBase, IPolicyApiClient
    {
        private readonly IMapper _mapper;

        public PolicyApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper)
            : base(lifetimeScope, apiClient, config => config.PolicyApiServiceUri)
        {
            _mapper = mapper;

            // Uses the backup base address, like the management task client, with 'policies' as
            // the service path.
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "policies";
        }

        public async Task<IEnumerable<AccountPolicy>> GetPoliciesAsync()
        {
            // An empty path requests the service root, which returns the list of all policies.
            // Each PolicyInfo in it is mapped to an AccountPolicy.
            var policies = await ApiClient.GetAsync<IEnumerable<PolicyInfo>>(
                "",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

            return _mapper.Map<IEnumerable<AccountPolicy>>(policies);
        }

        public async Task<AccountPolicy> GetPolicyAsync(long id)
        {
            // Requests a single policy at '{id}/'; the trailing slash is part of the path sent to
            // the service.
            var policy = await ApiClient.GetAsync<PolicyInfo>(
                $"{id}/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

            return _mapper.Map<AccountPolicy>(policy);
        }

        public async Task<PolicyFolders> GetPolicyFoldersAsync(long policyCloudId)
        {
            // The folder list for one policy, keyed by its cloud id, is mapped into a single
            // PolicyFolders object rather than a collection.
            var policyFolders = await ApiClient.GetAsync<IEnumerable<PolicyFolderInfo>>(
                $"{policyCloudId}/folders",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);

            return _mapper.Map<PolicyFolders>(policyFolders);
        }
    }
}
