/*
 * Implements the folder-backup event factory interface by inheriting everything from EventFactory.
 * The empty constructor adds nothing.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Factory;

namespace Sytetor.Backup.Desktop.FolderBackup.Factories
{
    public class FolderBackupEventFactory
        : EventFactory,
          IFolderBackupEventFactory
    {
        #region Constructors

        public FolderBackupEventFactory()
        {
        }

        #endregion Constructors
    }
}
