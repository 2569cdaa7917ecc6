/*
 * Declares a component, bound to a file-system context, whose single asynchronous operation
 * repairs corrupt data and yields a bool result.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;

namespace Sytetor.Backup.Desktop.FolderBackup.Components.DataCorrection
{
    public interface IFileSystemIndexFixer : IComponent<IFileSystemContext>
    {
        Task<bool> FixCorruptDataAsync();
    }
}
