/*
 * Keeps the API token in memory, mirrors its string into the shared runtime context, and persists
 * or deletes it through the configuration service. EnsureTokenAsync is the entry point: it loads a
 * stored token on first use, then drops it, renews it or keeps it depending on its expire date.
 * SetTokenAsync is the single place where the held token changes. RefreshTokenAsync calls the
 * authentication API and saves the result through SetTokenAsync.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Communication.Component.TokenManager;

public class TokenManager : ComponentBase<ICommunicationContext>, ITokenManager
{
    private readonly IAuthenticationApiClient _authenticationApiClient;
    private readonly IConfigurationService _configurationService;
    private Interoperability.Domains.Communication.Model.Token? _token = default;

    public TokenManager(ILifetimeScope lifetimeScope, IAuthenticationApiClient authenticationApiClient, IConfigurationService configurationService) : base(lifetimeScope)
    {
        _authenticationApiClient = authenticationApiClient;
        _configurationService = configurationService;
    }

    #region Implementations
    public async Task<bool> EnsureTokenAsync()
    {
        // if current token does not exist try to loading from store
        if (_token == default)
            _token = await GetPersistedToken();
        // A null token makes both lifted comparisons false, so it reaches the final branch and
        // only clears the runtime token without deleting stored data. An expire date in 5 days
        // triggers a renewal, and one in 30 days is kept as is.
        if (_token?.ExpireDate <= DateTime.Now) // existing token already expired
            return await SetTokenAsync(default, true, "The token has expired!");
        else if (_token?.ExpireDate <= DateTime.Now.AddDays(10)) // existing token will expire in less than 10 days, renewing it
        {
            Logger.LogWarning("Token expire date ({ExpireDate}) is approaching. Renewing the token...", _token?.ExpireDate);
            // Renewal failures throw from RefreshTokenAsync instead of returning false.
            return await RefreshTokenAsync();
        }
        else return await SetTokenAsync(_token, false);
    }

    /// <summary>
    /// The memory field and the runtime token string always change, even when persist is false.
    /// Only persist true touches the store: a null token deletes the stored configuration, and any
    /// other token creates or updates it.
    /// </summary>
    public async Task<bool> SetTokenAsync(Interoperability.Domains.Communication.Model.Token? token, bool persist, string deleteReason = "Token data is null!")
    {
        _token = token;
        Context.Runtime.CloudServiceToken = _token?.TokenString;
        if (!persist) return true;
        // The stored configuration is marked as coming from an operation and gets the current time
        // for both of its trailing timestamps.
        var configurationRequest = Context.MessageFactory.CreateServiceRequest(this, token == default ? null : ((IComponent<IConfigurationContext>)_configurationService).Context.ObjectFactory.CreateTokenConfiguration(token.Type, token.TokenString, token.GenerationDate, token.ExpireDate, token.ExpiresIn, Interoperability.Domains.Configuration.Model.ConfigurationSource.Operation, DateTime.Now, DateTime.Now));
        var communicationResponse = token == default ? await _configurationService.DeleteConfigurationAsync<TokenConfiguration>(configurationRequest) : await _configurationService.CreateOrUpdateConfigurationAsync<TokenConfiguration>(configurationRequest);
        // A failed store call throws with a message that matches the delete or save case.
        communicationResponse.ThrowIfFailedOrNot(true, token == default ? "Unable to delete current token!" : "Unable to save token!");
        if (token == default) Logger.LogWarning("Any existing token data has been deleted: {DeleteReason}", deleteReason);
        // The service result flag becomes the return value, so a save can report false without
        // throwing.
        return communicationResponse.Data;
    }

    public async Task<bool> RefreshTokenAsync()
    {
        // The current token is pushed to the runtime context without persisting, before the
        // refresh call is made.
        _ = await SetTokenAsync(_token, false);
        // This needs a held token; EnsureTokenAsync only arrives here when one exists.
        var refreshResult = await _authenticationApiClient.RefreshTokenAsync(_token!.TokenString);
        refreshResult.ThrowIfFailedOrNull("Unable to renew token!");
        // An error object in an otherwise successful response also counts as failure.
        refreshResult.Data?.Error.ThrowIfNotNull("Unable to renew token!");
        // The renewed token is dated now, and its expire date is derived from ExpiresIn seconds by
        // the object factory.
        var refreshedToken = Context.ObjectFactory.CreateToken(TokenType.Api, refreshResult.Data!.AccessToken, DateTime.Now, refreshResult.Data.ExpiresIn);
        if (!await SetTokenAsync(refreshedToken, true)) throw Context.MessageFactory.CreateComponentException(this, "Unable to save refreshed token!");
        Logger.LogInformation("Token renewed successfully. New expire date is {ExpireDate}", _token?.ExpireDate);
        return true;
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Tries to get the token from persistence store
    /// </summary>
    private async Task<Interoperability.Domains.Communication.Model.Token?> GetPersistedToken()
    {
        // Any failure or empty result yields null instead of an exception, and EnsureTokenAsync
        // then treats it as having no token.
        var serviceRequest = Context.MessageFactory.CreateServiceRequest(this);
        var result = await _configurationService.GetConfigurationAsync<TokenConfiguration>(serviceRequest);
        if (result.IsSuccessful && result.Data != default)
            return Context.ObjectFactory.CreateToken(result.Data);
        else
            return default;
    }
    #endregion
}
