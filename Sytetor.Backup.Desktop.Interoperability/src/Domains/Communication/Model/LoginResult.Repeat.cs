/*
 * Groups the outcome of a login: a Token object, an AuthenticationResult code, and strings for
 * extra authentication data, a message and an auth type.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class LoginResult
    {
        public Token Token { get; set; }
        public AuthenticationResult ResultCode { get; set; }
        public string AuthenticationData { get; set; }
        public string Message { get; set; }
        public string AuthType { get; set; }
    }
}
