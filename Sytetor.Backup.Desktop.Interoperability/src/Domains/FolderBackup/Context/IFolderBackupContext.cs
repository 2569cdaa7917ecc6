using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Context;

/// <summary>
/// Context of the folder backup domain, tied to its object, message and event factories.
/// </summary>
public interface IFolderBackupContext : IContext<IFolderBackupObjectFactory, IFolderBackupMessageFactory, IFolderBackupEventFactory>
{
}
