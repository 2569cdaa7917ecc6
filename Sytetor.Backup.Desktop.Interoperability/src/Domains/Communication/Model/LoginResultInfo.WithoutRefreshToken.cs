/*
 * Result of a login attempt: token string and type, expiry in a long, an error text, an optional
 * guid, the current role, an authentication result code and the auth type. It has no refresh token
 * field.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using System;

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
    }
}
