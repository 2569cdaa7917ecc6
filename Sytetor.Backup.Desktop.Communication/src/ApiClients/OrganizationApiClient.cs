/*
 * Talks to the organization service under 'organization/v1'. It lists, searches and creates
 * address books, reads the signed-in user's record and that user's organisations, and submits an
 * auto-installation token. Each call goes through the inherited ApiClient with the shared
 * cancellation token and returns the deserialized response as it is.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class OrganizationApiClient : ApiClientBase, IOrganizationApiClient
    {
        private readonly IMapper _mapper;

        public OrganizationApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IMapper mapper)
            : base(lifetimeScope, apiClient, config => config.OrganizationApiServiceUri)
        {
            _mapper = mapper;

            // Points the client at the organization base address and the 'organization/v1' service
            // path used by the calls below.
            apiClient.BaseAddress = Constants.OrganizationBaseAddress;
            apiClient.ServiceUri = "organization/v1";
        }

        public async Task<IEnumerable<AddressBookInfo>> GetAddressBooksAsync()
        {
            return await ApiClient.GetAsync<IEnumerable<AddressBookInfo>>(
                "address_books/",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);
        }

        public async Task<IEnumerable<AddressBookInfo>> SearchAddressBooksAsync(
            AddressBookSearchRequestInfo addressBookSearchRequest)
        {
            // Builds the query by hand, for example types A and B with search x give
            // "type[]=A&type[]=B&search=x". Values are URL-encoded, and a null Type throws.
            string typeParam = string.Empty;
            
            // Every type entry ends in '&' and a search term is always appended, so the query
            // never ends with a stray '&'. An empty Type list leaves just 'search=...'.
            foreach (string type in addressBookSearchRequest.Type)
            {
                typeParam += $"type[]={Uri.EscapeDataString(type ?? string.Empty)}&";
            }

            typeParam += $"search={Uri.EscapeDataString(addressBookSearchRequest.Search ?? string.Empty)}";

            return await ApiClient.GetAsync<IEnumerable<AddressBookInfo>>(
                $"address_books/quick?{typeParam}",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);
        }

        public async Task<AddressBookInfo> CreateAddressBookAsync(AddressBookCreateRequestInfo addressBookCreateRequest)
        {
            // Posts the request object as the body and returns the created address book as the
            // service sends it back.
            return await ApiClient.PostAsync<AddressBookInfo, AddressBookCreateRequestInfo>(
                "address_books/",
                _emptyQueryParametersCollection,
                addressBookCreateRequest,
                _cancellationTokenSource.Token);
        }

        public async Task<CurrentUserInfo> GetCurrentUserAsync()
        {
            // The same user record also supplies the organisation list in GetMyOrganizationsAsync.
            return await ApiClient.GetAsync<CurrentUserInfo>(
                "/me",
                _emptyQueryParametersCollection,
                _cancellationTokenSource.Token);
        }

        /// <summary>The signed-in user's organisations, as the current user record lists them.</summary>
        public async Task<IEnumerable<OrganizationInfo>> GetMyOrganizationsAsync()
        {
            // The null-conditional operator makes a null user record return null, not an empty
            // list.
            return (await GetCurrentUserAsync())?.Organizations;
        }
        /// <summary>
        /// Posts the token with the data wrapper off and ForbidRetries set, unlike the other calls
        /// here, which keep the client's default options.
        /// </summary>
        public async Task<AutoInstallationResultInfo> AuthenticateByAutoInstallationTokenAsync(AutoAuthenticationInfo token)
        {
            return await ApiClient.PostAsync<AutoInstallationResultInfo, AutoAuthenticationInfo>(
                "/automation-installation/install",
                _emptyQueryParametersCollection,
                token,
                _cancellationTokenSource.Token,
                options =>
                {
                    options.UseDataWrapper = false;
                    options.ForbidRetries = true;
                });
        }
    }
}
