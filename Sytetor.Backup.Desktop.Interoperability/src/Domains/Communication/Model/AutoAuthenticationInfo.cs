/*
 * Auto-authentication credentials whose JSON keys are fixed by JsonProperty as domain_name,
 * username and token, whatever the C# property names are.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class AutoAuthenticationInfo
    {
        [JsonProperty("domain_name")]
        public string DomainName { get; set; }

        [JsonProperty("username")]
        public string UserName { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
