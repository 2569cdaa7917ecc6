/*
 * Holds the list of folders a policy covers. The list is tagged for JSON handling through
 * SerializationInstructions. ApplyInternal replaces the list with a materialized copy of the
 * incoming one and then returns the base class's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class PolicyFolders : ConfigurationObject<PolicyFolders>, IPolicyFolders
    {
        [SerializationInstructions(SerializationType.Json)]
        public IEnumerable<Folder> List { get; set; }

        public override ConfigurationCategory Category
        {
            get
            {
                return ConfigurationCategory.PolicyFolders;
            }
        }


        public override ConfigurationTopic UpdateEventTopicKey
        {
            get
            {
                return ConfigurationTopic.PolicyFoldersUpdated;
            }
        }

        protected override bool ApplyInternal(PolicyFolders newConfiguration, out string resultMessage)
        {
            // ToList enumerates the incoming sequence once into a new list, so a lazy or
            // later-changed source cannot alter this object. The Folder items themselves are still
            // shared. A null List throws ArgumentNullException.
            this.List = newConfiguration.List.ToList();
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
