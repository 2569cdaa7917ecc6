/*
 * Carries a domain name, user name and token for automatic sign-in, and Json.NET maps each
 * property to the snake_case key named in its attribute.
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
