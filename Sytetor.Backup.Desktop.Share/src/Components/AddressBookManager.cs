/*
 * Exposes address-book operations to the share module by passing each call straight to the
 * organization API client and returning its result unchanged. It adds no caching, validation or
 * error handling, so any exception from the client reaches the caller. The lifetime scope goes
 * only to ComponentBase, which ties the component to IShareContext.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Share.Components
{
	public class AddressBookManager : ComponentBase<IShareContext>, IAddressBookManager
	{
		/// <summary>
		/// Set once in the constructor; every method of this class delegates to it.
		/// </summary>
		private readonly IOrganizationApiClient _organizationApiClient;

		public AddressBookManager(ILifetimeScope lifetimeScope, IOrganizationApiClient organizationApiClient) : base(lifetimeScope)
		{
			_organizationApiClient = organizationApiClient;
		}

		public async Task<IEnumerable<AddressBookInfo>> GetAdressBooksAsync()
		{
			return await _organizationApiClient.GetAddressBooksAsync();
		}

		public async Task<IEnumerable<AddressBookInfo>> SearchAdressBooksAsync(AddressBookSearchRequestInfo addressBookSearchRequest)
		{
			return await _organizationApiClient.SearchAddressBooksAsync(addressBookSearchRequest);
		}

		public async Task<AddressBookInfo> CreateAddressBookAsync(AddressBookCreateRequestInfo addressBookCreateRequest)
		{
			return await _organizationApiClient.CreateAddressBookAsync(addressBookCreateRequest);
		}
	}
}
