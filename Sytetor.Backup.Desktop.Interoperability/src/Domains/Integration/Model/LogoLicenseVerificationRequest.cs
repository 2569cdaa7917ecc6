/*
 * License verification payload whose two properties serialize under the keys product_key and
 * com_license.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model
{
    public class LogoLicenseVerificationRequest
    {
        [JsonProperty("product_key")]
        public string ProductKey { get; set; }

        [JsonProperty("com_license")]
        public string ComLicense { get; set; }
    }
}
