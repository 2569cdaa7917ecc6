using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model;

namespace Sytetor.Backup.Desktop.FileSystem.Component.PhysicalFileSystemDiscoverer
{
    /// <summary>
    /// Lists the files and folders on disk under a discovery request's location.
    /// </summary>
    public interface IPhysicalFileSystemDiscoverer : IComponent<IFileSystemContext>
    {
        Task<IEnumerable<System.IO.FileSystemInfo>> DiscoverAsFileSystemInfoAsync(IFileSystemDiscoveryRequestData fileSystemDiscoveryRequestData);
    }
}
