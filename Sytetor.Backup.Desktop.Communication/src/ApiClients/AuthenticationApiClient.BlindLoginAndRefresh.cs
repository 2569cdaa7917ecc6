/*
 * Sends the two authentication requests, login and token refresh, through the shared ApiClient and
 * wraps each reply in an activity output. When the reply does not look like success, a component
 * exception is attached to that output. Both requests use the class's shared empty query
 * parameters and its cancellation token source, so cancelling that source can abort either one.
 * Login counts any non-null reply as success, while refresh needs a non-blank access token.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public partial class AuthenticationApiClient
{
    public async Task<IActivityOutput<LoginResultInfo?>> LoginBlindAsync
    (
        LoginInfo loginInfo
    )
    {
        var result = await ApiClient.PostAsync<LoginResultInfo?, LoginInfo>
        (
            "auth/login/a8dk2lc82",
            _emptyQueryParametersCollection,
            loginInfo,
            _cancellationTokenSource.Token,
            options =>
            {
                // Data from failed responses is allowed here, so the null check below, not the
                // HTTP status, is what decides this method's outcome.
                options.AllowDataFromFailedResponses = true;
                options.HasSecurityCriticalContent = true;
            }
        );

        // Failure is only a null result; the output still carries the result alongside the
        // exception.
        return result is not null
            ? Context.MessageFactory.CreateActivityOutput(this, result)
            : Context.MessageFactory.CreateActivityOutput
            (
                this,
                result,
                Context.MessageFactory.CreateComponentException(this, "Login failed!")
            );
    }

    public async Task<IActivityOutput<LoginResultInfo?>> RefreshTokenAsync
    (
        string? currentTokenString = null
    )
    {
        // No body is sent, because the default for string? is null; the token goes in the
        // AccessToken option instead, and stays null when the caller omits it.
        var result = await ApiClient.PostAsync<LoginResultInfo?, string?>
        (
            "auth/refresh",
            _emptyQueryParametersCollection,
            default,
            _cancellationTokenSource.Token,
            options => { options.AccessToken = currentTokenString; }
        );

        // A null result and a result whose AccessToken is null, empty or whitespace both take the
        // failure branch.
        return !string.IsNullOrWhiteSpace(result?.AccessToken)
            ? Context.MessageFactory.CreateActivityOutput(this, result)
            : Context.MessageFactory.CreateActivityOutput
            (
                this,
                result,
                Context.MessageFactory.CreateComponentException(this, "Token refresh failed!")
            );
    }
}
