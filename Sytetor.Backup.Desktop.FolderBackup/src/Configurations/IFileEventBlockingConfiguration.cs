/*
 * Declares timing settings for file events: three blocking durations, a grouping window with its
 * count cap, and a generic version limit with its monitoring and versioning periods.
 */
namespace Sytetor.Backup.Desktop.FolderBackup.Configurations
{
    public interface IFileEventBlockingConfiguration
    {
        TimeSpan FirstBlockingTime { get; }
        TimeSpan SecondBlockingTime { get; }
        TimeSpan ThirdBlockingTime { get; }
        TimeSpan GroupingTime { get; }
        int MaxGroupingCount { get; }

        int GenericVersionLimit { get; }
        TimeSpan GenericMonitoringPeriod { get; }
        TimeSpan GenericVersioningPeriod { get; }
    }
}
