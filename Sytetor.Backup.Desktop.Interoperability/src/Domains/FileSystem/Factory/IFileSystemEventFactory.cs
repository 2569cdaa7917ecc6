using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Factory;

/// <summary>
/// Builds the file system domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IFileSystemEventFactory : IEventFactory
{
}
