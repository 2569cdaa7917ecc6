/*
 * Holds an access token from an authentication response, mapping the token_type, access_token and
 * expires_in keys onto typed properties.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Newtonsoft.Json;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication
{
    public class Token
    {
        [JsonProperty(PropertyName = "token_type")]
        public TokenType Type { get; set; }
        [JsonProperty(PropertyName = "access_token")]
        public string TokenString { get; set; }
        /// <summary>
        /// GenerationDate and ExpireDate have no key mapping, so they bind only to JSON keys that
        /// match their own names.
        /// </summary>
        public DateTime GenerationDate { get; set; }
        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
