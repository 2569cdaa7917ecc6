/*
 * Holds the agent and installation feature sets as a configuration object under the FeatureList
 * category, announced through the FeatureListUpdated topic. ApplyInternal replaces both sets with
 * materialized copies from the incoming list and returns the base apply's result.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class FeatureList : ConfigurationObject<FeatureList>, IFeatureList
    {
        #region Properties
        [SerializationInstructions(Extensions.SerializationType.Json)]
        public IEnumerable<ServiceFeature> AgentFeatures { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public IEnumerable<InstallationFeature> InstallationFeatures { get; set; }

        #endregion


        #region ConfigurationObject
        public override ConfigurationCategory Category => ConfigurationCategory.FeatureList;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.FeatureListUpdated;

        protected override bool ApplyInternal(FeatureList newConfiguration, out string? resultMessage)
        {
            // ToList snapshots the incoming sequence into a new list, and a null sequence becomes
            // an empty list, so after an apply neither property is null.
            this.AgentFeatures = newConfiguration.AgentFeatures?.ToList() ?? [];

            this.InstallationFeatures = newConfiguration.InstallationFeatures?.ToList() ?? [];

            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
        #endregion
    }
}
