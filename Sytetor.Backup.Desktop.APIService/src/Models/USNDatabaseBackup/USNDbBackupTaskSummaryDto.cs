/*
 * Summarizes a backup task for listing, with every descriptive field nullable and several stored
 * as preformatted strings, including the item count.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.USNDatabaseBackup;

public class USNDbBackupTaskSummaryDto
{
    public long Id { get; set; }
    public string? TaskName { get; set; }
    public string? TaskScheduleType { get; set; }
    public string? DatabaseType { get; set; }
    public string? ItemsCount { get; set; }
    public string? TaskStatus { get; set; }
    public DateTime? LastExecutionTime { get; set; }
    /// <summary>
    /// Nullable, so a task that has never run can report no duration.
    /// </summary>
    public TimeSpan? LastExecutionDuration { get; set; }
    public DateTime? NextExecutionTime { get; set; }
}
