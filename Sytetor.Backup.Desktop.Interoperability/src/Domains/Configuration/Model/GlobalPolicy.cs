/*
 * Holds app-wide settings: email file extensions, an initialization retry count, two status
 * refresh intervals and a workspace path. ApplyInternal normalizes the extension list, copies the
 * rest unchanged, and returns the base class's result.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using System;
using System.Linq;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{

    [Serializable]
    public class GlobalPolicy : ConfigurationObject<GlobalPolicy>, IGlobalPolicy
    {

        public string[] EmailFileExtensions { get; set; }

        public int OnInitializationErrorRetryCount { get; set; }


        public TimeSpan ApplicationStatusRefreshInterval { get; set; }

        public TimeSpan ApplicationStatusDeepRefreshInterval { get; set; }

        public string WorkspacePath { get; set; }

        public override ConfigurationCategory Category
        {
            get
            {
                return ConfigurationCategory.GlobalPolicy;
            }
        }

        public override ConfigurationTopic UpdateEventTopicKey
        {
            get
            {
                return ConfigurationTopic.GlobalPolicyUpdated;
            }
        }

        protected override bool ApplyInternal(GlobalPolicy newConfiguration, out string resultMessage)
        {
            // Each entry loses spaces, semicolons, dots and asterisks at both ends, is lowercased,
            // and gets one leading dot: "*.PST;" becomes ".pst", " .Msg " becomes ".msg", and
            // "tar.gz" keeps its inner dot as ".tar.gz". An entry of only such characters, such as
            // "*", becomes ".". A new array is built, so later edits to the source array do not
            // reach this one. A null list or null entry throws.
            this.EmailFileExtensions = newConfiguration.EmailFileExtensions.Select(extension => "." + extension.Trim(new char[] { ' ', ';', '.', '*' }).ToLowerInvariant()).ToArray();
            this.OnInitializationErrorRetryCount = newConfiguration.OnInitializationErrorRetryCount;
            this.ApplicationStatusRefreshInterval = newConfiguration.ApplicationStatusRefreshInterval;
            this.ApplicationStatusDeepRefreshInterval = newConfiguration.ApplicationStatusDeepRefreshInterval;
            this.WorkspacePath = newConfiguration.WorkspacePath;
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
