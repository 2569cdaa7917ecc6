/*
 * Carries one account policy's settings: identity, default and global flags, status, password
 * protection, monitoring and archiving permissions, database and email backup options, and
 * bandwidth and work schedules. All members are settable properties with no behaviour of their
 * own.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using System;

namespace Sytetor.Backup.Desktop.APIService.Models.Application
{
    public class AccountPolicyDto
    {
        public long CloudId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }
        public bool IsGlobal { get; set; }
        public AccountPolicyStatus Status { get; set; }
        public bool EnablePasswordProtection { get; set; }
        /// <summary>
        /// The class stores whatever string the producer assigns here and applies no transformation
        /// to it.
        /// </summary>
        public string ProtectionPassword { get; set; }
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
        /// Bandwidth values and the schedule arrays are reference types and stay null until
        /// assigned.
        /// </summary>
        public Bandwidth DownloadBandwidth { get; set; }
        public Bandwidth UploadBandwidth { get; set; }
        public BandwidthScheduleItem[] BandwidthSchedule { get; set; }
        public bool AgentDaemonMode { get; set; }
        /// <summary>
        /// Like BandwidthSchedule, this array is null when unset, so consumers must check it before
        /// iterating.
        /// </summary>
        public WorkScheduleItem[] WorkSchedule { get; set; }
    }
}
