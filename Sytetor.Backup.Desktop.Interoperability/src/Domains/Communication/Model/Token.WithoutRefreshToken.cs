/*
 * A token with its type, string, generation date, expiry length and expiry date. ExpiresIn and
 * ExpireDate are stored separately, and nothing here derives one from the other.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model
{
    public class Token
    {
        public TokenType Type { get; set; }
        public string TokenString { get; set; }
        public DateTime GenerationDate { get; set; }

        public long ExpiresIn { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
