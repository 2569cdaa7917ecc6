/*
 * Result of an automatic installation: access token, refresh token and the details of the current
 * user.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class AutoInstallationResultInfo
    {
        public string Token { get; set; }
        
        public string RefreshToken { get; set; }

        public CurrentUserInfo User { get; set; }
    }
}
