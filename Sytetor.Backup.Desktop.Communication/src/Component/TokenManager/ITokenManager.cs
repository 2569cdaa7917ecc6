using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;

namespace Sytetor.Backup.Desktop.Communication.Component.TokenManager;
/// <summary>
/// Keeps the access token current. EnsureTokenAsync refreshes an invalid token and then stores the
/// result through SetTokenAsync; a failed renewal keeps the current token.
/// SetTokenAsync returns false for a null token. The default deleteReason text covers that null
/// case.
/// </summary>
public interface ITokenManager : IComponent<ICommunicationContext>
{
    /// <summary>
    /// Verifies token validty. if ey't valid, token will be refreshed.
    /// After successful refreshing, new token will be set and persisted by using SetTokenAsync().
    /// </summary>
    /// <returns>True if successful verification and persisting token operation.</returns>
    Task<bool> EnsureTokenAsync();

    /// <summary>
    /// Sets token and persists if it needed.
    /// </summary>
    /// <param name="token">Wanted token that be set.</param>
    /// <param name="persist">If true, token would be saved locally.</param>
    /// <param name="deleteReason">If needed, saving reason can be set up with this parameter.</param>
    /// <returns>True if operation is successful, false if token is null.</returns>
    Task<bool> SetTokenAsync(
        Token token, 
        bool persist = true,
        string deleteReason = "Token data is null!");

    /// <summary>
    /// Refresh current token by sending a request to remote api
    /// </summary>
    /// <returns>True if refreshing request is successful, false if token is null or refresh token(part of token) is null. Also, if a token isn't valid, operation returns false.</returns>
    Task<bool> RefreshTokenAsync();
}
