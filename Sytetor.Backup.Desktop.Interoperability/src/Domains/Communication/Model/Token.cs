/*
 * Access token state: type, token text, generation date, lifetime, expiry date, and a refresh
 * token with its TTL and an optional refresh expiry date.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class Token
    {
        public TokenType Type { get; set; }

        public string TokenString { get; set; }

        public DateTime GenerationDate { get; set; }

        public long ExpiresIn { get; set; }

        public DateTime ExpireDate { get; set; }
        
        public string RefreshToken { get; set; }

        public int RefreshTokenTtl { get; set; }

        public DateTime? RefreshTokenExpireDate { get; set; }
    }
}
