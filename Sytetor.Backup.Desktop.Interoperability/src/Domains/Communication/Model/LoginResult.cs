/*
 * Client-side outcome of a login: the Token obtained, an AuthenticationResult code, extra
 * authentication data, a message and the authentication type string.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class LoginResult
    {
        public Token Token { get; set; }

        public AuthenticationResult ResultCode { get; set; }

        /// <summary>
        /// For password expiration, contains UserGuid
        /// </summary>
        public string AuthenticationData { get; set; }

        public string Message { get; set; }

        public string AuthType { get; set; }
    }
}
