#region

using System;
using System.Linq;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Files;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Attribute;
using Sytetor.Backup.Desktop.Interoperability.Domains.Security.Cryptography;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

#endregion

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    /// <summary>
    /// Per-client policy. It also serves as monitored-files backup settings through explicit
    /// interface members, mapping its prefixed properties onto the shorter interface names.
    /// </summary>
    [Serializable]
    public class ClientPolicy : ConfigurationObject<ClientPolicy>, IClientPolicy, IMonitoredFilesBackupSettings
    {
        /// <summary>
        /// Application language
        /// </summary>
        public string LanguageCode { get; set; }

        /// <summary>
        /// Download bandwidth
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public Bandwidth DownloadBandwidth { get; set; }

        /// <summary>
        /// Upload bandwidth
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public Bandwidth UploadBandwidth { get; set; }

        /// <summary>
        /// Whether if the user may intervene on email file backup
        /// </summary>
        public bool AllowEmailBackupIntervention { get; set; }

        /// <summary>
        /// Sql data backup snapshot path on local
        /// </summary>
        public string SqlBackupDirectoryPath { get; set; }

        /// <summary>
        /// Id of the active installation in database
        /// </summary>
        public long ActiveInstallationId { get; set; }

        /// <summary>
        /// Minimum available free space on local for database backup
        /// </summary>
        public long MinFreeSpaceForDatabaseBackup { get; set; }

        /// <summary>
        /// Last Username change date
        /// </summary>
        public DateTime UsernameChangeDate { get; set; }

        public bool ShellExtensionsEnabled { get; set; }

        /// <summary>
        /// True if user denied or did not select an anwser for another installation detection warning
        /// </summary>
        public bool AnotherInstallationDetected { get; set; } = false;

        /// <summary>
        /// How and when App must automatically backup monitored files.
        /// </summary>
        public MonitoredFilesBackupMode MonitoredFilesBackupMode { get; set; }

        /// <summary>
        /// Frequency of scheduled backup in ticks
        /// </summary>
        public TimeSpan MonitoredFilesBackupPeriod { get; set; }

        /// <summary>
        /// Time element of scheduled backup
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public TimeSpan[] MonitoredFilesBackupSchedule { get; set; }

        /// <summary>
        /// Day elements of scheduled backup
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public DayOfWeek[] MonitoredFilesBackupScheduleDays { get; set; }

        /// <summary>
        /// Extensions that will be included while instantly backing up monitored files
        /// </summary>
        [SerializationInstructions(SerializationType.Json)]
        public IExtensionFilter MonitoredFilesInstantBackupExtensionsFilter { get; set; }

        /// <summary>
        /// Forces user to use his/her local settings for monitored files backup mode
        /// </summary>
        public bool OverrideOrganizationalBackupModeSettings { get; set; }

        public override ConfigurationCategory Category => ConfigurationCategory.ClientPolicy;

        public override ConfigurationTopic UpdateEventTopicKey => ConfigurationTopic.ClientPolicyUpdated;

        protected override bool ApplyInternal(ClientPolicy newConfiguration, out string resultMessage)
        {
            LanguageCode = newConfiguration.LanguageCode;
            DownloadBandwidth = newConfiguration.DownloadBandwidth;
            UploadBandwidth = newConfiguration.UploadBandwidth;
            AllowEmailBackupIntervention = newConfiguration.AllowEmailBackupIntervention;
            // MinFreeSpaceForDatabaseBackup is copied by this method, so an update replaces the
            // current value.
            MinFreeSpaceForDatabaseBackup = newConfiguration.MinFreeSpaceForDatabaseBackup;
            SqlBackupDirectoryPath = newConfiguration.SqlBackupDirectoryPath;
            ActiveInstallationId = newConfiguration.ActiveInstallationId;
            UsernameChangeDate = newConfiguration.UsernameChangeDate;
            ShellExtensionsEnabled = newConfiguration.ShellExtensionsEnabled;
            AnotherInstallationDetected = newConfiguration.AnotherInstallationDetected;
            MonitoredFilesBackupMode = newConfiguration.MonitoredFilesBackupMode;
            MonitoredFilesBackupPeriod = newConfiguration.MonitoredFilesBackupPeriod;
            // Both schedule arrays are copied so the update's arrays are not shared; a null array
            // stays null rather than becoming empty.
            MonitoredFilesBackupSchedule = newConfiguration.MonitoredFilesBackupSchedule?.ToArray();
            MonitoredFilesBackupScheduleDays = newConfiguration.MonitoredFilesBackupScheduleDays?.ToArray();
            MonitoredFilesInstantBackupExtensionsFilter = newConfiguration.MonitoredFilesInstantBackupExtensionsFilter;
            OverrideOrganizationalBackupModeSettings = newConfiguration.OverrideOrganizationalBackupModeSettings;
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }

        /// <summary>
        /// Client settings have no stored id, so the settings view always reports null.
        /// </summary>
        public long? Id => null;
        MonitoredFilesBackupMode IMonitoredFilesBackupSettings.BackupMode => MonitoredFilesBackupMode;
        TimeSpan IMonitoredFilesBackupSettings.BackupPeriod => MonitoredFilesBackupPeriod;
        TimeSpan[] IMonitoredFilesBackupSettings.BackupSchedule => MonitoredFilesBackupSchedule;
        DayOfWeek[] IMonitoredFilesBackupSettings.BackupScheduleDays => MonitoredFilesBackupScheduleDays;
        /// <summary>
        /// No timezone is kept for the client schedule; the settings view always reports null.
        /// </summary>
        int? IMonitoredFilesBackupSettings.BackupScheduleTimezone => null;

        /// <summary>
        /// Only a concrete ExtensionFilter passes through; any other IExtensionFilter
        /// implementation appears as null in the settings view.
        /// </summary>
        ExtensionFilter IMonitoredFilesBackupSettings.InstantBackupExtensionsFilter =>
            MonitoredFilesInstantBackupExtensionsFilter as ExtensionFilter;

        /// <summary>
        /// Client-level settings are never reported as the default set.
        /// </summary>
        bool IMonitoredFilesBackupSettings.IsDefault => false;
    }
}
