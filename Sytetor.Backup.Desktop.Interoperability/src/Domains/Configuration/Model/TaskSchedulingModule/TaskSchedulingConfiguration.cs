/*
 * Task scheduling settings holding a retry count and a retry time as ints, bound to the
 * TaskScheduling category and its update topic, with no apply logic of their own.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.TaskSchedulingModule
{
    [Serializable]
    public class TaskSchedulingConfiguration : ConfigurationObject
    {
        public int RetryCount { get; set; }
        public int RetryTime { get; set; }

        public override ConfigurationCategory Category => ConfigurationCategory.TaskScheduling;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.TaskSchedulingConfigurationUpdated;
    }
}
