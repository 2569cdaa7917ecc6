using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.TokenManager;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Communication.Service;

/// <summary>
/// Signs in to the cloud service, keeps the session token through the token manager, and drops the
/// token after a sustained run of unauthorized backend calls.
/// </summary>
public class CommunicationService : ServiceBase<ICommunicationContext>, ICommunicationService
{
    private readonly IAuthenticationApiClient _authenticationApiClient;
    private readonly IOrganizationApiClient _organizationApiClient;
    private readonly IGenericApiClient _genericApiClient;
    private readonly ITokenManager _tokenManager;
    private readonly IConsumer<ApplicationExceptionEvent> _applicationExceptionConsumer;


    public CommunicationService(
        ILifetimeScope lifetimeScope,
        IAuthenticationApiClient authenticationApiClient,
        IOrganizationApiClient organizationApiClient,
        IGenericApiClient genericApiClient,
        ITokenManager tokenManager,
        IConsumer<ApplicationExceptionEvent> applicationExceptionConsumer)
        : base(lifetimeScope)
    {
        _authenticationApiClient = authenticationApiClient;
        _organizationApiClient = organizationApiClient;
        _genericApiClient = genericApiClient;
        _tokenManager = tokenManager;
        _applicationExceptionConsumer = applicationExceptionConsumer;
    }

    protected override async Task<bool> StartInternalAsync(IServiceRequest request)
    {
        // Returns early so a second start does not subscribe the exception handler twice.
        if (Status == ComponentStatus.Started)
        {
            return true;
        }

        // Subscribes before the base start so unauthorized errors raised during startup are
        // already tracked.
        await _applicationExceptionConsumer.StartAsync(ApplicationExceptionEvent.TopicKey.ToString(), 1,
            HandleApplicationExceptionAsync);

        return await base.StartInternalAsync(request);
    }


    private async Task HandleApplicationExceptionAsync(ApplicationExceptionEvent @event)
    {
        var activityException = @event.Data as ActivityException ?? Context.MessageFactory.CreateActivityException(this,
            ActivityOrigin.Internal, ActivityDomain.Communication, ActivityCharacteristics.Security,
            ActivityExceptionType.UnAuthorized, 0, string.Empty, @event.Data.Message);

        // Counts failures only while a token is held; with no token there is nothing to clear.
        // Event data that is not an ActivityException is wrapped as an internal unauthorized
        // exception, so it also counts here.
        if (string.IsNullOrWhiteSpace(Context.Runtime.CloudServiceToken) == false && activityException is
            {
                Origin: ActivityOrigin.Internal, Type: ActivityExceptionType.UnAuthorized
            } exception)
        {
            // Clears the token only once the oldest recorded unauthorized call is more than four
            // hours old. If the first one was at 08:00, an error at 11:00 is only recorded, but
            // one at 12:30 clears the token. A single failure never clears it on its own.
            if (Context.Runtime.UnauthorizedBackendCalls.Any() && Context
                    .Runtime.UnauthorizedBackendCalls.Keys.OrderBy(key => key).FirstOrDefault() <
                DateTime.Now.AddHours(-4))
            {
                (await ClearTokenAsync(Context.MessageFactory.CreateServiceRequest((object)this,
                    "The token is invalid or has expired!", default(CancellationToken))))
                    .ThrowIfFailed("Invalid response!");

                // Emptied after clearing so the next run of failures starts a new four-hour window
                // instead of clearing again at once.
                Context.Runtime.UnauthorizedBackendCalls.Clear();
                return;
            }

            // Keyed by the current time, so the earliest key marks the start of the current
            // failure run.
            Context.Runtime.UnauthorizedBackendCalls.Add(DateTime.Now, exception.Name);
        }
    }

    public async Task<IServiceResponse<LoginResult>> LoginToCloudServiceAsync(
        IServiceRequest<LoginInfo> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // An auto-install token takes precedence; when present, the OTP and password paths are
            // never reached.
            if (string.IsNullOrWhiteSpace(request.Data.AutoAuthenticationToken) == false)
            {
                var autoAuthInfo = new AutoAuthenticationInfo
                {
                    DomainName = request.Data.AutoAuthenticationDomain,
                    UserName = request.Data.AutoAuthenticationUsername,
                    Token = request.Data.AutoAuthenticationToken
                };

                var autoAuthenticateResult = await _organizationApiClient
                    .AuthenticateByAutoInstallationTokenAsync(autoAuthInfo);

                if (autoAuthenticateResult == null)
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Login with auto installation token failed!");
                }

                if (string.IsNullOrWhiteSpace(autoAuthenticateResult.Token))
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Login with auto installation token failed: No token found!");
                }

                // The server returns no lifetime here, so a fixed 30 days is used: 30 × 86,400 =
                // 2,592,000 seconds.
                var token = Context.ObjectFactory.CreateToken(TokenType.Sytetor,
                    autoAuthenticateResult.Token, DateTime.Now, (long)TimeSpan.FromDays(30).TotalSeconds);

                // The second argument is true only when the request carries a non-zero
                // installation id.
                await _tokenManager.SetTokenAsync(token, request.Data.InstallationId != 0, "Token data is null!");

                return Context.ObjectFactory.CreateLoginResult(ApiContract.Authentication.AuthenticationResult.Success,
                    string.Empty, autoAuthenticateResult.User.Email, string.Empty);
            }

            if (string.IsNullOrWhiteSpace(request.Data.OtpCode) == false)
            {
                // With a one-time code the login goes without credentials or installation. Zeroing
                // InstallationId also makes the SetTokenAsync call below receive false for this
                // path.
                request.Data.Email = null;
                request.Data.Password = null;
                request.Data.InstallationId = 0;
            }

            var authenticationResult = await _authenticationApiClient.LoginAsync(request.Data);

            authenticationResult
                .ThrowIfFailedOrNull(authenticationResult.Data?.Error ?? authenticationResult.Exception?.Message ??
                                     "Error Occurred!");

            // Any code other than Success, such as a further authentication step, stores no token.
            // The code, auth type and Guid are still returned so the caller can continue.
            if (authenticationResult.Data.Code == ApiContract.Authentication.AuthenticationResult
                    .Success)
            {
                // A Success without an access token is treated as a failure rather than storing an
                // empty token.
                if (string.IsNullOrWhiteSpace(authenticationResult.Data.AccessToken))
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Login failed: No token found!");
                }

                var token = Context.ObjectFactory.CreateToken(TokenType.Sytetor,
                    authenticationResult.Data.AccessToken, DateTime.Now, authenticationResult.Data.ExpiresIn);

                await _tokenManager.SetTokenAsync(token, request.Data.InstallationId != 0, "Token data is null!");
            }

            return Context.ObjectFactory.CreateLoginResult(authenticationResult.Data.Code,
                authenticationResult.Data.AuthType, authenticationResult.Data.Guid.ToString(),
                authenticationResult.Data.Error);
        });
    }

    public async Task<IServiceResponse<LoginResult>> LoginBlindToCloudServiceAsync(
        IServiceRequest<LoginInfo> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var authenticationResult = await _authenticationApiClient.LoginBlindAsync(request.Data);

            authenticationResult
                .ThrowIfFailedOrNull(authenticationResult.Data?.Error ?? authenticationResult.Exception?.Message ??
                                     "Error Occurred!");

            if (authenticationResult.Data.Code == ApiContract.Authentication.AuthenticationResult
                    .Success)
            {
                if (string.IsNullOrWhiteSpace(authenticationResult.Data.AccessToken))
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Login failed: No token found!");
                }

                var token = Context.ObjectFactory.CreateToken(TokenType.Sytetor,
                    authenticationResult.Data.AccessToken, DateTime.Now, authenticationResult.Data.ExpiresIn);

                // A blind login always passes true, unlike the password path, which depends on the
                // installation id.
                await _tokenManager.SetTokenAsync(token, true, "Token data is null!");
            }

            return Context.ObjectFactory.CreateLoginResult(authenticationResult.Data.Code,
                authenticationResult.Data.AuthType, authenticationResult.Data.Guid.ToString(),
                authenticationResult.Data.Error);
        });
    }


    public async Task<IServiceResponse<CloudServiceStatus>> GetCloudServiceStatusAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(
            async () =>
            {
                // Makes sure a token is present before the access check, which needs it.
                await _tokenManager.EnsureTokenAsync();

                var status = await _genericApiClient.HasSytetorCloudServiceAccessAsync();

                // A false answer means the account lacks the cloud service, not that the call
                // failed; failures surface through the service response.
                return status ? CloudServiceStatus.Active : CloudServiceStatus.InactiveService;
            });
    }

    public async Task<IServiceResponse<bool>> SetTokenAsync(IServiceRequest<string> request)
    {
        var token =
            Context.ObjectFactory.CreateToken(TokenType.Sytetor, request.Data, DateTime.Now.AddDays(300), 300);

        return await TryServiceResponseAsync(async () =>
        {
            return await _tokenManager.SetTokenAsync(token, true, "Token data is null!");
        }, false);
    }

    public async Task<IServiceResponse<bool>> ClearTokenAsync(IServiceRequest<string> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            // Storing a null token clears it. The request text is passed as the message for the
            // token manager.
            return await _tokenManager.SetTokenAsync(null, true, request.Data);
        }, false);
    }
}
