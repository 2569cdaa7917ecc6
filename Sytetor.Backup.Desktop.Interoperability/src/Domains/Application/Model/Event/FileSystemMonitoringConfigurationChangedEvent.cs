/*
 * Change event for the file system monitoring configuration, holding the values before and after.
 * Its topic is reachable statically through TopicKey, which the base also receives through the
 * internal override.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;

public class FileSystemMonitoringConfigurationChangedEvent :
    ChangeEventBase<FileSystemMonitoringConfiguration, ConfigurationTopic>
{
    protected override ConfigurationTopic TopicKeyInternal => TopicKey;
    public static ConfigurationTopic TopicKey =>
        ConfigurationTopic.FileSystemMonitoringConfigurationUpdated;
}
