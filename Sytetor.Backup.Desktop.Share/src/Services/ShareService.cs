/*
 * Exposes share and address-book operations by passing each request's Data to one of two injected
 * managers and wrapping the awaited result in a service response from the context's message
 * factory. The create and cancel methods catch any exception, log its message and return a
 * response that carries a component exception instead of throwing. The list, search and relation
 * methods have no handler, so manager failures reach the caller as faulted tasks. Context and
 * Logger are not declared here and are inherited from ServiceBase, which receives the lifetime
 * scope.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Factories;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;
using Sytetor.Backup.Desktop.Share.Components;

namespace Sytetor.Backup.Desktop.Share.Services
{
    public class ShareService : ServiceBase<IShareContext>, IShareService
    {
        /// <summary>
        /// Serves the share listing, creation, cancellation and relation calls; the constructor
        /// stores it without a null check.
        /// </summary>
        private readonly IShareManager _shareManager;

        /// <summary>
        /// Serves the address book create, list and search calls.
        /// </summary>
        private readonly IAddressBookManager _addressBookManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareService"/> class.
        /// </summary>
        /// <param name="lifetimeScope">A container for the lifetime scope of component environments.</param>
        /// <param name="shareManager">The manager that provides share operations.</param>
        /// <param name="addressBookManager">The manager that provides address book operations.</param>
        public ShareService(ILifetimeScope lifetimeScope, IShareManager shareManager, IAddressBookManager addressBookManager) : base(lifetimeScope)
        {
            _shareManager = shareManager;
            _addressBookManager = addressBookManager;
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<AddressBookInfo>> CreateAddressBookAsync(IServiceRequest<AddressBookCreateRequestInfo> request)
        {
            try
            {
                // The manager call is awaited inside the try, so any exception it raises is caught
                // below rather than escaping as a faulted task.
                return Context.MessageFactory.CreateServiceResponse(this, await _addressBookManager.CreateAddressBookAsync(request.Data));
            }
            catch (Exception ex)
            {
                Logger.LogError("Address book not created. Exception: " + ex.Message);
                // The caller gets only this generic text, while the exception detail goes only to
                // the log.
                ComponentExceptionBase componentException = Context.MessageFactory.CreateComponentException(this, $"Address book not created!", null);
                // Data is null on failure, so callers must check the component exception before
                // reading the address book.
                return Context.MessageFactory.CreateServiceResponse<AddressBookInfo>(this, null, componentException);
            }
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<IEnumerable<AddressBookInfo>>> GetAdressBooksAsync()
        {
            // No try/catch here, so a manager failure reaches the caller as a faulted task rather
            // than an error response.
            return Context.MessageFactory.CreateServiceResponse(this, await _addressBookManager.GetAdressBooksAsync());
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<IEnumerable<AddressBookInfo>>> SearchAdressBooksAsync(IServiceRequest<AddressBookSearchRequestInfo> request)
        {
            return Context.MessageFactory.CreateServiceResponse(this, await _addressBookManager.SearchAdressBooksAsync(request.Data));
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<IEnumerable<Sharing>>> GetMySharesAsync()
        {
            return Context.MessageFactory.CreateServiceResponse(this, await _shareManager.GetMySharesAsync());
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<IEnumerable<Sharing>>> GetSharedWithMeAsync()
        {
            return Context.MessageFactory.CreateServiceResponse(this, await _shareManager.GetSharedWithMeAsync());
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<bool>> CancelShareAsync(IServiceRequest<long> request)
        {
            try
            {
                return Context.MessageFactory.CreateServiceResponse(this, await _shareManager.CancelShareAsync(request.Data));
            }
            catch (Exception ex)
            {
                Logger.LogError("Share couldn't be canceled. Exception: " + ex.Message);
                ComponentExceptionBase componentException = Context.MessageFactory.CreateComponentException(this, $"Share couldn't be canceled!", null);
                // Failure returns false together with the component exception, so a false result
                // alone does not tell an error apart from a manager that returned false.
                return Context.MessageFactory.CreateServiceResponse(this, false, componentException);
            }
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<Sharing>> CreateShareAsync(IServiceRequest<SharingRequest> request)
        {
            try
            {
                return Context.MessageFactory.CreateServiceResponse(this, await _shareManager.CreateShareAsync(request.Data));
            }
            catch (Exception ex)
            {
                Logger.LogError("Share not created. Exception: " + ex.Message);
                
                // Only this exact duplicate-share message is passed through; any other message is
                // replaced by the generic text. string.Equals compares ordinally, so a change of
                // wording or case in the manager's message falls back to "Share not created!".
                ComponentExceptionBase componentException = Context.MessageFactory.CreateComponentException(this, $"{(ex.Message.Equals("This item has been shared with this relation before in this type!") ? ex.Message : "Share not created!")}", null);
                
                return Context.MessageFactory.CreateServiceResponse<Sharing>(this, null, componentException);
            }
        }

        /// <inheritdoc />
        public async Task<IServiceResponse<bool>> CreateShareRelationAsync(IServiceRequest<ShareRelationRequest> request)
        {
            // Like the list methods, this has no handler, so a failed relation request throws to
            // the caller instead of returning false.
            return Context.MessageFactory.CreateServiceResponse(this, await _shareManager.CreateShareRelationAsync(request.Data));
        }
    }
}
