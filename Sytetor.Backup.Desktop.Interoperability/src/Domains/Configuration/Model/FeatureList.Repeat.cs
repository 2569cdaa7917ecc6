/*
 * Holds the agent and installation feature lists as a configuration part that GlobalConfiguration
 * routes by the FeatureList category. ApplyInternal replaces both lists with copies of the
 * update's sequences and then defers to the base class.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

#endregion

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class FeatureList : ConfigurationObject<FeatureList>, IFeatureList
    {
        [SerializationInstructions(SerializationType.Json)]
        public IEnumerable<ServiceFeature> AgentFeatures { get; set; }

        [SerializationInstructions(SerializationType.Json)]
        public IEnumerable<InstallationFeature> InstallationFeatures { get; set; }

        public override ConfigurationCategory Category => ConfigurationCategory.FeatureList;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.FeatureListUpdated;

        protected override bool ApplyInternal(FeatureList newConfiguration, out string resultMessage)
        {
            // ToList materializes each sequence into a new list, so a lazy query is evaluated once
            // here and later changes to the update's collections do not reach this object. A null
            // sequence makes ToList throw ArgumentNullException.
            AgentFeatures = newConfiguration.AgentFeatures.ToList();
            InstallationFeatures = newConfiguration.InstallationFeatures.ToList();
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
