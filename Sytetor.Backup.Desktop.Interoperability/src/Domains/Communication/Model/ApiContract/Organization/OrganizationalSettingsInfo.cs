/*
 * Backup settings of an organization: mode, scheduled times with time zone and weekdays, hourly
 * period and instant-backup extensions, under camelCase keys that differ from the property names.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;

public class OrganizationalSettingsInfo
{
    public long? Id { get; set; }
    public long? OrganizationId { get; set; }

    [JsonProperty("autoBackupType")]
    public MonitoredFilesBackupModeCloud? BackupMode { get; set; }

    [JsonProperty("schedulerBackupTime")] 
    public string[] BackupSchedule { get; set; }

    [JsonProperty("schedulerBackupTimeZone")]
    public int? BackupScheduleTimeZone { get; set; }

    [JsonProperty("schedulerBackupDayOfWeek")]
    public int[] BackupScheduleWeekDays { get; set; }

    [JsonProperty("periodicHourlyBackup")]
    public int? BackupPeriod { get; set; }

    /// <summary>
    /// Jagged object arrays have no fixed element type, so each value must be checked at runtime.
    /// </summary>
    [JsonProperty("extensions")]
    public object[][] InstantBackupExtensions { get; set; }
    
    public bool IsDefault { get; set; }
}
