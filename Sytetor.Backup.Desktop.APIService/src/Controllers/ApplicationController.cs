/*
 * Serves the desktop backup service's HTTP API under api/application. Each action builds a service
 * request from a message factory, with the controller as sender, and passes it to a runtime,
 * licensing, installation, configuration, shell, repository or help-client collaborator. Most
 * actions hand a lambda to the inherited TryApiResponseAsync helpers. That lambda checks the
 * service response with the ThrowIf* extensions and maps domain data to DTOs through AutoMapper.
 * The other actions test IsSuccessful themselves, log failures and choose a status code. Some
 * replies come from other actions: deleting a notification returns the refreshed list, and
 * updating settings returns a fresh settings read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sytetor.Backup.Desktop.APIService.Models.Application;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.APIService.Models.Integration;
using Sytetor.Backup.Desktop.DatabaseBackup.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Help;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.APIService.Controllers
{
    /// <summary>
    /// The [controller] token takes the class name without its Controller suffix, so every route
    /// below is rooted at api/application.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ApplicationController : ApiControllerBase
    {
        /// <summary>
        /// Shared context whose message factory builds the licensing queries and requests used by
        /// the license-provider and license-owner actions.
        /// </summary>
        private readonly ICommonContext _commonContext;
        /// <summary>
        /// A parameterless service request with this controller as sender, created once in the
        /// constructor from the runtime context's message factory.
        /// </summary>
        private readonly IServiceRequest _getApplicationStatusRequest;
        private readonly IDataEntityRepository<File, long> _fileRepository;
        private readonly IDataEntityRepository<DatabaseBackupItem, long> _databaseBackupItemRepository;
        private readonly IHelpApiClient _helpApiClient;
        private readonly IRuntimeService _runtimeService;
        private readonly IShellService _shellService;
        private readonly IExternalLicenseService _externalLicenseService;
        private readonly IInstallationService _installationService;
        private readonly IConfigurationService _configurationService;
        private readonly IUsnRestoreManager _usnRestoreManager;
        private readonly IMapper _mapper;
        /// <summary>
        /// Reused by GetApplicationStatusAsync. Each call overwrites every property, so the object
        /// always carries the latest snapshot rather than a new instance per call.
        /// </summary>
        private readonly ApplicationStatusDto _applicationStatusDto = new ApplicationStatusDto();

        /// <summary>
        /// Maps each ApplicationStatus value to its ToString name once per controller instance, so
        /// the status endpoint can look names up instead of formatting the enum. The indexer throws
        /// KeyNotFoundException for any status that GetAll did not return.
        /// </summary>
        private readonly Dictionary<Interoperability.Domains.Application.Model.ApplicationStatus, string> _appStatusToNameDictionary = EnumerationExtensions
            .GetAll<Interoperability.Domains.Application.Model.ApplicationStatus>(default)
            .ToDictionary(item => item, item => item.ToString());

        /// <summary>
        /// A single OkObjectResult whose Value is replaced on each status call. It starts with a
        /// default (null) value until the first call assigns the DTO.
        /// </summary>
        private readonly OkObjectResult _appStatusOkValue = new OkObjectResult(default);

        /// <summary>
        /// Receives every collaborator through dependency injection and hands the logger to
        /// ApiControllerBase.
        /// </summary>
        public ApplicationController(
            ILogger<ApplicationController> logger,
            IMapper mapper,
            IDataEntityRepository<File, long> fileRepository,
            IDataEntityRepository<DatabaseBackupItem, long> databaseBackupItemRepository,
            ICommonContext commonContext,
            IRuntimeService runtimeService,
            IShellService shellService,
            IExternalLicenseService externalLicenseService,
            IInstallationService installationService,
            IConfigurationService configurationService,
            IHelpApiClient helpApiClient,
            IUsnRestoreManager usnRestoreManager)
            : base(logger)
        {
            _commonContext = commonContext;
            _runtimeService = runtimeService;
            _shellService = shellService;
            _mapper = mapper;
            _fileRepository = fileRepository;
            _databaseBackupItemRepository = databaseBackupItemRepository;
            _configurationService = configurationService;
            _externalLicenseService = externalLicenseService;
            _installationService = installationService;
            // The runtime context's factory is used here, while the licensing actions use the
            // common context's factory. Both produce requests that name this controller as sender.
            _getApplicationStatusRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);
            _helpApiClient = helpApiClient;
            _usnRestoreManager = usnRestoreManager;
        }

        [HttpGet("licenseProviders")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<IEnumerable<LicenseProviderDto>>>> GetAvailableExternalLicenseProvidersAsync()
        {
            // The lambda's return value is what TryApiResponseAsync wraps in the ApiResponse
            // envelope. Exceptions raised by the ThrowIf* checks inside it end the lambda before
            // any mapping happens.
            return await TryApiResponseAsync(async () =>
            {
                // All three query arguments are null, which makes this a plain listing query: no
                // provider or key is narrowed down.
                var licensingQuery = _commonContext.MessageFactory.CreateLicensingQuery(null, null, null);
                var getAvailableLicensingDataRequest = _commonContext.MessageFactory.CreateServiceRequest(this, licensingQuery);

                var getAvailableLicensingDataResponse = await _externalLicenseService.GetAvailableLicensingDataAsync(getAvailableLicensingDataRequest);

                // Only a failed response stops the call here. A successful response with null Data
                // still goes on to the mapper.
                getAvailableLicensingDataResponse.ThrowIfFailed("Invalid response!");

                var licenseProviderDtos = _mapper.Map<IEnumerable<LicenseProviderDto>>(getAvailableLicensingDataResponse.Data);

                return licenseProviderDtos;
            });
        }

        [HttpPost("licenseOwnerDetails")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<LicensingInfoDto>>> SetLicenseOwnerDetailsAsync([FromBody] LicenseOwnerDetailsDto licenseOwnerDetails)
        {
            return await TryApiResponseAsync(async () =>
            {
                // Provider and both keys come straight from the request body. Owner identity goes
                // into AdditionalData below rather than into the query's own arguments.
                var licensingQuery = _commonContext.MessageFactory.CreateLicensingQuery(licenseOwnerDetails.LicenseProvider, licenseOwnerDetails.MasterKey, licenseOwnerDetails.SecondaryKey);

                // Dictionary.Add throws if the factory already put one of these keys into
                // AdditionalData, so each key may be added only once per query.
                licensingQuery.AdditionalData.Add("Name", licenseOwnerDetails.Name);
                licensingQuery.AdditionalData.Add("Surname", licenseOwnerDetails.Surname);
                licensingQuery.AdditionalData.Add("EmailAddress", licenseOwnerDetails.EmailAddress);

                var getAvailableLicensingDataRequest = _commonContext.MessageFactory.CreateServiceRequest(this, licensingQuery);

                var licensingInfoResponse = await _externalLicenseService.SetLicenseOwnerDetailsAsync(getAvailableLicensingDataRequest);

                // Rejects both a failed response and a null payload, so the StatusCode check below
                // can read Data without a null test.
                licensingInfoResponse.ThrowIfFailedOrNull("Invalid response!");

                // A transport-level success is not enough. The licensing payload must also carry
                // status code 200, otherwise its own Message becomes the error text.
                licensingInfoResponse.Data.StatusCode.ThrowIfNot(200, licensingInfoResponse.Data.Message);

                var licensingInfoDto = _mapper.Map<LicensingInfoDto>(licensingInfoResponse.Data);

                return licensingInfoDto;
            });
        }

        [HttpPost("authenticate")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        [ProducesResponseType(401)]
        public async Task<ActionResult> AuthenticateAsync([FromBody] LoginInfo loginInfo)
        {
            // Unlike the other wrapped actions, the lambda here returns a complete ActionResult,
            // so each switch branch below decides the HTTP status itself.
            return await TryApiResponseStandardAsync(async () =>
            {
                // The attempt time is stored before the service call, so it is recorded even when
                // authentication fails or throws.
                _runtimeService.Context.Runtime.UserAttemptedAuthenticationAt = DateTime.Now;

                var authenticateRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, loginInfo);

                var authResult = await _runtimeService.AuthenticateAsync(authenticateRequest);

                // A missing payload means no result code to switch on. This is reported as 500
                // with whatever exception the response carries appended to the message text.
                if (authResult?.Data == null)
                {
                    return StatusCode(500, "Hata olustu! " + authResult!.Exception?.Message);
                }

                // Bad credentials give 403, a required second factor gives 401 with the
                // authentication type appended so the client knows which OTP to ask for, success
                // gives 200, and any other result code gives 500.
                switch (authResult.Data.ResultCode)
                {
                    case Interoperability.Domains.Communication.Model.ApiContract.Authentication.AuthenticationResult.EmailOrPasswordIsInCorrect:
                        return StatusCode(403, authResult.Exception?.Message ?? "Eposta adresi veya sifre yanlis!");

                    case Interoperability.Domains.Communication.Model.ApiContract.Authentication.AuthenticationResult.OtpRequired:
                        return StatusCode(401, "OTP Required: " + authResult.Data.AuthType);

                    case Interoperability.Domains.Communication.Model.ApiContract.Authentication.AuthenticationResult.Success:
                        return StatusCode(200, "Giris yapildi.");

                    default:
                        return StatusCode(500, "Hata olustu! " + authResult.Exception?.Message);
                }
            });
        }

        [HttpPost("forgotpassword")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        [ProducesResponseType(401)]
        public async Task<ActionResult> ForgotPasswordAsync([FromBody] LoginInfo loginInfo)
        {
            // Not wrapped by TryApiResponseAsync. An exception thrown by the service call
            // propagates to the framework rather than becoming an ApiResponse.
            var message = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, loginInfo);

            var result = await _runtimeService.ForgotPassword(message);

            // Both conditions must hold. A successful call whose Data is false still ends in the
            // 401 branch, carrying the exception message or the literal Failed.
            if (result.IsSuccessful && result.Data)
            {
                return Ok(new { message = "succeeded" });
            }
            else
            {
                return Unauthorized(new { message = result.Exception?.Message ?? "Failed" });
            }
        }

        [HttpGet("state")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApplicationStatusDto>> GetApplicationStatusAsync()
        {
            // The numeric and text forms come from the same Status read, and the dictionary
            // supplies the text. For example, a status whose underlying value is 3 gives
            // StatusCode 3 and Status set to that enum member's name.
            _applicationStatusDto.StatusCode = (int)_runtimeService.Context.Runtime.Application.Status;
            _applicationStatusDto.Status = _appStatusToNameDictionary[_runtimeService.Context.Runtime.Application.Status];
            _applicationStatusDto.IsUserInterfaceLocked = _runtimeService.Context.Runtime.IsUserInterfaceLocked;
            _applicationStatusDto.CurrentUsername = _runtimeService.Context.Runtime.CurrentAccountUser;
            _applicationStatusDto.IsRestoreInProgress = _usnRestoreManager.IsRestoreInProgress();

            // The && short-circuits. The installation service is queried for an auto-installation
            // token only while cloud authentication is not Authenticated; otherwise the flag is
            // false without any call.
            _applicationStatusDto.HasAutoInstallationToken = _runtimeService.Context.Runtime.AuthenticationStatus != Interoperability.Domains.Application.Model.CloudServiceAuthenticationStatus.Authenticated
                && (await _installationService.HasAutoInstallationDataAsync(null)).Data;

            // Returns the shared result object rather than calling Ok, so no new result instance
            // is built per request.
            _appStatusOkValue.Value = _applicationStatusDto;
            return _appStatusOkValue;
        }

        [HttpGet("features")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<FeatureListDto>> GetAccountFeaturesAsync()
        {
            // A response that is not successful is logged through the runtime service's logger and
            // returned as 500 with the exception message. This pattern repeats in the
            // notification, start and stop actions.
            var serviceRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

            var response = await _runtimeService.GetAccountFeaturesAsync(serviceRequest);
            if (!response.IsSuccessful)
            {
                _runtimeService.Logger.LogComponentError(response.Exception, _runtimeService, "Unknown exception!");
                return StatusCode(500, response.Exception?.Message);
            }

            var featureListDto = _mapper.Map<FeatureListDto>(response.Data);

            return Ok(featureListDto);
        }

        [HttpGet("policies")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<AccountPolicyDto>>> GetAccountPolicyAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                var serviceRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

                var accountPoliciesResponse = await _runtimeService.GetAccountPolicyAsync(serviceRequest);

                accountPoliciesResponse.ThrowIfFailedOrNull("Unable to get the Account Policy!");

                // Maps with the runtime context's mapper rather than the injected _mapper. Both
                // are used in this controller for their own DTOs.
                var accountPolicyDto = _runtimeService.Context.Mapper.Map<AccountPolicyDto>(accountPoliciesResponse.Data);

                // Blanked after mapping, so the response never carries the account's protection
                // password, whatever the mapping copied.
                accountPolicyDto.ProtectionPassword = string.Empty;

                return accountPolicyDto;
            });
        }

        [HttpGet("notifications")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<IEnumerable<ApplicationNotificationDto>>> GetApplicationNotificationsAsync()
        {
            var serviceRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

            var response = await _runtimeService.GetApplicationNotificationsAsync(serviceRequest);
            if (!response.IsSuccessful)
            {
                _runtimeService.Logger.LogComponentError(response.Exception, _runtimeService, "Unknown exception!");
                return StatusCode(500, response.Exception?.Message);
            }

            // Priority is cast to int for ordering, so the highest numeric priority comes first.
            // Notifications with equal priority keep the order produced by the mapping.
            return Ok(_mapper.Map<IEnumerable<ApplicationNotificationDto>>(response.Data).OrderByDescending(notification => (int)notification.Priority));
        }

        [HttpDelete("notifications/{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<IEnumerable<ApplicationNotificationDto>>> DeleteApplicationNotificationAsync(Guid id)
        {
            // The notification id from the route is the request payload.
            var serviceRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, id);

            var response = await _runtimeService.DeleteApplicationNotificationAsync(serviceRequest);
            if (!response.IsSuccessful)
            {
                _runtimeService.Logger.LogComponentError(response.Exception, _runtimeService, "Unknown exception!");
                return StatusCode(500, response.Exception?.Message);
            }

            // After a successful delete the reply is the current notification list, fetched by the
            // GET action. If that fetch fails, the reply is its 500 result even though the delete
            // succeeded.
            return await GetApplicationNotificationsAsync();
        }

        [HttpGet("settings")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<ClientPolicyDto>>> GetClientPolicyAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                // The same request object is sent to both the client-policy call and the
                // license-information call below.
                var getClientPolicyRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

                var clientPolicyResponse = await _runtimeService.GetClientPolicyAsync(getClientPolicyRequest);
                // The policy must be present because its DTO is written to below. The license call
                // that follows is only checked for failure, so a null license payload is mapped as
                // it is.
                clientPolicyResponse.ThrowIfFailedOrNull("Invalid response!");

                var clientPolicyDto = _mapper.Map<ClientPolicyDto>(clientPolicyResponse.Data);

                var licenseClientPolicyResponse = await _runtimeService.GetLicenseInformationAsync(getClientPolicyRequest);
                licenseClientPolicyResponse.ThrowIfFailed("Couldn't get basic license!");

                var licenseInformationDto = _mapper.Map<LicenseInformationDto>(licenseClientPolicyResponse.Data);

                // The settings DTO carries the license summary, so clients get policy and license
                // in one reply.
                clientPolicyDto.LicenseInformation = licenseInformationDto;
                return clientPolicyDto;
            });
        }

        [HttpPut("settings")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<ClientPolicyDto>>> UpdateClientPolicyAsync([FromBody] ClientPolicyDto clientPolicyDto)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The incoming DTO is mapped back to the domain ClientPolicy. Any field the
                // mapping does not cover is not sent to the service.
                var clientPolicy = _mapper.Map<Interoperability.Domains.Configuration.Model.ClientPolicy>(clientPolicyDto);

                var request = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, clientPolicy);

                var updateClientPolicyResponse = await _runtimeService.UpdateClientPolicyAsync(request);

                // The update must both succeed and return true. Any other result raises the error
                // before the re-read.
                updateClientPolicyResponse.ThrowIfFailedOrNot(true, "Invalid response!");

                // Returns the ActionResult from the settings GET, so the reply reflects the policy
                // as stored after the update, not the submitted DTO.
                return await GetClientPolicyAsync();
            });
        }

        [HttpPost("start")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> StartApplicationAsync()
        {
            // Not wrapped, so only a failed response produces 500. A successful response whose
            // Data is false still returns 200 with IsSuccessful false in the body.
            var startRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

            var response = await _runtimeService.StartApplicationAsync(startRequest);
            if (!response.IsSuccessful)
            {
                _runtimeService.Logger.LogComponentError(response.Exception, _runtimeService, "Unknown exception!");
                return StatusCode(500, response.Exception?.Message);
            }

            // At this point IsSuccessful is already true, so the body's IsSuccessful mirrors Data.
            // A start that ran but returned false reports false.
            return Ok(new ApiResponse { IsSuccessful = response.IsSuccessful && response.Data });
        }

        [HttpPost("stop")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> StopApplicationAsync()
        {
            // The stop request names StoppedDueUserRequest as the status to enter, which
            // distinguishes a user-requested stop from other stop reasons carried by
            // ApplicationStopRequest.
            var startRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, new ApplicationStopRequest(Interoperability.Domains.Application.Model.ApplicationStatus.StoppedDueUserRequest));

            var response = await _runtimeService.StopApplicationAsync(startRequest);
            if (!response.IsSuccessful)
            {
                _runtimeService.Logger.LogComponentError(response.Exception, _runtimeService, "Unknown exception!");
                return StatusCode(500, response.Exception?.Message);
            }

            // As with start, the body's IsSuccessful mirrors Data because failed calls have
            // already returned 500.
            return Ok(new ApiResponse { IsSuccessful = response.IsSuccessful && response.Data });
        }

        [HttpPost("status")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<bool>>> ChangeApplicationStatusAsync([FromBody][AllowNull] Interoperability.Domains.Application.Model.ApplicationStatus? applicationStatus)
        {
            return await TryApiResponseAsync(async () =>
            {
                var request = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, applicationStatus);
                var changeStatusResponse = await _runtimeService.ChangeApplicationStatusAsync(request);

                // Requires a successful response whose data is true. The whole response object,
                // not just its data, is then returned to the wrapper.
                changeStatusResponse.ThrowIfFailedOrNot(true, "Invalid response!");

                return changeStatusResponse;
            }, false);
        }

        [HttpPost("refresh")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<bool>>> SynchronizeApplicationWithCloudAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                var synchronizeApplicationWithCloudRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);
                // Asks the runtime to synchronise with the cloud. The reply is the service
                // response itself, after the same success-and-true check used for status changes.
                var synchronizeApplicationWithCloudResponse = await _runtimeService.SynchronizeApplicationWithCloudAsync(synchronizeApplicationWithCloudRequest);

                synchronizeApplicationWithCloudResponse.ThrowIfFailedOrNot(true, "Invalid response!");

                return synchronizeApplicationWithCloudResponse;
            }, false);
        }
        [HttpGet("license")]
        public async Task<ActionResult<ApiResponse<IEnumerable<DetailedLicenseInformationDto>>>> GetDetailedLicenseInformationAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                var serviceRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

                // The same license call as in the settings action, but only its Licenses
                // collection is used here.
                var response = await _runtimeService.GetLicenseInformationAsync(serviceRequest);

                response.ThrowIfFailed("Couldn't get detailed license list!");

                // Sorted by ExpireDate descending, so the license expiring last is listed first.
                // For example, licenses expiring in March and June come back June first.
                var detailedLicenseInformationDtos = _mapper.Map<IEnumerable<DetailedLicenseInformationDto>>(response.Data.Licenses).OrderByDescending(license => license.ExpireDate).AsEnumerable();
                return detailedLicenseInformationDtos;
            });
        }

        [HttpPost("lock")]
        public async Task<ActionResult<ApiResponse>> LockUserInterfaceAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                var request = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);

                // Asks the runtime to lock the user interface. The action replies true only after
                // the service reports true; otherwise the error text about locking is raised.
                var response = await _runtimeService.LockUserInterfaceAsync(request);

                response.ThrowIfFailedOrNot(true, "Couldn't lock the application user interface!");

                return true;
            }, false);
        }

        [HttpPost("unlock")]
        public async Task<ActionResult<ApiResponse>> UnlockUserInterfaceAsync([FromBody] string password)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The raw JSON string body is the password and is sent as the request payload. The
                // action then returns true only when the response passes the check against false.
                var request = _runtimeService.Context.MessageFactory.CreateServiceRequest(this, password);

                var response = await _runtimeService.UnlockUserInterfaceAsync(request);

                response.ThrowIfFailedOrNot(false, "Couldn't unlock the application user interface! Wrong password!");

                return true;
            }, false);
        }

        [HttpGet("update")]
        public async Task<ActionResult<ApiResponse<string>>> AppUpdatePathAsync()
        {
            var selfUpdateReq = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);
            // Not wrapped. Missing data or a failed call becomes 401 with the exception message or
            // Failed, and a path becomes 200 with the path under message.
            var selfUpdateRes = await _runtimeService.GetAppUpdatePathAsync(selfUpdateReq);

            if (selfUpdateRes.IsSuccessful && selfUpdateRes.Data != null)
            {
                return Ok(new { message = selfUpdateRes.Data });
            }
            else
            {
                return Unauthorized(new { message = selfUpdateRes.Exception?.Message ?? "Failed" });
            }
        }

        [HttpGet("cloudServiceToken")]
        public async Task<ActionResult<ApiResponse<string>>> GetCloudServiceTokenAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                var getCloudServiceTokenRequest = _runtimeService.Context.MessageFactory.CreateServiceRequest(this);
                // The token is returned as the payload after only a failure check, so a successful
                // response with null data yields a null token.
                var getCloudServiceTokenResponse = await _runtimeService.GetCloudServiceTokenAsync(getCloudServiceTokenRequest);

                getCloudServiceTokenResponse.ThrowIfFailed("Couldn't get cloud service token!");

                return getCloudServiceTokenResponse.Data;
            });
        }

        [HttpPost("managementTask")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> RunApplicationDiagnosticsAsync([FromBody] Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement.ManagementTaskRequest managementTaskRequest)
        {
            return await TryApiResponseAsync(async () =>
            {
                // Wraps the posted management task in a stateful event whose sender is the runtime
                // service, typed to the application topic.
                var managementTaskRequestEvent = _runtimeService.Context.EventFactory.CreateStatefulEvent<Interoperability.Domains.Communication.Model.ApiContract.RemoteManagement.ManagementTaskRequest, ManagementTaskRequestEvent, Interoperability.Domains.Common.Interaction.TopicKeyStore.ApplicationTopic>(_runtimeService, managementTaskRequest);

                // Published under the event type's topic key as a string. The action returns true
                // once publishing completes; the task's own outcome is not part of this reply.
                await _runtimeService.Context.Publisher.PublishAsync(managementTaskRequestEvent, Interoperability.Domains.Application.Model.Event.ManagementTaskRequestEvent.TopicKey.ToString());

                return true;
            }, false);
        }

        [HttpGet("dashboard")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse<DashboardDataDto>>> GetDashboardDataAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                // Temporary-file extensions are treated as excluded by the system itself.
                var systemRestrictedExtensions = Interoperability.Extensions.FileSystemExtensions.TempFileExtensions;
                // Removes system extensions from the policy filter so a file is not counted under
                // both headings. For example, a policy list of .docx and .tmp with .tmp as a temp
                // extension leaves only .docx here.
                var policyRestrictedExtensions = _runtimeService.Context.Configuration.AccountPolicy.ExtensionFilter.Value.Except(systemRestrictedExtensions).ToArray();
                // In-progress status ids are gathered in memory, without the status for a database
                // backup still waiting for its first run, so those items are not counted as being
                // backed up.
                var inProgressTaskStatusLookupIds = _runtimeService.Context.Data.Lookup.InProgressTaskStatusLookups.Except(new Lookup[]
                {
                    _runtimeService.Context.Data.Lookup.DatabaseBackupStatusFirstMissionExpected
                }).Select(lookup => lookup.Id).ToArray();

                // Each count runs as a separate awaited repository query. The file extension is
                // lowercased before each list check, so only lowercase list entries can ever
                // match.
                var dashboardData = new DashboardData
                {
                    NumberOfFilesExcludedBySystem = await _fileRepository.CountAsync(file => file.MonitoringStatus == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                    && (file.Name.StartsWith("~$")
                    || file.Name.ToLower() == "thumbs.db"
                    || systemRestrictedExtensions.Contains(file.Extension.ToLower()))),

                    NumberOfFilesExcludedByPolicy = _runtimeService.Context.Configuration.AccountPolicy.ExtensionFilter.Mode == Interoperability.Base.Filter.FilterMode.WhiteList
                    ? await _fileRepository.CountAsync(file =>
                        file.MonitoringStatus == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                        && policyRestrictedExtensions.Contains(file.Extension.ToLower()))
                    : await _fileRepository.CountAsync(file =>
                        file.MonitoringStatus == Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus.ExcludedByConfiguration
                        && !policyRestrictedExtensions.Contains(file.Extension.ToLower())),

                    NumberOfDatabasesBeingBackedUp = await _databaseBackupItemRepository.CountAsync(dbbi => dbbi.IsBackupEnabled
                    && inProgressTaskStatusLookupIds.Contains(dbbi.StatusTypeId))
                };

                return _mapper.Map<DashboardDataDto>(dashboardData);
            });
        }

        [HttpPost("shellex")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<ApiResponse>> SetFilesystemEntryInstantSyncStatusAsync(bool enabled)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The shell-extension assembly is expected in an ExternalLibraries folder under
                // the application's execution path.
                var shellCodeBase = Path.Join(_shellService.Context.Runtime.ExecutionPath, "ExternalLibraries", "Sytetor.Backup.Desktop.Windows.ShellExtensions.dll");

                // The flag is set before the process runs because the RegAsm argument below reads
                // it back, and before the save so the stored configuration matches.
                _shellService.Context.Configuration.ClientPolicy.ShellExtensionsEnabled = enabled;

                // Runs the 64-bit .NET Framework RegAsm: /codebase registers the assembly with its
                // file location, and /u unregisters it.
                _shellService.Context.Runtime.ExecuteProcess("C:\\Windows\\Microsoft.NET\\Framework64\\v4.0.30319\\RegAsm.exe", _shellService.Context.Configuration.ClientPolicy.ShellExtensionsEnabled ? $"/codebase \"{shellCodeBase}\"" : $"/u \"{shellCodeBase}\"", true, false);

                // Saves the entire current configuration, including the changed flag, as the
                // global configuration. The save's response is not checked before returning true.
                await _configurationService.CreateOrUpdateGlobalConfigurationAsync(_configurationService.Context.MessageFactory.CreateServiceRequest(this, _shellService.Context.Configuration));

                return true;
            }, false);
        }

        [HttpGet("instantstatus")]
        [ProducesResponseType(200)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<Interoperability.Domains.FolderBackup.Model.FilesystemEntryInstantSyncStatus>> GetFilesystemEntryInstantSyncStatusAsync(string entryPath)
        {
            // entryPath comes from the query string. The service's Data is returned directly,
            // without checking whether the call succeeded.
            return (await _shellService.GetInstantSyncStatusAsync(_shellService.Context.MessageFactory.CreateServiceRequest(this, entryPath))).Data;
        }

        [HttpGet("helpMenu")]
        public async Task<ActionResult<ApiResponse<HelpMenuApiContract>>> GetHelpMenu()
        {
            return await TryApiResponseAsync(async () =>
            {
                // The help client's result is returned as it is for the wrapper to place in the
                // envelope.
                var response = await _helpApiClient.GetHelpMenu();

                return response;
            });
        }

        [HttpPost("helpSend")]
        public async Task<ActionResult<ApiResponse<HelpSendApiContractResponse>>> CraeteHelpSend([FromBody] HelpSendApiContract helpSend)
        {
            return await TryApiResponseAsync(async () =>
            {
                // Forwards the posted help request unchanged and returns the client's response as
                // the payload.
                var response = await _helpApiClient.CreateHelpSend(helpSend);

                return response;
            });
        }

        [HttpPost("knownUser")]
        public async Task<ActionResult<ApiResponse<KnownUserProfileDto>>> CreateKnownUserAsync([FromBody] Interoperability.Domains.DataAccess.Model.KnownUserProfile knownUserProfile)
        {
            return await TryApiResponseAsync(async () =>
            {
                // Create and update call the same create-or-update service, so the HTTP verb does
                // not change the service behaviour.
                var response = await _runtimeService.CreateOrUpdateKnownUserProfileAsync(_runtimeService.Context.MessageFactory.CreateServiceRequest(this, knownUserProfile));

                response.ThrowIfFailed("Couldn't create known user!");

                return response.Data.MapTo<KnownUserProfileDto>();
            });
        }

        [HttpPut("knownUser")]
        public async Task<ActionResult<ApiResponse<KnownUserProfileDto>>> UpdateKnownUserAsync([FromBody] Interoperability.Domains.DataAccess.Model.KnownUserProfile knownUserProfile)
        {
            return await TryApiResponseAsync(async () =>
            {
                // Same service call as the POST action. Only the error text differs if it fails.
                var response = await _runtimeService.CreateOrUpdateKnownUserProfileAsync(_runtimeService.Context.MessageFactory.CreateServiceRequest(this, knownUserProfile));

                response.ThrowIfFailed("Couldn't update known user!");

                return response.Data.MapTo<KnownUserProfileDto>();
            });
        }

        [HttpGet("knownUser")]
        public async Task<ActionResult<ApiResponse<IEnumerable<KnownUserProfileDto>>>> GetKnownUsersAsync()
        {
            return await TryApiResponseAsync(async () =>
            {
                // Loads every known user profile and maps the whole list to DTOs.
                var response = await _runtimeService.GetKnownUserProfilesAsync(_runtimeService.Context.MessageFactory.CreateServiceRequest(this));

                response.ThrowIfFailed("Couldn't get known users list!");

                return response.Data.MapTo<IEnumerable<KnownUserProfileDto>>();
            });
        }

        [HttpGet("knownUser/{id}")]
        public async Task<ActionResult<ApiResponse<KnownUserProfileDto>>> GetKnownUserAsync([FromRoute] long id)
        {
            return await TryApiResponseAsync(async () =>
            {
                // No single-profile lookup is used here. The full list is loaded and filtered in
                // memory by id.
                var response = await _runtimeService.GetKnownUserProfilesAsync(_runtimeService.Context.MessageFactory.CreateServiceRequest(this));

                response.ThrowIfFailed("Couldn't get known users list!");

                var knownUser = response.Data.FirstOrDefault(item => item.Id == id);

                // An id with no matching profile returns null to the wrapper instead of raising an
                // error.
                return knownUser?.MapTo<KnownUserProfileDto>();
            });
        }

        [HttpDelete("knownUser/{id}")]
        public async Task<ActionResult<ApiResponse<bool>>> DeleteKnownUserAsync([FromRoute] long id)
        {
            return await TryApiResponseAsync(async () =>
            {
                // The route id is the payload. After the failure check, the whole response is
                // returned as the result.
                var response = await _runtimeService.DeleteKnownUserProfileAsync(_runtimeService.Context.MessageFactory.CreateServiceRequest(this, id));

                response.ThrowIfFailed("Couldn't delete known user!");

                return response;
            }, false);
        }

        [HttpGet("user/knownfolders")]
        public async Task<ActionResult<ApiResponse<Dictionary<string, string[]>>>> GetKnownFoldersForUserAsync()
        {
            // Route for the current user. It calls the named overload with null, so a detected
            // user is picked there.
            return await GetKnownFoldersForUserAsync(null);
        }

        [HttpGet("user/{userName}/knownfolders")]
        public async Task<ActionResult<ApiResponse<Dictionary<string, string[]>>>> GetKnownFoldersForUserAsync([FromRoute] string? userName = null)
        {
            // Turns an account in the form name@domain into domain\name by splitting on @ and
            // folding each later part in front. For example, alice@CORP becomes CORP\alice, and
            // a@b@c becomes c\b\a. A null userName stays null.
            var userNameNormalized = userName?.Split('@').Aggregate((x, y) => $"{y}\\{x}");

            // The lambda is synchronous and returns a completed task, and null is passed as the
            // helper's second argument.
            return await TryApiResponseAsync(() =>
            {
                // Built-in service account names, in short and NT AUTHORITY forms, passed to user
                // detection.
                var serviceAccountNames = new string[]
                {
                    "SYSTEM",
                    "LOCAL SERVICE",
                    "NETWORK SERVICE",
                    "NT AUTHORITY\\SYSTEM",
                    "NT AUTHORITY\\LOCAL SERVICE",
                    "NT AUTHORITY\\NETWORK SERVICE"
                };

                // Detects the users that could be the current user, given the service account
                // names above.
                var detectedUsers = OsEnvironment.DetectCandidateCurrentUsers(serviceAccountNames);
                var knownFolderPathPerUser = new Dictionary<string, string[]>();

                // A named user is matched case-insensitively against the detected users, and the
                // supplied form is kept if none match. With no name, the first detected user is
                // used, and an empty detection result makes First throw.
                var targetUserName = !string.IsNullOrWhiteSpace(userNameNormalized)
                    ? detectedUsers.FirstOrDefault(detectedUser => string.Equals(detectedUser, userNameNormalized, StringComparison.OrdinalIgnoreCase)) ?? userNameNormalized
                    : detectedUsers.First();

                // Only entries equal to the target are kept. A requested name that was not
                // detected therefore yields an empty dictionary, and a blank target keeps every
                // detected user.
                foreach (var detectedUser in detectedUsers.Where(detectedUser => string.IsNullOrWhiteSpace(targetUserName) || string.Equals(detectedUser, targetUserName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Add throws on a duplicate key, so detected user names are expected to be
                    // distinct. The five paths are always in the order Desktop, Documents,
                    // Pictures, Videos, Music.
                    knownFolderPathPerUser.Add(detectedUser, new string[]
                    {
                        OsEnvironment.GetFolderPath(detectedUser, Environment.SpecialFolder.Desktop),
                        OsEnvironment.GetFolderPath(detectedUser, Environment.SpecialFolder.MyDocuments),
                        OsEnvironment.GetFolderPath(detectedUser, Environment.SpecialFolder.MyPictures),
                        OsEnvironment.GetFolderPath(detectedUser, Environment.SpecialFolder.MyVideos),
                        OsEnvironment.GetFolderPath(detectedUser, Environment.SpecialFolder.MyMusic)
                    });
                }

                return Task.FromResult(knownFolderPathPerUser);

            }, null);
        }
    }
}
