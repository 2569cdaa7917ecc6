using System;
using System.Threading.Tasks;
using Autofac;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Identification;
using Sytetor.Backup.Desktop.Interoperability.Base.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

/// <summary>
/// Talks to the security service's "security/v1" endpoints. The constructor overwrites the client's
/// base address and service path, so this instance always targets the security base address.
/// </summary>
public class AuthenticationApiClient : ApiClientBase, IAuthenticationApiClient
{
    /// <summary>
    /// A plain field, not locked. It only rejects a second LoginAsync that starts while the first
    /// is awaiting on the same instance.
    /// </summary>
    private bool _loginInprogress;

    public AuthenticationApiClient
    (
        ILifetimeScope lifetimeScope,
        IApiClient apiClient
    )
        : base(lifetimeScope, apiClient, configure => configure.AuthenticationServiceUri)
    {
        apiClient.BaseAddress = Constants.SecurityBaseAddress;
        apiClient.ServiceUri = "security/v1";
    }

    public async Task<string?> GetEncryptionKeyAsync()
    {
        var response = await ApiClient.GetAsync<dynamic?>
        (
            "agent/secret",
            _emptyQueryParametersCollection
        );
        return response?.secret;
    }

    public async Task SetEncryptionKeyAsync
    (
        string encryptedKey
    )
    {
        await ApiClient.PostAsync<object, object>
        (
            "agent/secret",
            _emptyQueryParametersCollection,
            new
            {
                value = encryptedKey
            },
            _cancellationTokenSource.Token,
            options => { options.HasSecurityCriticalContent = true; }
        );
    }

    public async Task<IActivityOutput<LoginResultInfo?>> LoginAsync
    (
        LoginInfo loginInfo
    )
    {
        // An overlapping call gets a failed output with the message "Login already in progress!"
        // and sends no request.
        if (_loginInprogress)
            return Context.MessageFactory.CreateActivityOutput<LoginResultInfo?>
            (
                this,
                default,
                Context.MessageFactory.CreateComponentException(this, "Login already in progress!")
            );

        // The flag is set inside the try so the finally clears it even when the request throws.
        // Otherwise every later login would be refused.
        try
        {
            _loginInprogress = true;

            var otpPayload = new
            {
                otp = loginInfo.OtpCode,
                otp_key = loginInfo.OtpKey
            };

            // A non-blank email or password sends the full LoginInfo to auth/login. Only when both
            // are blank does the OTP code and key go to auth/otp.
            var result = !string.IsNullOrWhiteSpace(loginInfo.Email)
                         || !string.IsNullOrWhiteSpace(loginInfo.Password)
                ? await ApiClient.PostAsync<LoginResultInfo?, LoginInfo>
                (
                    "auth/login",
                    _emptyQueryParametersCollection,
                    loginInfo,
                    _cancellationTokenSource.Token,
                    options =>
                    {
                        // A rejected login is still parsed, so a server reply from a failed status
                        // reaches the caller. Retries are off so one attempt never becomes
                        // several.
                        options.AllowDataFromFailedResponses = true;
                        options.HasSecurityCriticalContent = true;
                        options.ForbidRetries = true;
                        options.NumberOfRetries = 0;
                    }
                )
                : await ApiClient.PostAsync<LoginResultInfo?, object>
                (
                    "auth/otp",
                    _emptyQueryParametersCollection,
                    otpPayload,
                    _cancellationTokenSource.Token,
                    options =>
                    {
                        options.AllowDataFromFailedResponses = true;
                        options.HasSecurityCriticalContent = true;
                        options.ForbidRetries = true;
                        options.NumberOfRetries = 0;
                    }
                );

            // A null body counts as failure and gets the message "Login failed!". A non-null body
            // from a failed response is passed through as success, and its fields decide the
            // outcome.
            return result is not null
                ? Context.MessageFactory.CreateActivityOutput(this, result)
                : Context.MessageFactory.CreateActivityOutput
                (
                    this,
                    result,
                    Context.MessageFactory.CreateComponentException(this, "Login failed!")
                );
        }
        finally
        {
            _loginInprogress = false;
        }
    }

    /// <summary>
    /// This path skips the overlapping-sign-in guard and sets no retry options, so the client
    /// defaults apply.
    /// </summary>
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
                options.AllowDataFromFailedResponses = true;
                options.HasSecurityCriticalContent = true;
            }
        );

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
        // Sends no body. The token to renew travels as the request's access token, and null leaves
        // that choice to the client.
        var result = await ApiClient.PostAsync<LoginResultInfo?, string?>
        (
            "auth/refresh",
            _emptyQueryParametersCollection,
            default,
            _cancellationTokenSource.Token,
            options => { options.AccessToken = currentTokenString; }
        );

        // Success needs a non-blank AccessToken in the reply. A null reply or a blank token
        // becomes "Token refresh failed!".
        return !string.IsNullOrWhiteSpace(result?.AccessToken)
            ? Context.MessageFactory.CreateActivityOutput(this, result)
            : Context.MessageFactory.CreateActivityOutput
            (
                this,
                result,
                Context.MessageFactory.CreateComponentException(this, "Token refresh failed!")
            );
    }

    public async Task<bool> ForgotPasswordAsync
    (
        LoginInfo loginInfo
    )
    {
        var response = await ApiClient.PostAsync<ApiResponseInfo, LoginInfo>
        (
            "auth/forget_password",
            _emptyQueryParametersCollection,
            loginInfo,
            _cancellationTokenSource.Token,
            options => options.AllowDataFromFailedResponses = true
        );

        // The output built here is discarded, and the caller only receives the bool.
        Context.MessageFactory.CreateActivityOutput(this, response);

        // Any non-blank message counts as true, including one read from a failed response.
        return !string.IsNullOrWhiteSpace(response?.Message);
    }
}
