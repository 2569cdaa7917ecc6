/*
 * Concrete monitored-files backup settings stored as configuration under the AccountPolicy
 * category, implementing IMonitoredFilesBackupSettings with settable properties and adding
 * OrganizationId. It overrides change detection to compare the backup fields and routes ToString
 * to the interface's ToStringA.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    public class MonitoredFilesBackupSettings : ConfigurationObject<MonitoredFilesBackupSettings>,
        IMonitoredFilesBackupSettings
    {
        public long? Id { get; set; }
        
        public long OrganizationId { get; set; }

        public override ConfigurationCategory Category => ConfigurationCategory.AccountPolicy;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.AccountPolicyUpdated;

        public MonitoredFilesBackupMode BackupMode { get; set; }

        public TimeSpan BackupPeriod { get; set; }

        public TimeSpan[] BackupSchedule { get; set; }

        public DayOfWeek[] BackupScheduleDays { get; set; }

        public int? BackupScheduleTimezone { get; set; }

        public ExtensionFilter InstantBackupExtensionsFilter { get; set; }

        public bool IsDefault { get; set; }
        
        /// <summary>
        /// Returns true when the base check reports a change or any compared field differs.
        /// </summary>
        public override bool HasChanges(IConfigurationObject configurationToCheck)
        {
            var configObject = configurationToCheck as MonitoredFilesBackupSettings;

            // Ids, organization, mode, period and timezone are compared directly, and the two
            // arrays through NullOrSequenceEqual. For the extension filter, two present filters
            // compare their Value sequences, exactly one present counts as a change, and both null
            // counts as unchanged.
            return base.HasChanges(configurationToCheck) || Id != configObject?.Id ||
                   OrganizationId != configObject.OrganizationId ||
                   BackupMode != configObject.BackupMode || BackupPeriod != configObject.BackupPeriod ||
                   !BackupSchedule.NullOrSequenceEqual(configObject.BackupSchedule) ||
                   !BackupScheduleDays.NullOrSequenceEqual(configObject.BackupScheduleDays) ||
                   BackupScheduleTimezone != configObject.BackupScheduleTimezone ||
                   (InstantBackupExtensionsFilter != null &&
                    configObject.InstantBackupExtensionsFilter != null &&
                    !InstantBackupExtensionsFilter.Value.NullOrSequenceEqual(configObject
                        .InstantBackupExtensionsFilter.Value)) ||
                   (InstantBackupExtensionsFilter == null &&
                    configObject.InstantBackupExtensionsFilter != null) ||
                   (InstantBackupExtensionsFilter != null &&
                    configObject.InstantBackupExtensionsFilter == null);
        }

        public override string ToString()
        {
            // The cast is needed because ToStringA is a default interface member and is not
            // reachable through the class type.
            return ((IMonitoredFilesBackupSettings)this).ToStringA();
        }
    }
}
