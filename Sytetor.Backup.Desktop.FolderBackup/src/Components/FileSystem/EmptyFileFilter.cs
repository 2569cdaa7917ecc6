/*
 * Switches each file's monitoring status between Monitored and ExcludedByConfiguration according
 * to whether its path is ignored, changing the passed objects in place and returning them. The
 * list overload awaits the single-file overload for each file in turn and collects the same
 * instances in input order. Any other status passes through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Autofac;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

using MonitoringStatus = Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.ManagedFileSystemEntry.ManagedFileSystemEntryMonitoringStatus;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem {
    public class EmptyFileFilter : ComponentBase<IFolderBackupContext>, IFileFilter {
        public EmptyFileFilter(ILifetimeScope lifetimeScope) : base(lifetimeScope) {
        }
        public async Task<IEnumerable<File>> FilterAsync(IEnumerable<File> files, Folder mf) {
            List<File> filteredFiles = new();

            // ToList takes a snapshot, so the input is enumerated only once before the awaits
            // begin.
            foreach (File f in files.ToList()) {
                filteredFiles.Add(await FilterAsync(f));
            }

            return filteredFiles;
        }

        public Task<File> FilterAsync(File file) {
            // For example, a Monitored file whose path is ignored becomes ExcludedByConfiguration,
            // and a non-ignored excluded file returns to Monitored.
            if(!file.Path.IsIgnoredFile(true, true, true)) {
                if (file.MonitoringStatus == MonitoringStatus.ExcludedByConfiguration) {
                    file.MonitoringStatus = MonitoringStatus.Monitored;
                }
            }
            else {
                if (file.MonitoringStatus == MonitoringStatus.Monitored) {
                    file.MonitoringStatus = MonitoringStatus.ExcludedByConfiguration;
                }
            }

            // The work is synchronous, so the same instance is wrapped in an already completed
            // task.
            return Task.FromResult(file);
        }
    }
}
