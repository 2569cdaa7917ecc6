/*
 * Persisted form of the access token: type, token and refresh token strings, generation date,
 * lifetime, both expiry dates and the refresh TTL. It derives from the non-generic
 * ConfigurationObject and overrides no apply logic, only its CloudToken category and
 * TokenConfigurationUpdated topic.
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

        public string RefreshTokenString { get; set; }

        public DateTime TokenGenerationDate { get; set; }

        public long TokenExpiresIn { get; set; }

        public DateTime TokenExpireDate { get; set; }

        /// <summary>
        /// Non-nullable here, whereas Token.RefreshTokenExpireDate is nullable, so a missing date
        /// has to be stored as some DateTime value, by default DateTime.MinValue.
        /// </summary>
        public DateTime RefreshTokenExpireDate { get; set; }

        public int RefreshTokenTtl { get; set; }

        public override ConfigurationCategory Category => ConfigurationCategory.CloudToken;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.TokenConfigurationUpdated;
    }
}
