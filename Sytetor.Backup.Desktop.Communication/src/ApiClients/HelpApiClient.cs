/*
 * Fetches the help menu and submits help requests against the organization API. The constructor
 * sets a base address and service path, but both calls pass an empty relative path and then
 * override the target with SetExactRequestUri. Each full address is built from the organization
 * base address, so each request hits a fixed "helpSend" or "helpMenu" resource. Responses are
 * returned without mapping.
 */
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Help;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class HelpApiClient : ApiClientBase, IHelpApiClient
    {
        private readonly IMapper _mapper;

        public HelpApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper) : base(lifetimeScope, apiClient, config => config.InstallationApiServiceUri)
        {
            _mapper = mapper;
            apiClient.BaseAddress = Constants.OrganizationBaseAddress;
            apiClient.ServiceUri = "organization/v1/organizations";
        }
        
        public async Task<HelpSendApiContractResponse> CreateHelpSend(HelpSendApiContract helpSendApiContract)
        {
            var response = await ApiClient.PostAsync<HelpSendApiContractResponse, HelpSendApiContract>("",
                queryParameters: _emptyQueryParametersCollection, 
                requestBody: helpSendApiContract, ct: 
                _cancellationTokenSource.Token, configurator: options =>
                {
                    // Only the send request disables UseDataWrapper; GetHelpMenu leaves that
                    // option at its default.
                    options.UseDataWrapper = false;
                    options.SetExactRequestUri(Constants.OrganizationBaseAddress + "organization/v1/organizations/helpSend");
                });

            return response;
        }
        
        public async Task<HelpMenuApiContract> GetHelpMenu()
        {
            var response = await ApiClient.GetAsync<HelpMenuApiContract>("",
                queryParameters: _emptyQueryParametersCollection, 
                ct: 
                _cancellationTokenSource.Token, configurator: options =>
                {
                    // The exact URI repeats the constructor's service path with "/helpMenu"
                    // appended, so changing one path without the other makes them diverge.
                    options.SetExactRequestUri(Constants.OrganizationBaseAddress + "organization/v1/organizations/helpMenu");
                });

            return response;
        }
    }
}
