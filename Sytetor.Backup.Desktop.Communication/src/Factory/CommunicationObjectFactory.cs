/*
 * Builds the communication domain's token and login models from raw arguments or stored
 * configuration. Token creation can work out expiry times from a generation date. Login info comes
 * in two forms: email and password with optional one-time-password fields, or auto-authentication
 * by domain, username and token. Every method returns a fresh instance and does no validation.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Token = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.Token;

namespace Sytetor.Backup.Desktop.Communication.Factory;

public class CommunicationObjectFactory : ObjectFactory, ICommunicationObjectFactory
{
    /// <summary>
    /// ExpiresIn counts seconds but refreshTokenTtl counts minutes. For example, generation
    /// 10:00:00 with expiresIn 3600 gives ExpireDate 11:00:00 unless an explicit tokenExpireDate
    /// overrides it, and refreshTokenTtl 30 gives a refresh expiry of 10:30:00. A TTL of zero or
    /// less leaves RefreshTokenExpireDate null.
    /// </summary>
    public Token CreateToken(TokenType tokenType, string tokenString, DateTime tokenGenerationDate,
        long tokenExpiresIn, DateTime? tokenExpireDate = null, string refreshToken = "", int refreshTokenTtl = 0)
    {
        return new Token
        {
            Type = tokenType,
            TokenString = tokenString,
            GenerationDate = tokenGenerationDate,
            ExpiresIn = tokenExpiresIn,
            ExpireDate = tokenExpireDate ?? tokenGenerationDate.AddSeconds(tokenExpiresIn),
            RefreshToken = refreshToken,
            RefreshTokenTtl = refreshTokenTtl,
            RefreshTokenExpireDate = refreshTokenTtl <= 0 ? null : tokenGenerationDate.AddMinutes(refreshTokenTtl)
        };
    }

    /// <summary>
    /// Copies the stored values as they are, with nothing recomputed, so both expiry dates are
    /// exactly what the configuration holds even if they disagree with ExpiresIn or the TTL.
    /// </summary>
    public Token CreateToken(TokenConfiguration tokenConfiguration)
    {
        return new Token
        {
            Type = tokenConfiguration.TokenType,
            TokenString = tokenConfiguration.TokenString,
            GenerationDate = tokenConfiguration.TokenGenerationDate,
            ExpiresIn = tokenConfiguration.TokenExpiresIn,
            ExpireDate = tokenConfiguration.TokenExpireDate,
            RefreshToken = tokenConfiguration.RefreshTokenString,
            RefreshTokenTtl = tokenConfiguration.RefreshTokenTtl,
            RefreshTokenExpireDate = tokenConfiguration.RefreshTokenExpireDate
        };
    }

    /// <summary>
    /// Credential login: both one-time-password fields default to null and the installation id to
    /// 0, and the auto-authentication fields are left unset.
    /// </summary>
    public LoginInfo CreateLoginInfo(string email, string password, string? otpKey = null,
        string? otpCode = null, long installationId = 0)
    {
        return new LoginInfo
        {
            Email = email,
            Password = password,
            OtpKey = otpKey,
            OtpCode = otpCode,
            InstallationId = installationId
        };
    }

    /// <summary>
    /// A null installation id becomes 0, the same default the credential overload uses; email and
    /// password are left unset.
    /// </summary>
    public LoginInfo CreateLoginInfo(string autoAuthenticationDomain, string autoAuthenticationUsername,
        string autoAuthenticationToken, long? installationId = null)
    {
        return new LoginInfo
        {
            AutoAuthenticationDomain = autoAuthenticationDomain,
            AutoAuthenticationUsername = autoAuthenticationUsername,
            AutoAuthenticationToken = autoAuthenticationToken,
            InstallationId = installationId ?? 0
        };
    }

    /// <summary>
    /// The OTP authentication type is stored in AuthType; the other values map across under their
    /// own names.
    /// </summary>
    public LoginResult CreateLoginResult(AuthenticationResult resultCode, string? otpAuthenticationType,
        string? authenticationData, string? message)
    {
        return new LoginResult
        {
            ResultCode = resultCode,
            AuthType = otpAuthenticationType,
            AuthenticationData = authenticationData,
            Message = message
        };
    }
}
