/*
 * Supplies fixed backup timing and limit settings: three blocking spans of 1 minute, 1 hour and 24
 * hours, a 30-second grouping window capped at 5, and generic version limits. Every getter returns
 * its constant, so nothing here changes at runtime.
 */
using System;

namespace Sytetor.Backup.Desktop.FolderBackup.Configurations
{
    public class FileEventBlockingConfiguration : IFileEventBlockingConfiguration
    {
        public TimeSpan FirstBlockingTime { get { return TimeSpan.FromMinutes(1.0d); } }

        public TimeSpan SecondBlockingTime { get { return TimeSpan.FromHours(1.0d); } }

        public TimeSpan ThirdBlockingTime { get { return TimeSpan.FromHours(24.0d); } }

        public TimeSpan GroupingTime { get { return TimeSpan.FromSeconds(30.0d); } }

        public int MaxGroupingCount { get { return 5; } }

        public int GenericVersionLimit { get { return 100; } }

        public TimeSpan GenericMonitoringPeriod { get { return TimeSpan.FromHours(24.0d); } }

        public TimeSpan GenericVersioningPeriod { get { return TimeSpan.FromHours(12.0d); } }
    }
}
