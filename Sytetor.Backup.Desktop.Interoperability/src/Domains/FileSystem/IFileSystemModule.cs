using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem;

/// <summary>
/// The file system module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IFileSystemModule : IModule
{
}
