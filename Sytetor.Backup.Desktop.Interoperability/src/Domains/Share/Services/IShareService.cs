/*
 * Declares a sharing service over the share context. It reads, searches and creates address books.
 * It lists shares made with the user and the user's own shares, and it creates shares, cancels
 * them and creates share relations. Each result comes back in an IServiceResponse wrapper.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;
public interface IShareService : IService<IShareContext>, IDisposable
{
    #region address book
    Task<IServiceResponse<IEnumerable<AddressBookInfo>>> GetAdressBooksAsync();
    Task<IServiceResponse<IEnumerable<AddressBookInfo>>> SearchAdressBooksAsync(IServiceRequest<AddressBookSearchRequestInfo> request);
    Task<IServiceResponse<AddressBookInfo>> CreateAddressBookAsync(IServiceRequest<AddressBookCreateRequestInfo> request);
    #endregion

    /// <summary>
    /// Unlike the create and cancel calls, the two listing calls take no request object.
    /// </summary>
    Task<IServiceResponse<IEnumerable<Sharing>>> GetSharedWithMeAsync();
    Task<IServiceResponse<IEnumerable<Sharing>>> GetMySharesAsync();
    Task<IServiceResponse<Sharing>> CreateShareAsync(IServiceRequest<SharingRequest> request);
    Task<IServiceResponse<bool>> CancelShareAsync(IServiceRequest<long> request);
    Task<IServiceResponse<bool>> CreateShareRelationAsync(IServiceRequest<ShareRelationRequest> request);
}
