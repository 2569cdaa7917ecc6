/*
 * Declares a folder-backup component that filters data-access File records, either as a batch
 * checked against a folder or as one file at a time.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem
{
    public interface IFileFilter : IComponent<IFolderBackupContext>
    {
        Task<IEnumerable<File>> FilterAsync(IEnumerable<File> files, Folder mf);
        /// <summary>
        /// The single-file overload returns a nullable File, so callers must check for null before
        /// using the result.
        /// </summary>
        Task<File?> FilterAsync(File file);
    }
}
