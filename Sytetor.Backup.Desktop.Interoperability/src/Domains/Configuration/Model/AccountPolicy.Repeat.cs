/*
 * Holds the account-level policy settings that GlobalConfiguration keeps as one of its parts and
 * routes updates to by Category. ApplyInternal applies an update by overwriting every property
 * with the incoming policy's value and then hands over to the base class. Change detection adds a
 * comparison of the monitored-files settings on top of the base check.
 */
#region

using System;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Cryptography;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using SerializationException = System.Runtime.Serialization.SerializationException;

#endregion

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class AccountPolicy : Base.Configuration.ConfigurationObject<AccountPolicy>, IAccountPolicy
    {
        public long CloudId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }
        public bool IsGlobal { get; set; }
        public AccountPolicyStatus Status { get; set; }
        public bool UserInterfaceProtection { get; set; }

        /// <summary>
        /// UserInterfacePassword and UninstallPassword carry the SecurityCritical attribute. Their
        /// protection flags are copied in the same ApplyInternal pass, so an update replaces a flag
        /// and its password together.
        /// </summary>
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
        public bool AllowDatabaseBackup { get; set; }
        public bool AllowEmailBackup { get; set; }

        public EmailBackupMethod EmailBackupMethod { get; set; }

        public TimeSpan EmailBackupFrequency { get; set; }

        /// <summary>
        /// The bandwidths, the bandwidth schedule, the work schedule and MonitoredFiles are tagged
        /// for JSON serialization, while the remaining properties carry no
        /// SerializationInstructions attribute.
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public Bandwidth DownloadBandwidth { get; set; }

        [SerializationInstructions(SerializationType.Json)]
        public Bandwidth UploadBandwidth { get; set; }

        /// <summary>
        /// ApplyInternal assigns this array by reference, so the policy and the update it came from
        /// share one BandwidthSchedule array, and an edit made through either is seen through the
        /// other.
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public BandwidthScheduleItem[] BandwidthSchedule { get; set; }

        public bool AgentDaemonMode { get; set; }

        [SerializationInstructions(SerializationType.Json)]
        public WorkScheduleItem[] WorkSchedule { get; set; }

        public long OrganizationalSettingsId { get; set; }

        [SerializationInstructions(SerializationType.Json)]
        public MonitoredFilesBackupSettings MonitoredFiles { get; set; }


        /// <summary>
        /// GlobalConfiguration.Apply and HasChanges switch on this value to send an AccountPolicy
        /// update to its AccountPolicy part.
        /// </summary>
        public override ConfigurationCategory Category => ConfigurationCategory.AccountPolicy;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.AccountPolicyUpdated;

        /// <summary>
        /// Returns true when the base comparison reports a change, and only when it does not,
        /// compares MonitoredFiles with the other policy's. If the argument is not an
        /// AccountPolicy, the as-cast yields null and MonitoredFiles.HasChanges receives null.
        /// </summary>
        public override bool HasChanges(Base.Configuration.IConfigurationObject configurationToCheck)
        {
            var newConfiguration = configurationToCheck as AccountPolicy;
            return base.HasChanges(configurationToCheck) || MonitoredFiles.HasChanges(newConfiguration?.MonitoredFiles);
        }

        /// <summary>
        /// Copies each setting from the update onto this instance, then returns whatever the base
        /// ApplyInternal returns, together with its result message. ExtensionFilter is taken over
        /// as the update's own reference rather than a copy.
        /// </summary>
        protected override bool ApplyInternal(AccountPolicy newConfiguration, out string resultMessage)
        {
            CloudId = newConfiguration.CloudId;
            Name = newConfiguration.Name;
            Description = newConfiguration.Description;
            IsDefault = newConfiguration.IsDefault;
            IsGlobal = newConfiguration.IsGlobal;
            Status = newConfiguration.Status;
            UserInterfaceProtection = newConfiguration.UserInterfaceProtection;
            UserInterfacePassword = newConfiguration.UserInterfacePassword;
            UninstallProtection = newConfiguration.UninstallProtection;
            UninstallPassword = newConfiguration.UninstallPassword;
            MonitorableFileMaxSize = newConfiguration.MonitorableFileMaxSize;
            ExtensionFilter = newConfiguration.ExtensionFilter;
            AllowMonitoringCustomization = newConfiguration.AllowMonitoringCustomization;
            AllowArchiving = newConfiguration.AllowArchiving;
            AllowMonitoredFolderAutoArchiving = newConfiguration.AllowMonitoredFolderAutoArchiving;
            AllowPermanentStop = newConfiguration.AllowPermanentStop;
            UsePolicyDefinedBandwidths = newConfiguration.UsePolicyDefinedBandwidths;
            AllowDatabaseBackup = newConfiguration.AllowDatabaseBackup;
            UploadBandwidth = newConfiguration.UploadBandwidth;
            DownloadBandwidth = newConfiguration.DownloadBandwidth;
            BandwidthSchedule = newConfiguration.BandwidthSchedule;
            AllowEmailBackup = newConfiguration.AllowEmailBackup;
            EmailBackupMethod = newConfiguration.EmailBackupMethod;
            EmailBackupFrequency = newConfiguration.EmailBackupFrequency;
            AgentDaemonMode = newConfiguration.AgentDaemonMode;
            // Unlike the other collections, the work schedule is copied into a new array, so later
            // edits to the update's array do not reach this policy. A null WorkSchedule in the
            // update is applied as null.
            WorkSchedule = newConfiguration.WorkSchedule?.ToArray();
            OrganizationalSettingsId = newConfiguration.OrganizationalSettingsId;
            MonitoredFiles = newConfiguration.MonitoredFiles;
            // Runs last so the base logic sees the fully updated policy, and its boolean becomes
            // this method's result.
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
