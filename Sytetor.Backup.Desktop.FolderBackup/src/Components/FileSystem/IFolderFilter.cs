/*
 * Declares an asynchronous filter over a sequence of folders, evaluated against the monitored
 * folder passed with them.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem
{
    public interface IFolderFilter
    {
        Task<IEnumerable<Folder>> FilterAsync(IEnumerable<Folder> folders, Folder monitoredFolder);
    }
}
