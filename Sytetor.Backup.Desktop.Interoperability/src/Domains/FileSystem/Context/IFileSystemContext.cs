/*
 * Declares the file system context over its object, message and event factories, and reports
 * whether MFT is enabled.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Context;

public interface IFileSystemContext : IContext<IFileSystemObjectFactory, IFileSystemMessageFactory, IFileSystemEventFactory>
{
    bool IsMftEnabled();
}
