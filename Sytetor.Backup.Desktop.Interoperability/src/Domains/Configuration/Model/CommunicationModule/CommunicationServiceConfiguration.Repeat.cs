/*
 * Holds a base address and one URI string per backend service area, and applies a new set of
 * addresses by copying every field onto the current instance. ApplyInternal overwrites all
 * twenty-one address properties from the incoming object and then calls the base
 * ConfigurationObject, whose boolean and message become the result. Category and
 * UpdateEventTopicKey tie every instance to the Communication category and its update topic.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule
{
    [Serializable]
    public class CommunicationServiceConfiguration : ConfigurationObject<CommunicationServiceConfiguration>
    {
        public string BaseAddress { get; set; }
        public string AuthenticationServiceUri { get; set; }
        public string ArchiveApiServiceUri { get; set; }
        public string FileApiServiceUri { get; set; }
        public string FileCategoryApiServiceUri { get; set; }
        public string FileExtensionApiServiceUri { get; set; }
        public string FolderApiServiceUri { get; set; }
        public string HeartbeatApiServiceUri { get; set; }
        public string InstallationApiServiceUri { get; set; }
        public string PolicyApiServiceUri { get; set; }
        public string PstFileApiServiceUri { get; set; }
        public string RansomWareApiServiceUri { get; set; }
        public string ShareApiServiceUri { get; set; }
        public string OrganizationApiServiceUri { get; set; }
        public string SqlFileApiServiceUri { get; set; }
        public string SqlScheduleApiServiceUri { get; set; }
        public string SystemSettingsApiServiceUri { get; set; }
        public string CommonProbeApiServiceUri { get; set; }
        public string VersionApiServiceUri { get; set; }
        public string UsersApiServiceUri { get; set; }
        public string LicenseApiServiceUri { get; set; }

        /// <summary>
        /// Both overrides are constant for the type, so every instance reports the same category
        /// and topic whatever its addresses are.
        /// </summary>
        public override ConfigurationCategory Category=>ConfigurationCategory.Communication;
        public override ConfigurationTopic UpdateEventTopicKey=>ConfigurationTopic.CommunicationServiceConfigurationUpdated;

        /// <summary>
        /// Updates happen field by field on this instance rather than by swapping objects, so code
        /// that holds this object sees the new addresses in place. A null newConfiguration throws
        /// NullReferenceException at the first read.
        /// </summary>
        protected override bool ApplyInternal(CommunicationServiceConfiguration newConfiguration, out string resultMessage)
        {
            // None of these assignments reads another, so their order does not matter. A new
            // address property needs its own line here, or an apply keeps its old value.
            BaseAddress = newConfiguration.BaseAddress;
            AuthenticationServiceUri = newConfiguration.AuthenticationServiceUri;
            ArchiveApiServiceUri = newConfiguration.ArchiveApiServiceUri;
            FileApiServiceUri = newConfiguration.FileApiServiceUri;
            FileCategoryApiServiceUri = newConfiguration.FileCategoryApiServiceUri;
            FileExtensionApiServiceUri = newConfiguration.FileExtensionApiServiceUri;
            FolderApiServiceUri = newConfiguration.FolderApiServiceUri;
            HeartbeatApiServiceUri = newConfiguration.HeartbeatApiServiceUri;
            InstallationApiServiceUri = newConfiguration.InstallationApiServiceUri;
            PolicyApiServiceUri = newConfiguration.PolicyApiServiceUri;
            PstFileApiServiceUri = newConfiguration.PstFileApiServiceUri;
            RansomWareApiServiceUri = newConfiguration.RansomWareApiServiceUri;
            ShareApiServiceUri = newConfiguration.ShareApiServiceUri;
            OrganizationApiServiceUri = newConfiguration.OrganizationApiServiceUri;
            SqlFileApiServiceUri = newConfiguration.SqlFileApiServiceUri;
            SqlScheduleApiServiceUri = newConfiguration.SqlScheduleApiServiceUri;
            SystemSettingsApiServiceUri = newConfiguration.SystemSettingsApiServiceUri;
            CommonProbeApiServiceUri = newConfiguration.CommonProbeApiServiceUri;
            VersionApiServiceUri = newConfiguration.VersionApiServiceUri;
            UsersApiServiceUri = newConfiguration.UsersApiServiceUri;
            LicenseApiServiceUri = newConfiguration.LicenseApiServiceUri;
            // Runs only after every field is copied, so the base call works on the updated state.
            // Its return value and message are passed back unchanged.
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
