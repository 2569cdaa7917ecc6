/*
 * Change event for the task scheduling configuration, with its old and new values. TopicKey
 * exposes the topic statically, and the internal override passes the same topic to the base class.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.TaskSchedulingModule;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;

public class TaskSchedulingConfigurationChangedEvent :
    ChangeEventBase<TaskSchedulingConfiguration, ConfigurationTopic>
{
    protected override ConfigurationTopic TopicKeyInternal => TopicKey;

    public static ConfigurationTopic TopicKey =>
        ConfigurationTopic.TaskSchedulingConfigurationUpdated;
}
