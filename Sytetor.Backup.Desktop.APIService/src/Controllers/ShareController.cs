/*
 * Exposes address-book and file-sharing operations over HTTP under api/share, with the body of
 * every action run inside one of the base class's TryApiResponse wrappers. Actions that take input
 * map the incoming DTO to a domain model with AutoMapper. They then wrap it in a service request
 * built by the share service's MessageFactory, with this controller as the first argument, and
 * await the matching IShareService call. Each service response is checked by a ThrowIfFailed-style
 * extension before its Data is mapped back to a DTO. Apart from the three injected dependencies
 * the controller holds no state.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.Share;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Contexts;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Share.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ShareController : ApiControllerBase
    {
        private readonly ILogger<ShareController> _logger;
        private readonly IMapper _mapper;
        private readonly IShareService _shareService;

        /// <summary>
        /// The logger is handed to the base class as well as kept in its own field.
        /// </summary>
        public ShareController(ILogger<ShareController> logger,
                                    IMapper mapper,
                                    IShareService shareService) : base(logger)
        {
            _logger = logger;
            _mapper = mapper;
            _shareService = shareService;
        }
        
        
        /// <summary>
        /// GET api/share/addressbooks takes no input, so the service is called directly without
        /// building a service request.
        /// </summary>
        [HttpGet("addressbooks")]
        public async Task<ActionResult<IEnumerable<AddressBookInfoDto>>> GetAddressBookListAsync()
        {
            return await TryApiResponseCustomAsync<IEnumerable<AddressBookInfoDto>>(async () =>
            {
                var addressBooksResponse = await _shareService.GetAdressBooksAsync();
                // Throws inside the wrapper when the response reports failure, so the mapping
                // below runs only on a response that passed the check.
                addressBooksResponse.ThrowIfFailed("Couldn't get address book list!");
                return _mapper.Map<IEnumerable<AddressBookInfoDto>>(addressBooksResponse.Data);
            });
        }
        
        
        /// <summary>
        /// POST carries the search criteria in the body, and the result has the same DTO shape as
        /// the unfiltered list.
        /// </summary>
        [HttpPost("addressbooks/search")]
        public async Task<ActionResult<IEnumerable<AddressBookInfoDto>>> SearchAdressBooksAsync([FromBody] AddressBookSearchRequestInfoDto addressBookSearchRequestInfoDto)
        {
            return await TryApiResponseCustomAsync<IEnumerable<AddressBookInfoDto>>(async () =>
            {
                // The target is the Communication domain's ApiContract search model, written fully
                // qualified here.
                var addressBookSearchRequestInfo = _mapper.Map<Interoperability.Domains.Communication.Model.ApiContract.Organization.AddressBookSearchRequestInfo>(addressBookSearchRequestInfoDto);
                
                // The mapped criteria become the payload of the service request, and the same
                // factory call is used by every action that sends input.
                var serviceRequest = _shareService.Context.MessageFactory.CreateServiceRequest(this, addressBookSearchRequestInfo);
                var addressBooksResponse = await _shareService.SearchAdressBooksAsync(serviceRequest);
                addressBooksResponse.ThrowIfFailed("Couldn't get address book list!");
                return _mapper.Map<IEnumerable<AddressBookInfoDto>>(addressBooksResponse.Data);
            });
        }
        
        [HttpPost("addressbooks")]
        public async Task<ActionResult<AddressBookInfoDto>> CreateAddressBookAsync([FromBody]AddressBookCreateRequestInfoDto addressBookCreateRequestInfoDto)
        {
            return await TryApiResponseCustomAsync<AddressBookInfoDto>(async () =>
            {
                var addressBookCreateRequestInfo = _mapper.Map<Interoperability.Domains.Communication.Model.ApiContract.Organization.AddressBookCreateRequestInfo>(addressBookCreateRequestInfoDto);
                
                var serviceRequest = _shareService.Context.MessageFactory.CreateServiceRequest(this, addressBookCreateRequestInfo);
                var addressBookResponse = await _shareService.CreateAddressBookAsync(serviceRequest);
                // Also rejects a response without data, so a single AddressBookInfoDto is mapped
                // only when the service returned one.
                addressBookResponse.ThrowIfFailedOrNull("Couldn't create address book!");
                return _mapper.Map<AddressBookInfoDto>(addressBookResponse.Data);
            });
        }
        
        /// <summary>
        /// The type query value picks the list: exactly "byMe" fetches shares made by the user and
        /// exactly "toMe" fetches shares received. string.Equals is ordinal and case-sensitive, so
        /// "ByMe" falls to the else branch.
        /// </summary>
        [HttpGet("files")]
        public async Task<ActionResult<IEnumerable<SharingDto>>> GetMySharesAsync([FromQuery]string type)
        {
            return await TryApiResponseCustomAsync(async () =>
            {
                // Declared before the branches so either service call can assign it; for any other
                // type it is still null.
                Interoperability.Base.Encapsulation.Service.IServiceResponse<IEnumerable<Sharing>> sharingListResponse = null;
                if (type.Equals("byMe"))
                {
                    sharingListResponse = await _shareService.GetMySharesAsync();
                }
                else if (type.Equals("toMe"))
                {
                    sharingListResponse = await _shareService.GetSharedWithMeAsync();
                }
                else
                {
                    // Reached for any type other than the two accepted strings; the still-null
                    // response is passed to ThrowIfFailedOrNull with the wrong-type message.
                    sharingListResponse.ThrowIfFailedOrNull("You sent the wrong type of request!");
                }
                // Checks the failure flag of whichever list was fetched before its Data is mapped.
                sharingListResponse.ThrowIfFailed("Couldn't get sharing list!");
                return _mapper.Map<IEnumerable<SharingDto>>(sharingListResponse.Data);
            });
        }
        
        /// <summary>
        /// The :long route constraint lets only numeric ids match this action, for example DELETE
        /// api/share/files/42.
        /// </summary>
        [HttpDelete("files/{shareId:long}")]
        public async Task<ActionResult<ApiResponse>> CancelShareAsync([FromRoute] long shareId)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The bare id is the whole payload of the service request.
                var serviceRequest = _shareService.Context.MessageFactory.CreateServiceRequest(this, shareId);
                var cancelShareResponse = await _shareService.CancelShareAsync(serviceRequest);
                // Demands a Data value of true as well as success, so a successful call returning
                // false is still reported as a failure.
                cancelShareResponse.ThrowIfFailedOrNot(true,"Couldn't cancel share!");
                // Yields true only when the response succeeded and its Data is true.
                return cancelShareResponse.IsSuccessful && cancelShareResponse.Data;
            });
        }
        
        /// <summary>
        /// The empty template makes POST api/share itself the create-share endpoint.
        /// </summary>
        [HttpPost("")]
        public async Task<ActionResult<SharingDto>> CreateShareAsync([FromBody]SharingRequestDto sharingRequest)
        {
            return await TryApiResponseCustomAsync<SharingDto>(async () =>
            {
                var sharingRequestModel = _mapper.Map<SharingRequest>(sharingRequest);
                
                var request = _shareService.Context.MessageFactory.CreateServiceRequest(this, sharingRequestModel);
                var createShareResponse = await _shareService.CreateShareAsync(request);
                // Uses the service exception's message when the response carries one, and the
                // generic text otherwise.
                createShareResponse.ThrowIfFailedOrNull(createShareResponse.Exception == null ? "Couldn't create share!" : createShareResponse.Exception.Message);
                return _mapper.Map<SharingDto>(createShareResponse.Data);
            });
        }
        
        /// <summary>
        /// Same pattern as cancelling a share: the relation DTO is mapped, sent, and reduced to a
        /// single success flag.
        /// </summary>
        [HttpPost("relation")]
        public async Task<ActionResult<ApiResponse>> CreateShareRelationAsync([FromBody]ShareRelationRequestDto shareRelationRequest)
        {
            return await TryApiResponseAsync(async () =>
            {
                var shareRelationRequestModel = _mapper.Map<ShareRelationRequest>(shareRelationRequest);
                
                var request = _shareService.Context.MessageFactory.CreateServiceRequest(this, shareRelationRequestModel);
                var createShareRelationResponse = await _shareService.CreateShareRelationAsync(request);
                createShareRelationResponse.ThrowIfFailedOrNot(true,"Couldn't create share relation!");
                // True only for a successful response whose Data is true.
                return createShareRelationResponse.IsSuccessful && createShareRelationResponse.Data;
            });
        }
    }
}
