/*
 * Extends the shared service and activity message factories with one builder. It makes the
 * RootFoldersQuery that IFolderBackupService.GetRootFoldersAsync takes, filtered by asset origin.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory
{
    public interface IFolderBackupMessageFactory : IServiceMessageFactory, IActivityMessageFactory
    {
        RootFoldersQuery CreateRootFoldersQuery(AssetOriginFilter folderOriginFilter);
    }
}
