/*
 * Wraps the security service's authentication and agent-secret endpoints behind
 * IAuthenticationApiClient, sending every request through the inherited ApiClient and the shared
 * empty query collection. The constructor points that client at the security base address and the
 * v1 service path; the v2 login and refresh calls replace this with an exact request URI. Login
 * and token-refresh methods turn the response into an activity output, attaching a component
 * exception when the result is missing or has a blank access token. LoginAsync alone uses the
 * in-progress flag to turn away a second login.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public partial class AuthenticationApiClient : ApiClientBase, IAuthenticationApiClient
    {
        #region Private Fields

        /// <summary>
        /// Set for the duration of LoginAsync and cleared in its finally block, so a call made
        /// while another login is awaiting returns an error output without sending a request.
        /// </summary>
        private bool _loginInprogress;

        #endregion

        #region Ctor

        /// <summary>
        /// The base class gets a selector for the configured authentication service URI, after
        /// which the injected client's base address and service path are overwritten for the v1
        /// relative routes.
        /// </summary>
        public AuthenticationApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient) : base(lifetimeScope, apiClient, configure => configure.AuthenticationServiceUri)
        {
            apiClient.BaseAddress = Constants.SecurityBaseAddress;
            apiClient.ServiceUri = "security/v1";
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Returns null when the response is null or has no secret member; failures are flagged as
        /// handled externally rather than by the client.
        /// </summary>
        public async Task<string> GetEncryptionKeyAsync()
        {
            dynamic encryptedSecret = await ApiClient.GetAsync<dynamic>("agent/secret", _emptyQueryParametersCollection, configurator: options => { options.ExceptionsHandledExternally = true; });
            var encryptedKey = (string)encryptedSecret?.secret;

            return encryptedKey;
        }

        /// <summary>
        /// Wraps the key as a Secret property and marks the request as security-critical; the
        /// response is not returned.
        /// </summary>
        public async Task SetEncryptionKeyAsync(string encryptedKey)
        {
            var generatedSecret = new { Secret = encryptedKey };
            await ApiClient.PostAsync<object, dynamic>("agent/secret", _emptyQueryParametersCollection, generatedSecret, ct: _cancellationTokenSource.Token, configurator: options => { options.HasSecurityCriticalContent = true; options.ExceptionsHandledExternally = true; });
        }

        public async Task<IActivityOutput<LoginResultInfo>> LoginAsync(LoginInfo loginInfo)
        {
            // Checked before the try block, so an early rejection leaves the flag of the running
            // login untouched.
            if(_loginInprogress == true)
                return Context.MessageFactory.CreateActivityOutput(this, (LoginResultInfo) null, Context.MessageFactory.CreateComponentException(this, "Login already in progress!"));

            try
            {
                _loginInprogress = true;

                var otpObject = new { Code = loginInfo.OtpCode, Key = loginInfo.OtpKey };
                LoginResultInfo loginResult;

                // Either a non-blank email or a non-blank password selects the credential login;
                // for example an empty email with password "x" still posts to auth/login, and only
                // when both are blank are the OTP code and key sent to auth/otp. Both paths
                // disable retries and accept data from failed responses.
                if (!string.IsNullOrWhiteSpace(loginInfo.Email) || !string.IsNullOrWhiteSpace(loginInfo.Password))
                    loginResult = await ApiClient.PostAsync<LoginResultInfo, LoginInfo>("", _emptyQueryParametersCollection, loginInfo, ct: _cancellationTokenSource.Token, configurator: options => { options.SetExactRequestUri($"{Constants.SecurityBaseAddress}security/v2/auth/login"); options.AllowDataFromFailedResponses = true; options.HasSecurityCriticalContent = true; options.ForbidRetries = true; options.NumberOfRetries = 0; });
                else
                    loginResult = await ApiClient.PostAsync<LoginResultInfo, dynamic>("auth/otp", _emptyQueryParametersCollection, otpObject, ct: _cancellationTokenSource.Token, configurator: options => { options.SetExactRequestUri($"{Constants.SecurityBaseAddress}security/v2/auth/otp"); options.AllowDataFromFailedResponses = true; options.HasSecurityCriticalContent = true; options.ForbidRetries = true; options.NumberOfRetries = 0; });

                // A null login result yields an output carrying a "Login failed!" exception
                // instead of a result.
                return ((loginResult != null) ? Context.MessageFactory.CreateActivityOutput(this, loginResult) : Context.MessageFactory.CreateActivityOutput(this, loginResult, Context.MessageFactory.CreateComponentException(this, "Login failed!")))!;

            }
            finally
            {
                _loginInprogress = false;
            }
        }

        /// <summary>
        /// Posts the refresh token to the v2 refresh-token endpoint; failure is judged only by a
        /// null result, not by the token contents.
        /// </summary>
        public async Task<IActivityOutput<LoginResultInfo>> RefreshRefreshTokenAsync(string refreshTokenString)
        {
            var loginResult = await ApiClient.PostAsync<LoginResultInfo, dynamic>("", _emptyQueryParametersCollection, new { Token = refreshTokenString }, ct: _cancellationTokenSource.Token, configurator: options => { options.SetExactRequestUri($"{Constants.SecurityBaseAddress}security/v2/auth/refresh-token"); options.AllowDataFromFailedResponses = true; options.HasSecurityCriticalContent = true; });

            return ((loginResult != null) ? Context.MessageFactory.CreateActivityOutput(this, loginResult) : Context.MessageFactory.CreateActivityOutput(this, loginResult, Context.MessageFactory.CreateComponentException(this, "Login failed!")))!;
        }

        public async Task<IActivityOutput<LoginResultInfo>> RefreshV2TokenAsync(string refreshTokenString = null)
        {
            // Sets an exact URI to the v2 refresh endpoint and passes an empty access token option
            // alongside the body token.
            var loginResult = await ApiClient.PostAsync<LoginResultInfo, dynamic>("", _emptyQueryParametersCollection, new {Token = refreshTokenString }, ct: _cancellationTokenSource.Token, configurator: options => { options.SetExactRequestUri($"{Constants.SecurityBaseAddress}security/v2/auth/refresh"); options.AccessToken = ""; });

            // Success needs a non-blank AccessToken, so a non-null response without one still
            // reports "Token refresh failed!".
            return (!string.IsNullOrWhiteSpace(loginResult?.AccessToken)) ? Context.MessageFactory.CreateActivityOutput(this, loginResult) : Context.MessageFactory.CreateActivityOutput(this, loginResult, Context.MessageFactory.CreateComponentException(this, "Token refresh failed!"));
        }

        public async Task<IActivityOutput<LoginResultInfo>> RefreshV1TokenAsync(string currentTokenString = null)
        {
            // Sends no body to the relative auth/refresh route under the v1 service path and
            // passes the current token as the access token option.
            var loginResult = await ApiClient.PostAsync<LoginResultInfo, string>("auth/refresh", _emptyQueryParametersCollection, null, ct: _cancellationTokenSource.Token, configurator: options => { options.AccessToken = currentTokenString; });

            return (!string.IsNullOrWhiteSpace(loginResult?.AccessToken)) ? Context.MessageFactory.CreateActivityOutput(this, loginResult) : Context.MessageFactory.CreateActivityOutput(this, loginResult, Context.MessageFactory.CreateComponentException(this, "Token refresh failed!"));
        }

        public async Task<bool> ForgotPasswordAsync(LoginInfo loginInfo)
        {
            // Data from failed responses is accepted, so a server message on an error status can
            // still make the method return true.
            var responseInfo = await ApiClient.PostAsync<ApiResponseInfo, LoginInfo>("auth/forget_password", _emptyQueryParametersCollection, loginInfo, ct: _cancellationTokenSource.Token, configurator: options => { options.AllowDataFromFailedResponses = true; });

            Context.MessageFactory.CreateActivityOutput(this, responseInfo);

            return !string.IsNullOrWhiteSpace(responseInfo?.Message);
        }

        #endregion
    }
}
