/*
 * Declares the system-wide settings contract: per-platform limits, quota and storage thresholds,
 * log level, timing periods, and caps on version count and file length, all readable and writable.
 */
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model
{
    /// <summary>
    /// The base interface is closed over the concrete SystemSettings class, which ties implementers
    /// to that one type.
    /// </summary>
    public interface ISystemSettings
        : IConfigurationObject<SystemSettings>
    {
        int macos_limit { get; set; }

        int linux_limit { get; set; }

        int windows_limit { get; set; }

        long remaining_quota_limit_for_notification { get; set; }

        string installation_version { get; set; }

        LogLevel log_level { get; set; }

        TimeSpan alert_stand_by_time_after_connection_error { get; set; }

        long storage_exceed_limit { get; set; }

        TimeSpan heart_beat_period { get; set; }

        int max_version_count { get; set; }

        long max_file_length { get; set; }

        TimeSpan pause_days { get; set; }
    }
}
