/*
 * Stores a token's type, string, generation time, lifetime and expiry time under the CloudToken
 * category. It derives from the non-generic ConfigurationObject and adds no ApplyInternal, so
 * applying an update uses only the base class behavior.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule
{
    [Serializable]
    public class TokenConfiguration : ConfigurationObject
    {
        public TokenType TokenType { get; set; }
        public string TokenString { get; set; }
        public DateTime TokenGenerationDate { get; set; }
        /// <summary>
        /// Kept alongside both dates with no code here linking them, so setting one does not update
        /// the others.
        /// </summary>
        public long TokenExpiresIn { get; set; }
        public DateTime TokenExpireDate { get; set; }
        public override ConfigurationCategory Category => ConfigurationCategory.CloudToken;
        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.TokenConfigurationUpdated;
    }
}
