/*
 * Describes the policy a desktop client runs under: language, bandwidth limits with units, version
 * strings, licence details, and two parallel sets of backup-mode settings, one prefixed
 * Organizational and one for the client. Each enum property here has a read-only companion that
 * returns the enum's ToString name, so serialized output carries both the value and its text.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class ClientPolicyDto
    {
        public string LanguageCode { get; set; }
        public bool AllowBandwithCustomization { get; set; }

        /// <summary>
        /// Each limit is read together with its unit property; the number alone has no fixed scale.
        /// </summary>
        public ulong UploadSpeedLimit { get; set; }
        public BandwidthUnit UploadSpeedLimitUnit { get; set; }
        public ulong DownloadSpeedLimit { get; set; }
        public BandwidthUnit DownloadSpeedLimitUnit { get; set; }
        public bool ShellExtensionsEnabled { get; set; }
        public string OrganizationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string LatestApplicationVersion { get; set; }
        public string PolicyName { get; set; }
        public FilterMode BackupMethod { get; set; }
        /// <summary>
        /// Recomputed on every read; a numeric value with no named enum member comes back as its
        /// digits, for example 7 gives "7".
        /// </summary>
        public string BackupMethodName => BackupMethod.ToString();
        public string[] BackupMethodFileTypes { get; set; }
        public LicenseInformationDto LicenseInformation { get; set; }
        public MonitoredFilesBackupMode OrganizationalBackupMode { get; set; }
        public string OrganizationalBackupModeName => OrganizationalBackupMode.ToString();
        /// <summary>
        /// The Organizational settings mirror the client-level BackupMode, BackupPeriod,
        /// BackupSchedule, BackupScheduleDays and BackupInstantExtensions below.
        /// </summary>
        public TimeSpan OrganizationalBackupPeriod { get; set; }
        public TimeSpan[] OrganizationalBackupSchedule { get; set; }
        public DayOfWeek[] OrganizationalBackupScheduleDays { get; set; }
        public string[] OrganizationalBackupInstantExtensions { get; set; }
        public MonitoredFilesBackupMode BackupMode { get; set; }
        public string BackupModeName => BackupMode.ToString();
        public TimeSpan BackupPeriod { get; set; }
        public TimeSpan[] BackupSchedule { get; set; }
        public DayOfWeek[] BackupScheduleDays { get; set; }
        public string[] BackupInstantExtensions { get; set; }
        /// <summary>
        /// The class only carries this flag; it does not choose between the organizational and
        /// client settings itself.
        /// </summary>
        public bool OverrideOrganizationSettings { get; set; }
    }
}
