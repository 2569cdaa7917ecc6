/*
 * Exposes the desktop agent's cloud installation operations over HTTP: reading the active
 * installation and the ones available, switching or deleting the active one, setting its local
 * user name, listing folders from earlier installations, token-based auto-install, and a yes/no
 * check for an active installation. Each action wraps its work in a lambda passed to the base
 * class's TryApiResponseAsync. Inside it, the action builds a service request with the
 * installation service's message factory, awaits the service, checks the response and maps domain
 * data to DTOs with the same context's mapper. Setting the active installation reuses the
 * current-installation action to produce its reply.
 */
namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;
    using Sytetor.Backup.Desktop.APIService.Models.Common;
    using Sytetor.Backup.Desktop.APIService.Models.Installation;
    using Sytetor.Backup.Desktop.ApplicationManager;
    using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
    using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
    using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
    using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
    using Sytetor.Backup.Desktop.Interoperability.Extensions;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
    using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
    using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
    using System.Text.Json;

    /// <summary>
    /// With the [controller] token the routes below sit under api/Installations, for example GET
    /// api/Installations/current or POST api/Installations/autoInstall.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class InstallationsController : ApiControllerBase
    {
        private readonly ILogger<InstallationsController> _logger;
        /// <summary>
        /// Its Context supplies the message factory and mapper that every action here uses, even
        /// the folders action that calls the reinstall service.
        /// </summary>
        private readonly IInstallationService _installationService;
        private readonly IReinstallService _reinstallService;

        /// <summary>
        /// The logger goes both to the base class and to the field; the two services come in
        /// through the constructor, as ASP.NET Core dependency injection supplies them.
        /// </summary>
        public InstallationsController(ILogger<InstallationsController> logger, IInstallationService installationService, IReinstallService reinstallService) : base(logger)
        {
            _installationService = installationService;
            _logger = logger;
            _reinstallService = reinstallService;
        }

        /// <summary>
        /// Gets active cloud installation.
        /// </summary>
        /// <remarks>
        /// This action gets active cloud installation. .
        /// </remarks>
        [HttpGet("current")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<InstallationResponseDto>>> GetCurrentInstallationAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                // This request carries no payload, only this controller as its first argument.
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this);
                var serviceResponse = await _installationService.GetActiveInstallationAsync(serviceRequest);
                // Both checks run before mapping, so Map only sees data from a response that
                // passed them; the two messages differ, so a failed call and a missing
                // installation can be told apart.
                serviceResponse.ThrowIfFailed("Invalid response!");
                serviceResponse.ThrowIfNull("Current installation not found!");
                return _installationService.Context.Mapper.Map<InstallationResponseDto>(serviceResponse.Data);
            }, default);
        }

        /// <summary>
        /// Gets installation options, that exist on server.
        /// </summary>
        [HttpGet("options")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<IEnumerable<InstallationResponseDto>>>> GetInstallationsAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this);
                // Unlike the current action there is no null check here, so whatever Data holds,
                // an empty list included, goes straight to the mapper.
                var serviceResponse = await _installationService.GetInstallationsAsync(serviceRequest);
                serviceResponse.ThrowIfFailed("Invalid response!");
                return _installationService.Context.Mapper.Map<IEnumerable<InstallationResponseDto>>(serviceResponse.Data);
            }, default);
        }

        /// <summary>
        /// Sets an exist installation as active installation
        /// </summary>
        [HttpPost]
        [Consumes("application/json")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<InstallationResponseDto>>> SetActiveInstallationAsync([FromBody] InstallationRequestDto installationRequest)
        {
            return await TryApiResponseAsync<InstallationResponseDto>(async () =>
            {
                // The body DTO is mapped to the domain Installation first, since the service
                // request carries the domain type, not the DTO.
                var installation = _installationService.Context.Mapper.Map<Installation>(installationRequest);
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this, installation);
                var serviceResponse = await _installationService.SetActiveInstallationAsync(serviceRequest);
                // This check runs before going on, so the follow-up read below only happens once
                // the set call has passed it.
                serviceResponse.ThrowIfFailedOrNot(true, "Invalid response!");
                // The reply comes from the current-installation action, so the client receives the
                // installation as the service reports it after the switch, not an echo of the
                // request body.
                return await GetCurrentInstallationAsync();
            }, default);
        }

        /// <summary>
        /// Sets local user name for the active installation.
        /// </summary>
        [HttpPut("localUsername")]
        [Consumes("application/json")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse>> SetLocalUserNameForActiveInstallationAsync([FromBody] string localUserName)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The string bound from the body is passed on unchanged as the payload; for
                // example, a JSON body of "svc" arrives here as svc.
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this, localUserName);
                var serviceResponse = await _installationService.SetLocalUserNameForActiveInstallationAsync(serviceRequest);
                serviceResponse.ThrowIfFailedOrNot(true, "Invalid response!");
                // There is no data to return, so the lambda yields true once the check has passed;
                // the second argument to TryApiResponseAsync is false here rather than default.
                return true;
            }, false);
        }

        /// <summary>
        /// Delete identity and storage of the agent.
        /// </summary>
        [HttpDelete]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse>> DeleteCurrentInstallationAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                // The reason is always RequestedByUser, because this path is only reached through
                // the HTTP DELETE call; no other option field is set.
                var deleteOptions = new InstallationDeleteOptions
                {
                    DeleteReason = InstallationDeleteReason.RequestedByUser,
                };

                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this, deleteOptions);
                var deleteResult = await _installationService.DeleteActiveInstallationAsync(serviceRequest);
                // The lambda returns no value, so the non-generic ApiResponse of this action
                // carries no data.
                deleteResult.ThrowIfFailedOrNot(true, "Invalid response!");
            }, default);
        }

        /// <summary>
        /// GET api/Installations/folders lists the folders the reinstall service reports as
        /// existing in the cloud.
        /// </summary>
        [HttpGet("folders")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<IEnumerable<InstallationFolderDto>>>> GetPreviousInstallationFolders()
        {
            return await TryApiResponseAsync(async () =>
            {
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this);
                // This uses the reinstall service but builds its request from the installation
                // service's factory. A failed call is reported as an invalid response.
                var serviceResponse = await _reinstallService.GetFoldersExistInTheCloudAsync(serviceRequest);
                serviceResponse.ThrowIfFailed("Invalid response!");
                // Mapping uses the installation service's mapper even though the data came from
                // the reinstall service.
                return _installationService.Context.Mapper.Map<IEnumerable<InstallationFolderDto>>(serviceResponse.Data);
            }, default);
        }

        /// <summary>
        /// Performs an automatic installation by an installation token.
        /// </summary>
        [HttpPost("autoInstall")]
        public async Task<ActionResult<ApiResponse<bool>>> PerformAutoInstallationAsync([FromBody] AutoInstallationRequestDto autoInstallationRequest)
        {
            return await TryApiResponseAsync<bool>(async () =>
            {
                // The DTO is converted with the MapTo extension rather than with the context
                // mapper used elsewhere in this controller.
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this, autoInstallationRequest.MapTo<AutoInstallationRequestData>());
                var serviceResponse = await _installationService.AuthenticateByAutoInstallationTokenAsync(serviceRequest);
                // The service response goes back as the lambda's result without the ThrowIfFailed
                // checks that the other actions apply.
                return serviceResponse;
            }, default);
        }

        /// <summary>
        /// Checks whether there is an active cloud installation.
        /// </summary>
        [HttpGet("active")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<ActionResult<ApiResponse<bool>>> GetAnyActiveInstallation()
        {
            return await TryApiResponseAsync<bool>(async () =>
            {
                var serviceRequest = _installationService.Context.MessageFactory.CreateServiceRequest(this);
                // No mapping or failure check is applied; the service's awaited result is returned
                // as the action's value.
                return await _installationService.HasActiveCloudInstallationAsync(serviceRequest);
            }, default);
        }

    }
}
