/*
 * Builds the communication module's plain model objects, namely tokens, login data and login
 * results, from raw values or from a stored token configuration. Every method only copies its
 * arguments into a new object; the only derived value is a token's expire date when none is given.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using System;
using System.Collections.Generic;

namespace Sytetor.Backup.Desktop.Communication.Factory;

public class CommunicationObjectFactory : ObjectFactory, ICommunicationObjectFactory
{
    public Token CreateToken(TokenType tokenType, string tokenString, DateTime tokenGenerationDate, long tokenExpiresIn, DateTime? tokenExpireDate = default)
    {
        // Without an explicit expire date, it is computed from the generation date; for example,
        // 10:00 plus 3600 seconds gives 11:00.
        return new Token()
        {
            Type = tokenType,
            TokenString = tokenString,
            GenerationDate = tokenGenerationDate,
            ExpiresIn = tokenExpiresIn,
            ExpireDate = tokenExpireDate ?? tokenGenerationDate.AddSeconds(tokenExpiresIn)
        };
    }

    /// <summary>
    /// The stored expire date is copied as is and is not recomputed from the generation date and
    /// ExpiresIn.
    /// </summary>
    public Token CreateToken(TokenConfiguration tokenConfiguration)
    {
        return new Token()
        {
            Type = tokenConfiguration.TokenType,
            TokenString = tokenConfiguration.TokenString,
            GenerationDate = tokenConfiguration.TokenGenerationDate,
            ExpiresIn = tokenConfiguration.TokenExpiresIn,
            ExpireDate = tokenConfiguration.TokenExpireDate
        };
    }

    /// <summary>
    /// Used for credential login; the OTP fields stay null and the installation id stays 0 unless
    /// given.
    /// </summary>
    public LoginInfo CreateLoginInfo(string email, string password, string? otpKey = default, string? otpCode = default, long installationId = 0)
    {
        return new LoginInfo()
        {
            Email = email,
            Password = password,
            OtpKey = otpKey,
            OtpCode = otpCode,
            InstallationId = installationId
        };
    }

    /// <summary>
    /// Used for automatic login; a null installation id becomes 0.
    /// </summary>
    public LoginInfo CreateLoginInfo(string? autoAuthenticationDomain, string? autoAuthenticationUsername, string? autoAuthenticationToken, long? installationId = default)
    {
        return new LoginInfo()
        {
            AutoAuthenticationDomain = autoAuthenticationDomain,
            AutoAuthenticationUsername = autoAuthenticationUsername,
            AutoAuthenticationToken = autoAuthenticationToken,
            InstallationId = installationId.GetValueOrDefault()
        };
    }

    /// <summary>
    /// The OTP authentication type argument fills the result's AuthType field.
    /// </summary>
    public LoginResult CreateLoginResult(AuthenticationResult resultCode, string otpAuthenticationType, string authenticationData, string message)
    {
        return new LoginResult()
        {
            ResultCode = resultCode,
            AuthType = otpAuthenticationType,
            AuthenticationData = authenticationData,
            Message = message
        };
    }
}
