/*
 * Builds service messages for folder backup on top of ServiceMessageFactory. Its only added method
 * wraps an origin filter in a new RootFoldersQuery.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.FolderBackup.Factories
{
    public class FolderBackupMessageFactory
        : ServiceMessageFactory,
          IFolderBackupMessageFactory
    {
        public FolderBackupMessageFactory()
        {
        }

        #region Implementation

        /// <summary>
        /// Each call returns a new query whose only set property is OriginFilter. The filter is
        /// stored as given, with no checks.
        /// </summary>
        public RootFoldersQuery CreateRootFoldersQuery(AssetOriginFilter folderOriginFilter)
        {
            return
                new RootFoldersQuery()
                {
                    OriginFilter = folderOriginFilter
                };
        }

        #endregion Implementation
    }
}
