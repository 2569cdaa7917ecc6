/*
 * Passes folders through untouched, returning the given sequence in a completed task, so no folder
 * is ever filtered out.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem {
    public class EmptyFolderFilter : IFolderFilter {
        public Task<IEnumerable<Folder>> FilterAsync(IEnumerable<Folder> folders, Folder monitoredFolder) {
            return Task.FromResult(folders);
        }
    }
}
