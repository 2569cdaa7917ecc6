using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;

/// <summary>
/// Builds the folder backup domain's events; its implementation adds nothing to the shared base.
/// </summary>
public interface IFolderBackupEventFactory : IEventFactory
{
}
