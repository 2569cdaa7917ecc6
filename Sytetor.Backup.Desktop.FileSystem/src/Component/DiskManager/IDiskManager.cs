/*
 * Exposes a single call that returns DiskInfo entries describing the machine's storage.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.DiskManager;

namespace Sytetor.Backup.Desktop.FileSystem.Component.DiskManager
{
    /// <summary>
    /// Lists the machine's disks with their volumes.
    /// </summary>
    public interface IDiskManager : IComponent<IFileSystemContext>
    {
        /// <summary>
        /// WindowsDiskManager returns one DiskInfo, named after the machine, that holds each ready
        /// drive as a volume.
        /// </summary>
        IEnumerable<DiskInfo> GetDisks();
    }
}
