/*
 * Describes what a file system watcher reacts to: the change kinds, whether subdirectories are
 * included, four filters on name, extension, path and size, and whether changes are merged over an
 * interval. ApplyInternal copies all eight settings from a new instance onto this one and then
 * returns the base class's result and message.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Configuration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FileSystemModule
{
    [Serializable]
    public class FileSystemMonitoringConfiguration : ConfigurationObject<FileSystemMonitoringConfiguration>
    {
        /// <summary>
        /// Copied as given; nothing here checks which change types are set.
        /// </summary>
        public FileSystemMonitor.FileSystemChangeTypes ChangeTypesOfInterest { get; set; }
        public bool WatchWithSubDirectories { get; set; }
        public INameFilter NameFilter { get; set; }
        public IExtensionFilter ExtensionFilter { get; set; }
        public IPathFilter PathFilter { get; set; }
        public ISizeFilter SizeFilter { get; set; }
        /// <summary>
        /// The merging flag and MergedChangesInterval are copied independently, so the interval is
        /// stored even when merging is off.
        /// </summary>
        public bool ChangeMergingEnabled { get; set; }
        public TimeSpan MergedChangesInterval { get; set; }

        public override ConfigurationCategory Category
        {
            get
            {
                return ConfigurationCategory.FileSystemMonitoring;
            }
        }
        public override ConfigurationTopic UpdateEventTopicKey
        {
            get
            {
                return ConfigurationTopic.FileSystemMonitoringConfigurationUpdated;
            }
        }

        protected override bool ApplyInternal(FileSystemMonitoringConfiguration newConfiguration, out string resultMessage)
        {
            this.ChangeTypesOfInterest = (newConfiguration.ChangeTypesOfInterest);
            this.WatchWithSubDirectories = (newConfiguration.WatchWithSubDirectories);
            // The filters are interface-typed and assigned by reference, so afterwards this object
            // and newConfiguration share the same filter objects.
            this.NameFilter = (newConfiguration.NameFilter);
            this.ExtensionFilter = (newConfiguration.ExtensionFilter);
            this.PathFilter = (newConfiguration.PathFilter);
            this.SizeFilter = (newConfiguration.SizeFilter);
            this.ChangeMergingEnabled = (newConfiguration.ChangeMergingEnabled);
            this.MergedChangesInterval = (newConfiguration.MergedChangesInterval);
            return base.ApplyInternal(newConfiguration, out resultMessage);
        }
    }
}
