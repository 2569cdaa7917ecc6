/*
 * Performs a blind login against the cloud service and turns the outcome into a login result. The
 * request data goes to the authentication API client. A failed or null response raises an error. A
 * successful code with an access token stores a bearer token in the token manager before the
 * result is built. The whole flow runs inside TryServiceResponseAsync.
 */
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
using ApiContract = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.Service;

public partial class CommunicationService
{
    public async Task<IServiceResponse<LoginResult>> LoginBlindToCloudServiceAsync(
        IServiceRequest<LoginInfo> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var authenticationResult = await _authenticationApiClient.LoginBlindAsync(request.Data);

            // The error text falls back in order: the API's own error, then the exception message,
            // then a generic message.
            authenticationResult
                .ThrowIfFailedOrNull(authenticationResult.Data?.Error ?? authenticationResult.Exception?.Message ??
                                     "Error Occurred!");

            // Only the Success code stores a token; any other code skips this block but still
            // returns a LoginResult carrying that code and error.
            if (authenticationResult.Data.Code == ApiContract.Authentication.AuthenticationResult
                    .Success)
            {
                // A success without a usable token is thrown as a component exception, so no empty
                // token reaches the token manager.
                if (string.IsNullOrWhiteSpace(authenticationResult.Data.AccessToken))
                {
                    throw Context.MessageFactory.CreateComponentException(this,
                        "Login failed: No token found!");
                }

                // The token is stamped with local time at creation and given the response's
                // ExpiresIn value.
                var token = Context.ObjectFactory.CreateToken(TokenType.Bearer,
                    authenticationResult.Data.AccessToken, DateTime.Now, authenticationResult.Data.ExpiresIn);

                await _tokenManager.SetTokenAsync(token, true, "Token data is null!");
            }

            return Context.ObjectFactory.CreateLoginResult(authenticationResult.Data.Code,
                authenticationResult.Data.AuthType, authenticationResult.Data.Guid.ToString(),
                authenticationResult.Data.Error);
        });
    }
}
