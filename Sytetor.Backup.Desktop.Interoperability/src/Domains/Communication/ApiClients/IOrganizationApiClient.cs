using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for organization data: the current user, address books and auto-installation sign-in.
/// The create and auto-authenticate calls are nullable, so a null result must be handled as no
/// result.
/// </summary>
public interface IOrganizationApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Gets the current user information.
    /// </summary>
    /// <exception cref="Service.Util.Exception.BackupException">An Sytetor backup exception.</exception>
    Task<CurrentUserInfo> GetCurrentUserAsync();
    /// <summary>
    /// The signed-in user's organisations.
    /// </summary>
    Task<IEnumerable<OrganizationInfo>> GetMyOrganizationsAsync();

    /// <summary>
    /// Obtains all address books.
    /// </summary>
    /// <returns>A set of address books.</returns>
    /// <exception cref="Service.Util.Exception.BackupException">An Sytetor backup exception.</exception>
    Task<IEnumerable<AddressBookInfo>> GetAddressBooksAsync();

    /// <summary>
    /// Searches address books.
    /// </summary>
    /// <param name="addressBookSearchRequest">Request to search.</param>
    /// <returns>A set of address books.</returns>
    Task<IEnumerable<AddressBookInfo>> SearchAddressBooksAsync(AddressBookSearchRequestInfo addressBookSearchRequest);

    /// <summary>
    /// Creates an address book.
    /// </summary>
    /// <param name="addressBookCreateRequest">Request to create.</param>
    /// <returns>An address book.</returns>
    Task<AddressBookInfo?> CreateAddressBookAsync(AddressBookCreateRequestInfo addressBookCreateRequest);

    /// <summary>
    /// Authenticates the user with a given auto installation token.
    /// </summary>
    Task<AutoInstallationResultInfo?> AuthenticateByAutoInstallationTokenAsync(AutoAuthenticationInfo token);
}
