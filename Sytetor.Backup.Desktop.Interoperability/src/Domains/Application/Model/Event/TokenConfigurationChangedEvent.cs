/*
 * Change event for the token configuration, holding the previous and new values. The static
 * TopicKey and the internal override both return the same configuration topic.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;

public class TokenConfigurationChangedEvent :
    ChangeEventBase<TokenConfiguration, ConfigurationTopic>
{
    protected override ConfigurationTopic TopicKeyInternal => TopicKey;

    public static ConfigurationTopic TopicKey =>
        ConfigurationTopic.TokenConfigurationUpdated;
}
