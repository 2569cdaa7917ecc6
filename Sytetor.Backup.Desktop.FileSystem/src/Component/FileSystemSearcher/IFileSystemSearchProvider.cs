using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemSearcher
{
    /// <summary>
    /// Finds files on the machine's volumes by extension and returns their full paths.
    /// </summary>
    public interface IFileSystemSearchProvider : IComponent<IFileSystemContext>
    {
        Task<IEnumerable<string>> FindFilesByExtensionAsync(string extension, char? volumeLetter = null, CancellationToken cancellationToken = new());

        Task<IEnumerable<string>> FindFilesByExtensionAsync(string[] extensions, char? volumeLetter = null, CancellationToken cancellationToken = new());
    }
}
