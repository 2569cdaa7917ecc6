using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients
{
    using Base.Encapsulation.Component;
    using Base.Interaction.Activity;
    using Model;

    /// <summary>
    /// Sign-in and token calls against the cloud service.
    /// </summary>
    public interface IAuthenticationApiClient : IServiceClient,IComponent<ICommunicationContext>
    {
        Task<IActivityOutput<LoginResultInfo>> LoginAsync(LoginInfo loginInfo);
        /// <summary>
        /// Same input and result as LoginAsync, but a separate call.
        /// </summary>
        Task<IActivityOutput<LoginResultInfo>> LoginBlindAsync(LoginInfo loginInfo);
        Task<string> GetEncryptionKeyAsync();
        Task SetEncryptionKeyAsync(string encryptedKey);
        /// <summary>
        /// With no token string given, the implementation decides which token to refresh.
        /// </summary>
        Task<IActivityOutput<LoginResultInfo>> RefreshTokenAsync(string? currentTokenString = null);
        Task<bool> ForgotPasswordAsync(LoginInfo loginInfo);
    }
}
