/*
 * License activation payload for Newtonsoft.Json in which each property maps to a fixed lowercase
 * key, and EmailAddress goes out as email.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model
{
    public class LogoLicenseActivationRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("email")]
        public string EmailAddress { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
