using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup;

/// <summary>
/// The folder backup module, as the application's module manager starts, stops and registers it.
/// </summary>
public interface IFolderBackupModule : IModule
{
}
