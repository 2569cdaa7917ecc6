using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Token = Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.Token;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;

/// <summary>
/// Builds tokens and login messages for the communication domain.
/// </summary>
public interface ICommunicationObjectFactory : IObjectFactory
{
    /// <summary>
    /// Create communication token
    /// </summary>
    /// <param name="tokenType">Type of the token</param>
    /// <param name="tokenString">String value of token</param>
    /// <param name="tokenGenerationDate">date of token generation</param>
    /// <param name="tokenExpiresIn">value indicating the duration of the validity of the token in seconds</param>
    /// <returns>new token generated</returns>
    Token CreateToken(
        TokenType tokenType,
        string tokenString,
        DateTime tokenGenerationDate,
        long tokenExpiresIn,
        DateTime? tokenExpireDate = null,
        string refreshToken = "",
        int refreshTokenTtl = 0
    );

    /// <summary>
    /// Rebuilds a token from a persisted or cloud token configuration.
    /// </summary>
    Token CreateToken(TokenConfiguration tokenConfiguration);

    /// <summary>
    /// Password sign-in. The OTP key and code stay null until the service asks for OTP. An
    /// installationId of 0 means none given.
    /// </summary>
    LoginInfo CreateLoginInfo(
        string email,
        string password,
        string otpKey = null,
        string otpCode = null,
        long installationId = 0
    );
    
    /// <summary>
    /// Automatic sign-in by domain, username and token. Here the installation id is nullable rather
    /// than zero by default.
    /// </summary>
    LoginInfo CreateLoginInfo(
        string autoAuthenticationDomain,
        string autoAuthenticationUsername,
        string autoAuthenticationToken,
        long? installationId = null
    );

    /// <summary>
    /// Wraps the gateway result code, such as OtpRequired, with the OTP type and data the caller
    /// needs for a second attempt.
    /// </summary>
    LoginResult CreateLoginResult(
        AuthenticationResult resultCode,
        string otpAuthenticationType,
        string authenticationData,
        string message
    );
}
