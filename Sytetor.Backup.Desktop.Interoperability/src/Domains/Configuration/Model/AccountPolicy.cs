/*
 * Represents one account policy as a configuration object filed under the AccountPolicy category
 * and announced through the AccountPolicyUpdated topic. Change detection combines the base class
 * comparison with a separate comparison of the nested MonitoredFiles settings. ApplyInternal
 * copies each property declared here from an incoming policy, then hands over to the base apply
 * and returns its result. Most values are assigned as they are, and WorkSchedule alone is rebuilt
 * into a new array.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class AccountPolicy : ConfigurationObject<AccountPolicy>, IAccountPolicy
    {

        #region Properties
        public long CloudId { get; set; }

        public string? Name { get; set; }

        public string? Description { get; set; }

        public bool IsDefault { get; set; }

        public bool IsGlobal { get; set; }

        public AccountPolicyStatus Status { get; set; }

        public bool UserInterfaceProtection { get; set; }


        [SecurityCritical]
        public string UserInterfacePassword { get; set; }

        public bool UninstallProtection { get; set; }

        [SecurityCritical]
        public string UninstallPassword { get; set; }

        public long MonitorableFileMaxSize { get; set; }

        public IExtensionFilter ExtensionFilter { get; set; }

        public bool AllowMonitoringCustomization { get; set; }

        public bool AllowArchiving { get; set; }

        public bool AllowMonitoredFolderAutoArchiving { get; set; }

        public bool AllowPermanentStop { get; set; }

        public bool UsePolicyDefinedBandwidths { get; set; }


        #region Database Bkp

        public bool AllowDatabaseBackup { get; set; }

        #endregion

        #region Email Bkp

        public bool AllowEmailBackup { get; set; }

        public EmailBackupMethod EmailBackupMethod { get; set; }

        public TimeSpan EmailBackupFrequency { get; set; }

        #endregion

        #region Policy Bandwith

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public Application.Model.Bandwidth DownloadBandwidth { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public Application.Model.Bandwidth UploadBandwidth { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public Application.Model.BandwidthScheduleItem[] BandwidthSchedule { get; set; }

        #endregion

        #region Policy Customization

        public bool AgentDaemonMode { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public Application.Model.WorkScheduleItem[] WorkSchedule { get; set; }

        #endregion

        public long OrganizationalSettingsId { get; set; }

        /// <summary>
        /// Nested settings object that HasChanges compares on its own and that ApplyInternal takes
        /// over by reference from the incoming policy.
        /// </summary>
        [SerializationInstructions(Extensions.SerializationType.Json)]
        public MonitoredFilesBackupSettings MonitoredFiles { get; set; }

        #endregion



        #region ConfigurationObject

        public override ConfigurationCategory Category => ConfigurationCategory.AccountPolicy;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.AccountPolicyUpdated;

        /// <summary>
        /// Reports a change when the base comparison does, or else when MonitoredFiles reports a
        /// difference against the other policy's MonitoredFiles; because || short-circuits, the
        /// second check runs only if the first returns false.
        /// </summary>
        public override bool HasChanges(IConfigurationObject configurationToCheck)
        {
            // An argument that is not an AccountPolicy yields null here instead of an exception,
            // so MonitoredFiles.HasChanges then receives null.
            var other_policy = configurationToCheck as AccountPolicy;

            return base.HasChanges(configurationToCheck) ||
                this.MonitoredFiles.HasChanges(other_policy?.MonitoredFiles)
                ;
        }

        /// <summary>
        /// Assigns each property from newConfiguration to this instance, and the base call runs
        /// only after all of them are set; the bool result and resultMessage come solely from the
        /// base.
        /// </summary>
        protected override bool ApplyInternal(AccountPolicy newConfiguration, out string? resultMessage)
        {
            this.CloudId = newConfiguration.CloudId;

            this.Name = newConfiguration.Name;

            this.Description = newConfiguration.Description;

            this.IsDefault = newConfiguration.IsDefault;

            this.IsGlobal = newConfiguration.IsGlobal;

            this.Status = newConfiguration.Status;

            this.UserInterfaceProtection = newConfiguration.UserInterfaceProtection;

            // Each password is copied independently of its protection flag, so an incoming policy
            // with the flag off still replaces the stored password, even with null.
            this.UserInterfacePassword = newConfiguration.UserInterfacePassword;

            this.UninstallProtection = newConfiguration.UninstallProtection;

            this.UninstallPassword = newConfiguration.UninstallPassword;

            this.MonitorableFileMaxSize = newConfiguration.MonitorableFileMaxSize;

            this.ExtensionFilter = newConfiguration.ExtensionFilter;

            this.AllowMonitoringCustomization = newConfiguration.AllowMonitoringCustomization;

            this.AllowArchiving = newConfiguration.AllowArchiving;

            this.AllowMonitoredFolderAutoArchiving = newConfiguration.AllowMonitoredFolderAutoArchiving;

            this.AllowPermanentStop = newConfiguration.AllowPermanentStop;

            this.UsePolicyDefinedBandwidths = newConfiguration.UsePolicyDefinedBandwidths;

            this.AllowDatabaseBackup = newConfiguration.AllowDatabaseBackup;

            this.UploadBandwidth = newConfiguration.UploadBandwidth;

            this.DownloadBandwidth = newConfiguration.DownloadBandwidth;

            // The incoming BandwidthSchedule array is assigned itself, not copied, so both
            // policies share the same array and later edits to its items show up in both.
            this.BandwidthSchedule = newConfiguration.BandwidthSchedule;

            this.AllowEmailBackup = newConfiguration.AllowEmailBackup;

            this.EmailBackupMethod = newConfiguration.EmailBackupMethod;

            this.EmailBackupFrequency = newConfiguration.EmailBackupFrequency;

            this.AgentDaemonMode = newConfiguration.AgentDaemonMode;

            // Unlike BandwidthSchedule, WorkSchedule is spread into a fresh array, and a null
            // incoming schedule becomes an empty one; for example, a null schedule leaves
            // WorkSchedule with length 0 rather than null.
            this.WorkSchedule = [.. newConfiguration.WorkSchedule ?? []];

            this.OrganizationalSettingsId = newConfiguration.OrganizationalSettingsId;

            this.MonitoredFiles = newConfiguration.MonitoredFiles;

            // Runs last so that every property above is already assigned; its return value and
            // resultMessage pass straight to the caller.
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
        #endregion
    }
}
