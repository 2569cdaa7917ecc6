/*
 * Settings for file system monitoring: which change types to watch, whether subdirectories are
 * included, name, extension, path and size filters, and whether changes are merged over an
 * interval. It is bound to the FileSystemMonitoring category and its update topic. ApplyInternal
 * copies each setting from the incoming object before the base class produces the result.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using FileSystemMonitor = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule
{
    [Serializable]
    public class FileSystemMonitoringConfiguration : ConfigurationObject<FileSystemMonitoringConfiguration>
    {
        public FileSystemMonitor.FileSystemChangeTypes ChangeTypesOfInterest { get; set; }

        public bool WatchWithSubDirectories { get; set; }

        /// <summary>
        /// Filters are typed as interfaces, so any implementation can be assigned.
        /// </summary>
        public INameFilter NameFilter { get; set; }

        public IExtensionFilter ExtensionFilter { get; set; }

        public IPathFilter PathFilter { get; set; }

        public ISizeFilter SizeFilter { get; set; }

        public bool ChangeMergingEnabled { get; set; }
        
        /// <summary>
        /// Paired with ChangeMergingEnabled; the interval is copied on apply whether merging is on
        /// or off.
        /// </summary>
        public TimeSpan MergedChangesInterval { get; set; }

        public override ConfigurationCategory Category => ConfigurationCategory.FileSystemMonitoring;

        public override ConfigurationTopic UpdateEventTopicKey =>
            ConfigurationTopic.FileSystemMonitoringConfigurationUpdated;

        protected override bool ApplyInternal(FileSystemMonitoringConfiguration newConfiguration,
            out string resultMessage)
        {
            ChangeTypesOfInterest = newConfiguration.ChangeTypesOfInterest;
            WatchWithSubDirectories = newConfiguration.WatchWithSubDirectories;
            // Filter references are assigned, not cloned, so after apply this object and
            // newConfiguration share the same filter instances, and changing one filter's state
            // affects both.
            NameFilter = newConfiguration.NameFilter;
            ExtensionFilter = newConfiguration.ExtensionFilter;
            PathFilter = newConfiguration.PathFilter;
            SizeFilter = newConfiguration.SizeFilter;
            ChangeMergingEnabled = newConfiguration.ChangeMergingEnabled;
            MergedChangesInterval = newConfiguration.MergedChangesInterval;

            // Called last, so the base method sees all values already in place; its return value
            // and resultMessage pass straight through.
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
