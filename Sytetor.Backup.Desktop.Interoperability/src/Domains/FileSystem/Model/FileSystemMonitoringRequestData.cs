/*
 * Options for starting a filesystem watch: the entry to watch, whether subdirectories are
 * included, the change types of interest, the same four filter interfaces the discovery request
 * uses, and settings for consecutive-change merging with its interval.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;

using System;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    public class FileSystemMonitoringRequestData : IFileSystemMonitoringRequestData
    {
        public FileSystemEntryReference Subject { get; set; }

        public bool WatchSubDirectories { get; set; }

        public FileSystemChangeTypes ChangeTypesOfInterest { get; set; }

        public bool ConsecutiveChangeMergingEnabled { get; set; }

        public TimeSpan ConsecutiveChangeInterval { get; set; }

        public INameFilter NameFilter { get; set; }

        public IExtensionFilter ExtensionFilter { get; set; }

        public IPathFilter PathFilter { get; set; }

        public ISizeFilter SizeFilter { get; set; }
    }
}
