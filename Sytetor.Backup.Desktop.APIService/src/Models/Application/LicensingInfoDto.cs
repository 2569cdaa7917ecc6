/*
 * Reports licensing state: the provider and status enums, each paired with a read-only name from
 * ToString, plus a numeric status code and a message.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class LicensingInfoDto
    {
        public LicenseProvider LicenseProvider { get; set; }
        public string LicenseProviderName => LicenseProvider.ToString();
        public LicensingStatus LicensingStatus { get; set; }
        public string LicensingStatusName => LicensingStatus.ToString();
        /// <summary>
        /// Set on its own; this class does not derive it from LicensingStatus.
        /// </summary>
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
