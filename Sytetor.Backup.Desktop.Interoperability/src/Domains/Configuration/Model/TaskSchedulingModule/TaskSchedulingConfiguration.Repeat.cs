/*
 * Holds a retry count and retry time for scheduled tasks under the TaskScheduling category. It
 * derives from the non-generic ConfigurationObject and overrides no ApplyInternal, so applying an
 * update uses only the base class behavior.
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
        /// <summary>
        /// A plain int; the code states no unit for it.
        /// </summary>
        public int RetryTime { get; set; }

        public override ConfigurationCategory Category
        {
            get
            {
                return ConfigurationCategory.TaskScheduling;
            }
        }

        public override ConfigurationTopic UpdateEventTopicKey
        {
            get
            {
                return ConfigurationTopic.TaskSchedulingConfigurationUpdated;
            }
        }
    }
}
