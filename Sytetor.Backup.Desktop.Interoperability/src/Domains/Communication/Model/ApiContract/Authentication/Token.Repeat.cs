/*
 * Token from the authentication endpoint, read with Newtonsoft.Json from token_type, access_token
 * and expires_in; GenerationDate and ExpireDate carry no JSON name mapping and bind by their own
 * names.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication {
    public class Token {
        [JsonProperty(PropertyName = "token_type")] public Configuration.Model.CommunicationModule.TokenType Type { get; set; }

        [JsonProperty(PropertyName = "access_token")]
        public string TokenString { get; set; }

        public DateTime GenerationDate { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }

        public DateTime ExpireDate { get; set; }
    }
}
