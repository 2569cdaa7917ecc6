/*
 * Declares the address-book contract of the share module: list all books, search with a request
 * object, and create one from a request. Each call is asynchronous and bound to IShareContext
 * through IComponent.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Share.Components
{
	public interface IAddressBookManager : IComponent<IShareContext>
	{
		Task<IEnumerable<AddressBookInfo>> GetAdressBooksAsync();

		Task<IEnumerable<AddressBookInfo>> SearchAdressBooksAsync(AddressBookSearchRequestInfo addressBookSearchRequest);

		Task<AddressBookInfo> CreateAddressBookAsync(AddressBookCreateRequestInfo addressBookCreateRequest);
	}
}
