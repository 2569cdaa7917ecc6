/*
 * Change event for the communication service configuration, carrying its old and new values. The
 * static TopicKey gives the topic without an instance, and the overridden internal key returns the
 * same value to the base.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;

public class CommunicationServiceConfigurationChangedEvent :
    ChangeEventBase<CommunicationServiceConfiguration, ConfigurationTopic>
{
    protected override ConfigurationTopic TopicKeyInternal => TopicKey;
    public static ConfigurationTopic TopicKey =>
        ConfigurationTopic.CommunicationServiceConfigurationUpdated;
}
