/*
 * Manages this desktop client's session with the cloud backend: it sets process-wide HTTP
 * connection settings and subscribes to application exception events when the service starts, logs
 * in by auto-installation token, one-time code, credentials or refresh token, and reports cloud
 * reachability. Each successful login builds a bearer token through the context's object factory
 * and hands it to the token manager, which every outgoing call then relies on. Unauthorized cloud
 * errors are timestamped in the shared runtime context, and once the oldest one is over four hours
 * old the token is cleared. StartInternalAsync must run first so that the connection settings and
 * the exception subscription exist before any API call.
 */
using System.Net;
using System.Net.Security;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Communication.Component.TokenManager;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;

namespace Sytetor.Backup.Desktop.Communication.Service;

public partial class CommunicationService : ServiceBase<ICommunicationContext>, ICommunicationService
{
    // Module Dependencies
    private readonly IAuthenticationApiClient _authenticationApiClient;
    /// <summary>
    /// Sends the auto-installation token authentication; the other API clients handle credential
    /// login, refresh and the cloud access check.
    /// </summary>
    private readonly IOrganizationApiClient _organizationApiClient;
    private readonly IGenericApiClient _genericApiClient;
    private readonly ITokenManager _tokenManager;
    private readonly IConsumer<ApplicationExceptionEvent> _applicationExceptionConsumer;
    /// <summary>
    /// Read only at start-up, for the connection limit that bounds how many uploads can run in
    /// parallel.
    /// </summary>
    private readonly ISynchronizationConfiguration _synchronizationConfiguration;

    public CommunicationService(
        ILifetimeScope lifetimeScope,
        IAuthenticationApiClient authenticationApiClient,
        IOrganizationApiClient organizationApiClient,
        IGenericApiClient genericApiClient,
        ITokenManager tokenManager,
        IConsumer<ApplicationExceptionEvent> applicationExceptionConsumer,
        ISynchronizationConfiguration synchronizationConfiguration
    ) : base(lifetimeScope)
    {
        _authenticationApiClient = authenticationApiClient;
        _organizationApiClient = organizationApiClient;
        _genericApiClient = genericApiClient;
        _tokenManager = tokenManager;
        _applicationExceptionConsumer = applicationExceptionConsumer;
        _synchronizationConfiguration = synchronizationConfiguration;
    }

    protected override async Task<bool> StartInternalAsync(IServiceRequest request)
    {
        // When the service is already running, this returns before the global settings are
        // reapplied and before a second exception subscription is added.
        if (Status == ComponentStatus.Running)
        {
            return true;
        }

        // Bypass the OS "Maximum number of concurrent connections allowed by a ServicePoint object."
        ServicePointManager.DefaultConnectionLimit = _synchronizationConfiguration.MaxParallelUpload;

        // Allowing Expect100Continue service point manager property
        ServicePointManager.Expect100Continue = true;

        // IIS removes the ServicePoint object either after 90 seconds
        // Preventing IIS servicepoin reinitialization
        ServicePointManager.MaxServicePointIdleTime = (int)TimeSpan.FromMinutes(2).TotalMilliseconds;

        // HTTP keep-alives are a way to persist TCP connections
        // Send a TCP keep-alive packet on the connection, after a 30-second period of inactivity, the second example specifies that the keep-alive packet be sent every 10 seconds
        ServicePointManager.SetTcpKeepAlive(true, 30000, 10000);

        // Accepting only certificates that pass validation
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

        // Allowing modern security channel selection
        ServicePointManager.SecurityProtocol = Context.Runtime.Configuration.SecurityProtocolType;

        // Subscribes HandleApplicationExceptionAsync to the application exception topic so that
        // unauthorized cloud failures can end the session.
        await _applicationExceptionConsumer.StartAsync(
            ApplicationExceptionEvent.TopicKey.ToString(),
            1,
            HandleApplicationExceptionAsync
        );

        // The base start runs last, after the connection settings and the event subscription are
        // in place.
        return await base.StartInternalAsync(request);
    }

    /// <summary>
    /// Clears the token only after unauthorized cloud errors have gone on for more than four hours
    /// while a token is held, rather than on the first such error.
    /// </summary>
    private async Task HandleApplicationExceptionAsync(ApplicationExceptionEvent @event)
    {
        // Checking event
        if (@event.Data is not ActivityException activityException)
        {
            // Events whose payload is not an ActivityException are ignored.
            return;
        }

        // Extracting UnauthorizeBackendCalls
        if (!string.IsNullOrWhiteSpace(Context.Runtime.CloudServiceToken) &&
            activityException is not null &&
            activityException.Origin == ActivityOrigin.Cloud &&
            activityException.Type == ActivityExceptionType.Unauthorized)
        {
            if (activityException is not null)
            {
                if (Context.Runtime.UnauthorizedBackendCalls.Any())
                {
                    // The oldest recorded time is compared with now minus four hours; for example,
                    // with the first failure at 09:00 and a new one at 13:30 the cutoff is 09:30,
                    // so 09:00 is older and the token is cleared.
                    if (Context.Runtime.UnauthorizedBackendCalls.Keys.OrderBy(key => key).FirstOrDefault() <
                        DateTime.Now.AddHours(-4))
                    {
                        (
                            await ClearTokenAsync(
                                Context.MessageFactory.CreateServiceRequest(
                                    this, "The token is invalid or has expired!"
                                )
                            )
                        ).ThrowIfFailed("Invalid response!");

                        // The record is emptied so that the four-hour window starts again from the
                        // next unauthorized failure.
                        Context.Runtime.UnauthorizedBackendCalls.Clear();
                        return;
                    }
                }

                // Until the window has passed, each failure is recorded under the current time
                // with the activity name, and the oldest entry keeps marking the start of the
                // window.
                Context.Runtime.UnauthorizedBackendCalls.Add(DateTime.Now, activityException.Name);
            }
        }
    }


    /// <summary>
    /// Tries three paths in order: an auto-installation token if one is present; otherwise a
    /// one-time code, which first blanks the credentials; otherwise a plain credential login.
    /// Exceptions thrown inside the lambda are left to TryServiceResponseAsync.
    /// </summary>
    public async Task<IServiceResponse<LoginResult>> LoginToCloudServiceAsync(
        IServiceRequest<LoginInfo> request
    ) =>
        await TryServiceResponseAsync(
            async () =>
            {
                // Perform auto authentication
                if (!string.IsNullOrWhiteSpace(request.Data.AutoAuthenticationToken))
                {
                    // Domain, user name and token all come from the request's auto-authentication
                    // fields.
                    var autoAuthenticationInfo = new AutoAuthenticationInfo
                    {
                        DomainName = request.Data.AutoAuthenticationDomain,
                        UserName = request.Data.AutoAuthenticationUsername,
                        Token = request.Data.AutoAuthenticationToken
                    };

                    var autoAuthenticateResult =
                        await _organizationApiClient.AuthenticateByAutoInstallationTokenAsync(
                            autoAuthenticationInfo
                        );

                    // A null result and a result without a token are reported as separate
                    // failures, so the message shows which step failed.
                    if (autoAuthenticateResult is null)
                    {
                        throw Context.MessageFactory.CreateComponentException(
                            this,
                            $"Login with auto installation token failed!"
                        );
                    }

                    if (string.IsNullOrWhiteSpace(autoAuthenticateResult.Token))
                    {
                        throw Context.MessageFactory.CreateComponentException(
                            this,
                            $"Login with auto installation token failed: No token found!"
                        );
                    }


                    // Registering token
                    var token = Context.ObjectFactory.CreateToken(
                        TokenType.Bearer,
                        autoAuthenticateResult.Token,
                        DateTime.Now,
                        // Very long period to never follow-up refresh token
                        (long)TimeSpan.FromDays(30).TotalSeconds,
                        refreshToken: autoAuthenticateResult.RefreshToken,
                        // A year long period
                        refreshTokenTtl: 60 * 24 * 365
                    );

                    // The token built above lasts 30 days (2,592,000 seconds), and its refresh TTL
                    // of 60 * 24 * 365 evaluates to 525,600, the count of minutes in a 365-day
                    // year. The flag passed here is true only when the request carries a nonzero
                    // InstallationId.
                    await _tokenManager.SetTokenAsync(
                        token, request.Data.InstallationId != 0
                    );

                    // The auto path returns Success with the user's email from the backend result,
                    // and empty strings in the other two fields.
                    return Context.ObjectFactory.CreateLoginResult(
                        AuthenticationResult.Success,
                        string.Empty,
                        autoAuthenticateResult.User.Email,
                        string.Empty
                    );
                }

                // With a one-time code the email, password and installation ID are cleared, so the
                // code is sent alone and the later SetTokenAsync call receives false for its flag.
                if (!string.IsNullOrWhiteSpace(request.Data.OtpCode))
                {
                    request.Data.Email = null;
                    request.Data.Password = null;
                    request.Data.InstallationId = 0;
                }

                // Perform default authentication
                var authenticationResult = await _authenticationApiClient.LoginAsync(
                    request.Data
                );

                // Checking result
                authenticationResult.ThrowIfFailedOrNull(
                    authenticationResult.Data?.Error ??
                    authenticationResult.Exception?.Message ??
                    "Error Occurred!"
                );

                // Only a Success code stores a token. Any other code skips storage and still
                // returns the code, AuthType, Guid and Error to the caller.
                if (authenticationResult.Data.Code == AuthenticationResult.Success)
                {
                    // A Success response without an access token is treated as a failure rather
                    // than storing an empty bearer token.
                    if (string.IsNullOrWhiteSpace(authenticationResult.Data.AccessToken))
                    {
                        throw Context.MessageFactory.CreateComponentException(
                            this,
                            $"Login failed: No token found!"
                        );
                    }

                    // Unlike the auto path, the lifetime and refresh TTL here come from the
                    // backend's ExpiresIn and RefreshTokenTtl.
                    var token = Context.ObjectFactory.CreateToken(
                        TokenType.Bearer,
                        authenticationResult.Data.AccessToken,
                        DateTime.Now,
                        authenticationResult.Data.ExpiresIn,
                        refreshToken: authenticationResult.Data.RefreshToken,
                        refreshTokenTtl: authenticationResult.Data.RefreshTokenTtl
                    );

                    await _tokenManager.SetTokenAsync(
                        token, request.Data.InstallationId != 0
                    );
                }

                return Context.ObjectFactory.CreateLoginResult(
                    authenticationResult.Data.Code,
                    authenticationResult.Data.AuthType,
                    authenticationResult.Data.Guid.ToString(),
                    authenticationResult.Data.Error
                );
            }
        );

    /// <summary>
    /// Exchanges the given refresh token for a new token pair and builds the same LoginResult as
    /// the credential path. The token manager is called without the installation flag.
    /// </summary>
    public async Task<IServiceResponse<LoginResult>> LoginToCloudServiceByRefreshTokenAsync(
        IServiceRequest<string> request
    ) =>
        await TryServiceResponseAsync(
            async () =>
            {
                // Perform default authentication
                var authenticationResult = await _authenticationApiClient.RefreshV2TokenAsync(
                    request.Data
                );

                // Failed or null responses throw with the same fallback message chain as the
                // credential login.
                authenticationResult.ThrowIfFailedOrNull(
                    authenticationResult.Data?.Error ??
                    authenticationResult.Exception?.Message ??
                    "Error Occurred!"
                );

                // Checking result
                if (authenticationResult.Data.Code == AuthenticationResult.Success)
                {
                    if (string.IsNullOrWhiteSpace(authenticationResult.Data.AccessToken))
                    {
                        throw Context.MessageFactory.CreateComponentException(
                            this,
                            $"Login failed: No token found!"
                        );
                    }

                    var token = Context.ObjectFactory.CreateToken(
                        TokenType.Bearer,
                        authenticationResult.Data.AccessToken,
                        DateTime.Now,
                        authenticationResult.Data.ExpiresIn,
                        refreshToken: authenticationResult.Data.RefreshToken,
                        refreshTokenTtl: authenticationResult.Data.RefreshTokenTtl
                    );

                    await _tokenManager.SetTokenAsync(token);
                }

                return Context.ObjectFactory.CreateLoginResult(
                    authenticationResult.Data.Code,
                    authenticationResult.Data.AuthType,
                    authenticationResult.Data.Guid.ToString(),
                    authenticationResult.Data.Error
                );
            }
        );

    public async Task<IServiceResponse<CloudServiceStatus>> GetCloudServiceStatusAsync(
        IServiceRequest request
    ) =>
        await TryServiceResponseAsync(
            async () =>
            {
                // The token is ensured before the access check, so that check runs with a current
                // bearer token.
                await _tokenManager.EnsureTokenAsync();
                // Any false answer from the access check is reported as Offline, and a true answer
                // as Online.
                return (await _genericApiClient.HasSytetorCloudServiceAccessAsync())
                    ? CloudServiceStatus.Online
                    : CloudServiceStatus.Offline;
            }
        );

    /// <summary>
    /// Stores a token supplied from outside the login flows. The issue time is set 300 days ahead,
    /// and both the lifetime and the refresh TTL are the fixed value 300.
    /// </summary>
    public async Task<IServiceResponse<bool>> SetTokenAsync(
        IServiceRequest<string> request,
        string refreshToken = ""
    )
    {
        var token = Context.ObjectFactory.CreateToken(
            TokenType.Bearer,
            request.Data,
            DateTime.Now.AddDays(300),
            300,
            refreshToken: refreshToken,
            refreshTokenTtl: 300
        );

        // Only the SetTokenAsync call runs inside TryServiceResponseAsync; the token is already
        // built before it.
        return await TryServiceResponseAsync(
            async () => await _tokenManager.SetTokenAsync(token)
        );
    }

    /// <summary>
    /// Clears the session by passing a null token, with the request data as the delete reason;
    /// HandleApplicationExceptionAsync uses this with its expiry message.
    /// </summary>
    public async Task<IServiceResponse<bool>> ClearTokenAsync(IServiceRequest<string> request) =>
        await TryServiceResponseAsync(
            async () => await _tokenManager.SetTokenAsync(null, deleteReason: request.Data)
        );
}
