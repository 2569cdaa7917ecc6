/*
 * Declares the authentication client: login, getting and setting the encryption key, several forms
 * of token refresh, and password reset requests. The login and refresh calls wrap a
 * LoginResultInfo in an IActivityOutput, while the key and password calls return plain values.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using Base.Interaction.Activity;
    using Model;

    public interface IAuthenticationApiClient : IServiceClient,IComponent<ICommunicationContext>
    {
        Task<IActivityOutput<LoginResultInfo>> LoginAsync(LoginInfo loginInfo);
        /// <summary>
        /// LoginBlindAsync has the same signature and result as LoginAsync.
        /// </summary>
        Task<IActivityOutput<LoginResultInfo>> LoginBlindAsync(LoginInfo loginInfo);
        Task<string> GetEncryptionKeyAsync();
        Task SetEncryptionKeyAsync(string encryptedKey);
        /// <summary>
        /// The token argument is nullable and may be omitted; RefreshRefreshTokenAsync, by
        /// contrast, requires its token.
        /// </summary>
        Task<IActivityOutput<LoginResultInfo>> RefreshTokenAsync(string? currentTokenString = null);
        /// <summary>
        /// Version 1 refresh sends the current token; version 2 sends the refresh token, which
        /// RefreshRefreshTokenAsync renews itself.
        /// </summary>
        Task<IActivityOutput<LoginResultInfo>> RefreshV1TokenAsync(string currentTokenString = null);
        Task<IActivityOutput<LoginResultInfo>> RefreshV2TokenAsync(string refreshTokenString = null);
        Task<IActivityOutput<LoginResultInfo>> RefreshRefreshTokenAsync(string refreshTokenString);
        Task<bool> ForgotPasswordAsync(LoginInfo loginInfo);
    }
}
