/*
 * License verification reply in which StatusCode is read from the JSON key Status, while Message,
 * Method and Token keep their own names.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model
{
    public class LogoLicenseVerificationResult
    {
        [JsonProperty("Status")]
        public int StatusCode { get; set; }

        public string Message { get; set; }

        public string Method { get; set; }

        public string Token { get; set; }
    }
}
