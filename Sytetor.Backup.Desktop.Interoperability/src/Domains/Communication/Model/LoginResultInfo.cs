/*
 * Login response fields: access token with its type and lifetime, error text, optional Guid,
 * current role, result code, auth type, and refresh token with its TTL; ExpiresIn is a long while
 * RefreshTokenTtl is an int.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class LoginResultInfo
    {
        public string AccessToken { get; set; }

        public string TokenType { get; set; }

        public long ExpiresIn { get; set; }

        public string Error { get; set; }

        public Guid? Guid { get; set; }

        public string CurrentRole { get; set; }

        public AuthenticationResult Code { get; set; }

        public string AuthType { get; set; }

        public string RefreshToken { get; set; }

        public int RefreshTokenTtl { get; set; }
    }
}
