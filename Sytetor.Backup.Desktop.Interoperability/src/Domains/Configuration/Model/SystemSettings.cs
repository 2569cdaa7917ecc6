/*
 * Holds system settings with snake_case property names: per-OS limits, quota and storage
 * thresholds, a version string, a log level, time spans for alerts, heartbeat and pause, and
 * version-count and file-length caps. ApplyInternal copies all twelve values onto this instance
 * and returns the base class's result.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{

    [Serializable]
    public class SystemSettings : ConfigurationObject<SystemSettings>, ISystemSettings
    {

        public int macos_limit { get; set; }

        public int linux_limit { get; set; }

        public int windows_limit { get; set; }

        public long remaining_quota_limit_for_notification { get; set; }

        public string installation_version { get; set; }

        /// <summary>
        /// This is the Microsoft.Extensions.Logging LogLevel enum, so its values range from Trace
        /// to None.
        /// </summary>
        public LogLevel log_level { get; set; }

        public TimeSpan alert_stand_by_time_after_connection_error { get; set; }

        public long storage_exceed_limit { get; set; }

        public TimeSpan heart_beat_period { get; set; }

        public int max_version_count { get; set; }

        public long max_file_length { get; set; }

        /// <summary>
        /// Stored as a TimeSpan, not as a number.
        /// </summary>
        public TimeSpan pause_days { get; set; }


        public override ConfigurationCategory Category
        {
            get
            {
                return ConfigurationCategory.SystemSettings;
            }
        }

        public override ConfigurationTopic UpdateEventTopicKey
        {
            get
            {
                return ConfigurationTopic.SystemSettingsUpdated;
            }
        }

        /// <summary>
        /// Every value is copied without range checks, so zero or negative limits and periods pass
        /// through unchanged.
        /// </summary>
        protected override bool ApplyInternal(SystemSettings newConfiguration, out string resultMessage)
        {
            this.macos_limit = newConfiguration.macos_limit;
            this.linux_limit = newConfiguration.linux_limit;
            this.windows_limit = newConfiguration.windows_limit;
            this.remaining_quota_limit_for_notification = newConfiguration.remaining_quota_limit_for_notification;
            this.installation_version = newConfiguration.installation_version;
            this.log_level = newConfiguration.log_level;
            this.alert_stand_by_time_after_connection_error = newConfiguration.alert_stand_by_time_after_connection_error;
            this.storage_exceed_limit = newConfiguration.storage_exceed_limit;
            this.heart_beat_period = newConfiguration.heart_beat_period;
            this.max_version_count = newConfiguration.max_version_count;
            this.max_file_length = newConfiguration.max_file_length;
            this.pause_days = newConfiguration.pause_days;
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }

    }
}
