/*
 * Keeps one cloud access token in memory and loads it from the configuration store on first use.
 * When the token or its refresh token comes within ten days of expiry, it renews them through the
 * authentication API client. SetTokenAsync is the single place that replaces the held token and
 * copies its strings into Context.Runtime, where the refresh calls read them. It can also save or
 * delete the TokenConfiguration. EnsureTokenAsync sets the order of the checks: refresh-token
 * renewal first, then expiry, then access-token renewal.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json.Linq;
namespace Sytetor.Backup.Desktop.Communication.Component.TokenManager;
public class TokenManager: ComponentBase<ICommunicationContext>, ITokenManager
{
    private readonly IAuthenticationApiClient _authenticationApiClient;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Null until loaded or after deletion; RefreshRefresTokenAsync changes this object in place
    /// rather than replacing it.
    /// </summary>
    private Token? _token;

    public TokenManager(ILifetimeScope lifetimeScope,
        IAuthenticationApiClient authenticationApiClient, IConfigurationService configurationService) : base(
        lifetimeScope)
    {
        _authenticationApiClient = authenticationApiClient;
        _configurationService = configurationService;
    }

    /// <inheritdoc />
    public async Task<bool> EnsureTokenAsync()
    {
        if (_token == null)
        {
            _token = await GetPersistedToken();
        }

        // Runs only when a refresh-token expiry is set (not null or MinValue) and falls within ten
        // days; with no token the lifted comparison is false, so this step is skipped.
        if (_token?.RefreshTokenExpireDate.GetValueOrDefault(DateTime.MinValue) != DateTime.MinValue && _token?.RefreshTokenExpireDate <= DateTime.Now.AddDays(10))
        {
            Logger.LogWarning("Refresh token expire date ({RefreshTokenExpireDate}) has passed. Refreshing the refresh token...", _token?.RefreshTokenExpireDate);
            try { await RefreshRefresTokenAsync(_token?.RefreshToken!); }
            catch (Exception ex) { Logger.LogWarning(ex, "Refresh token renewal failed! The current refresh token is kept."); }
        }

        if (_token?.ExpireDate <= DateTime.Now)
        {
            // A null refresh expiry becomes MinValue here, so an expired token with no refresh
            // expiry is deleted from the store as well.
            if (_token?.RefreshTokenExpireDate.GetValueOrDefault(DateTime.MinValue) < DateTime.Now)
            {
                return await SetTokenAsync(null, true,"The token has expired!");
            }
        }
        // Also catches an already expired token whose refresh token is still valid, since that
        // date is before now plus ten days.
        if (_token?.ExpireDate <= DateTime.Now.AddDays(10))
        {
            Logger.LogWarning("Token expire date ({ExpireDate}) is approaching. Renewing the token...",  _token?.ExpireDate);
            // A renewal that the cloud refuses or doesn't answer keeps the current token, so the
            // start goes on; the unauthorized-call handler drops a token the cloud keeps refusing.
            try { return await RefreshTokenAsync(); }
            catch (Exception ex) { Logger.LogWarning(ex, "Token renewal failed! The current token is kept."); }
        }
        // Republishes the current token to Context.Runtime without saving it; returns true even
        // when no token is held.
        return await SetTokenAsync(_token, false);
    }

    /// <inheritdoc />
    public async Task<bool> SetTokenAsync(Token? token, bool persist, string deleteReason = "Token data is null!")
    {
        // Refresh-token data is captured from the old token before it is replaced, so a new token
        // without refresh fields inherits them when saved.
        var refreshTokenString = _token?.RefreshToken;
        var refreshTokenTtl = _token?.RefreshTokenTtl;
        var refreshTokenExpireDate = _token?.RefreshTokenExpireDate;

        // This exact reason drops the old refresh data so none of it is carried into the saved
        // configuration.
        if (deleteReason == "Password was changed.")
        {
            refreshTokenString = null;
            refreshTokenTtl = null;
            refreshTokenExpireDate = null;
        }
        _token = token;
        Context.Runtime.CloudServiceToken = _token?.TokenString;
        if (!string.IsNullOrEmpty(_token?.RefreshToken))
        {
            Context.Runtime.CloudServiceRefreshToken = _token?.RefreshToken;
        }

        if (!persist)
        {
            return true;
        }
        
        // Uses the JWT iat claim when readable, else the current UTC time; unused on deletion.
        var issuedAtUtc = token != null
            ? TryReadJwtIssuedAtUtc(token.TokenString) ?? DateTime.UtcNow
            : default;
        
        // Each refresh field comes from the new token, falling back to the captured one; a TTL of
        // 0 also falls back. The expiry works the other way: a captured expiry wins, else it is
        // the token's expiry plus its TTL in minutes, e.g. 12:00 with TTL 60 gives 13:00.
        var request = Context.MessageFactory.CreateServiceRequest(this,
            token != null
                ? _configurationService.Context.ObjectFactory.CreateTokenConfiguration(token.Type,
                    token.TokenString,
                    issuedAtUtc,
                    token.ExpireDate,
                    token.ExpiresIn,
                    ConfigurationSource.Cloud,
                    DateTime.Now,
                    DateTime.Now,
                    !string.IsNullOrEmpty(token.RefreshToken) ? token.RefreshToken : refreshTokenString,
                    token.RefreshTokenTtl == 0 ? refreshTokenTtl ?? 0 : token.RefreshTokenTtl,
                    (refreshTokenExpireDate ?? DateTime.MinValue) == DateTime.MinValue
                        ? token.RefreshTokenExpireDate?.AddMinutes((double)token.RefreshTokenTtl) ?? DateTime.MinValue
                        : refreshTokenExpireDate.Value
                )
                : null);
        
        var response = token != null
            ? await _configurationService.CreateOrUpdateConfigurationAsync(request)
            : await _configurationService.DeleteConfigurationAsync<TokenConfiguration>(request);

        // A failed save or delete throws; otherwise the response's boolean is the result.
        response.ThrowIfFailedOrNot(true, token == null ? "Unable to delete current token!" : "Unable to save token!");
        if (token == null)
        {
            Logger.LogWarning("Any existing token data has been deleted: {DeleteReason}",  deleteReason);
        }
        return response.Data;
    }

    /// <inheritdoc />
    public async Task<bool> RefreshTokenAsync()
    {
        // Syncs Context.Runtime with the held token first, because the endpoint choice below reads
        // the runtime values.
        await SetTokenAsync(_token, false);
        IActivityOutput<LoginResultInfo> result;
        // Without a refresh token the V1 endpoint is sent the access token; otherwise V2 gets the
        // refresh token.
        if (string.IsNullOrEmpty(Context.Runtime.CloudServiceRefreshToken))
        {
            result = await _authenticationApiClient.RefreshV1TokenAsync(Context.Runtime.CloudServiceToken );
        }
        else
        {
            result = await _authenticationApiClient.RefreshV2TokenAsync(Context.Runtime.CloudServiceRefreshToken);
        }
        // Both a failed call and an Error in the payload throw; EnsureTokenAsync catches these and
        // keeps the current token.
        result.ThrowIfFailedOrNull("Unable to renew token!");
        result.Data?.Error.ThrowIfNotNull("Unable to renew token!");
        
        Token? token = Context.ObjectFactory.CreateToken(default(TokenType),
            result.Data.AccessToken,
            DateTime.Now, result.Data.ExpiresIn,
            null,
            result.Data.RefreshToken,
            result.Data.RefreshTokenTtl);
        // Saving passes through SetTokenAsync, which fills refresh fields the response left empty
        // from the previous token.
        if (!await SetTokenAsync(token, true))
        {
            throw Context.MessageFactory.CreateComponentException(this, "Unable to save refreshed token!");
        }
        
        Logger.LogInformation("Token renewed successfully. New expire date is {ExpireDate}", _token?.ExpireDate);
        
        return true;
    }


    /// <summary>
    /// Renews only the refresh token and sets its expiry to now plus the TTL in minutes, e.g. TTL
    /// 1440 gives one day from now. Because _token is changed in place, SetTokenAsync captures this
    /// new expiry as the previous one and saves it unchanged.
    /// </summary>
    private async Task<bool> RefreshRefresTokenAsync(string token)
    {
        IActivityOutput<LoginResultInfo> refreshTokenResult = await _authenticationApiClient.RefreshRefreshTokenAsync(token);
        refreshTokenResult.ThrowIfFailedOrNull("Unable to renew refresh token!");
        refreshTokenResult.Data?.Error.ThrowIfNotNull("Unable to renew refresh token!");
        Context.Runtime.CloudServiceRefreshToken = refreshTokenResult.Data.RefreshToken;
        _token.RefreshToken = refreshTokenResult.Data.RefreshToken;
        _token.RefreshTokenTtl = refreshTokenResult.Data.RefreshTokenTtl;
        _token.RefreshTokenExpireDate = DateTime.Now.AddMinutes(refreshTokenResult.Data.RefreshTokenTtl);
        await SetTokenAsync(_token, true);
        return true;
    }

    private async Task<Token?> GetPersistedToken()
    {
        var request = Context.MessageFactory.CreateServiceRequest(this);
        var response = await  _configurationService.GetConfigurationAsync<TokenConfiguration>(request);
        // A failed lookup and an empty result both give null, which the later checks treat as
        // having no token.
        return !response.IsSuccessful || response.Data == null? null : Context.ObjectFactory.CreateToken(response.Data);
    }

    /// <summary>
    /// Reads the iat claim from the JWT payload without checking the signature; returns null on any
    /// problem.
    /// </summary>
    private static DateTime? TryReadJwtIssuedAtUtc(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;

        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;

        try
        {
            // Turns base64url into standard base64 and restores padding: a length of 10 (10 % 4 =
            // 2) gets "==". A remainder of 1 cannot be decoded, so the decode throws and the catch
            // returns null.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            var obj = JObject.Parse(json);

            var iatToken = obj["iat"];
            // A missing or non-integer iat gives null, so the caller falls back to the current
            // time.
            if (iatToken?.Type != JTokenType.Integer) return null;

            var seconds = iatToken.Value<long>();
            // iat counts seconds since the Unix epoch; the result is in UTC.
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        }
        catch
        {
        }

        return null;
    }
}
