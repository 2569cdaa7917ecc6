/*
 * Pairs a token string with a CurrentUserInfo. Neither property has a serialization attribute, so
 * both keep their names as written.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class AutoInstallationResultInfo
    {
        public string Token { get; set; }
        public CurrentUserInfo User { get; set; }
    }
}
