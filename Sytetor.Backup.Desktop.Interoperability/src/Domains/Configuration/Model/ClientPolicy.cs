/*
 * Holds client-side settings as a configuration object under the ClientPolicy category, announced
 * through the ClientPolicyUpdated topic. It also exposes its monitored-files backup values through
 * IMonitoredFilesBackupSettings, using explicit interface members that forward to the
 * MonitoredFiles* properties. ApplyInternal copies each property declared here from an incoming
 * policy and then returns the base apply's result. The exceptions are the language code and SQL
 * backup path, which keep their current value when ToNullIfEmpty gives null, and the installation
 * id, which keeps its current value when the incoming one is zero.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Linq;
using static System.String;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    [Serializable]
    public class ClientPolicy : ConfigurationObject<ClientPolicy>, IClientPolicy, IMonitoredFilesBackupSettings
    {
        #region Properties
        public string LanguageCode { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public Bandwidth DownloadBandwidth { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public Bandwidth UploadBandwidth { get; set; }

        public bool AllowEmailBackupIntervention { get; set; }

        public string SqlBackupDirectoryPath { get; set; }

        public long ActiveInstallationId { get; set; }

        public long MinFreeSpaceForDatabaseBackup { get; set; }

        public DateTime UsernameChangeDate { get; set; }

        public bool ShellExtensionsEnabled { get; set; }

        public bool AnotherInstallationDetected { get; set; }

        public MonitoredFilesBackupMode MonitoredFilesBackupMode { get; set; }

        public TimeSpan MonitoredFilesBackupPeriod { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public TimeSpan[] MonitoredFilesBackupSchedule { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public DayOfWeek[] MonitoredFilesBackupScheduleDays { get; set; }

        [SerializationInstructions(Extensions.SerializationType.Json)]
        public IExtensionFilter MonitoredFilesInstantBackupExtensionsFilter { get; set; }

        public bool OverrideOrganizationalBackupModeSettings { get; set; }

        #endregion

        #region IMonitoredFilesBackupSettings - ConfigurationObject 

        /// <summary>
        /// This type has no Id of its own, so the getter always returns null.
        /// </summary>
        public long? Id => default(long?);

        MonitoredFilesBackupMode IMonitoredFilesBackupSettings.BackupMode => this.MonitoredFilesBackupMode;

        TimeSpan IMonitoredFilesBackupSettings.BackupPeriod => this.MonitoredFilesBackupPeriod;

        TimeSpan[] IMonitoredFilesBackupSettings.BackupSchedule => this.MonitoredFilesBackupSchedule;

        DayOfWeek[] IMonitoredFilesBackupSettings.BackupScheduleDays => this.MonitoredFilesBackupScheduleDays;

        /// <summary>
        /// No timezone is stored for the schedule, so this always reports null.
        /// </summary>
        int? IMonitoredFilesBackupSettings.BackupScheduleTimezone => default(int?);

        /// <summary>
        /// The as cast yields null when the filter is null or is an IExtensionFilter implementation
        /// other than ExtensionFilter.
        /// </summary>
        ExtensionFilter IMonitoredFilesBackupSettings.InstantBackupExtensionsFilter => this.MonitoredFilesInstantBackupExtensionsFilter as ExtensionFilter;

        /// <summary>
        /// Always false, so these settings are never presented as the default set.
        /// </summary>
        bool IMonitoredFilesBackupSettings.IsDefault => false;

        public override ConfigurationCategory Category => ConfigurationCategory.ClientPolicy;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.ClientPolicyUpdated;

        protected override bool ApplyInternal(ClientPolicy newConfiguration, out string? resultMessage)
        {
            // When ToNullIfEmpty gives null, ?? keeps the current LanguageCode, so an incoming
            // policy cannot clear it through this path.
            this.LanguageCode = newConfiguration.LanguageCode.ToNullIfEmpty() ?? this.LanguageCode;

            this.DownloadBandwidth = newConfiguration.DownloadBandwidth;

            this.UploadBandwidth = newConfiguration.UploadBandwidth;

            this.AllowEmailBackupIntervention = newConfiguration.AllowEmailBackupIntervention;

            this.SqlBackupDirectoryPath = newConfiguration.SqlBackupDirectoryPath.ToNullIfEmpty() ?? this.SqlBackupDirectoryPath;

            // Zero means no installation id was supplied: an incoming 0 with a current 42 keeps
            // 42, while an incoming 7 sets 7, so the id can never be reset to 0 here.
            this.ActiveInstallationId = newConfiguration.ActiveInstallationId == 0 ? this.ActiveInstallationId : newConfiguration.ActiveInstallationId;

            // Plain values such as this are copied unconditionally, so an incoming 0 or false does
            // overwrite the current value.
            this.MinFreeSpaceForDatabaseBackup = newConfiguration.MinFreeSpaceForDatabaseBackup;

            this.UsernameChangeDate = newConfiguration.UsernameChangeDate;

            this.ShellExtensionsEnabled = newConfiguration.ShellExtensionsEnabled;

            this.AnotherInstallationDetected = newConfiguration.AnotherInstallationDetected;

            this.MonitoredFilesBackupMode = newConfiguration.MonitoredFilesBackupMode;

            this.MonitoredFilesBackupPeriod = newConfiguration.MonitoredFilesBackupPeriod;

            // ToArray gives this policy its own copy of the schedule, while ?. leaves a null
            // incoming schedule as null rather than turning it into an empty array.
            this.MonitoredFilesBackupSchedule = newConfiguration.MonitoredFilesBackupSchedule?.ToArray();

            this.MonitoredFilesBackupScheduleDays = newConfiguration.MonitoredFilesBackupScheduleDays?.ToArray();

            // The filter object is assigned by reference and shared with the incoming policy.
            this.MonitoredFilesInstantBackupExtensionsFilter = newConfiguration.MonitoredFilesInstantBackupExtensionsFilter;

            this.OverrideOrganizationalBackupModeSettings = newConfiguration.OverrideOrganizationalBackupModeSettings;

            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
        #endregion
    }
}
