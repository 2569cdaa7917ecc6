/*
 * Holds the state for one file: its descriptor, its parent folder, the subject input and the
 * folder and file repositories. There is no logic; every property is settable and starts at its
 * default, so IsCompleted is false until set. Parent points back to the FilesetProcessRequest for
 * the file's set.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Configurations
{
    public class FileProcessRequest
    {
        #region Properties

        public FilesetProcessRequest Parent { get; set; }

        public FolderSyncInputV2 Subject { get; set; }

        public Folder ParentFolder { get; set; }

        public FileSystemEntryDescriptor FileDescriptor { get; set; }

        public IDataEntityRepository<Folder, long> FolderRepository { get; set; }

        public IDataEntityRepository<File, long> FileRepository { get; set; }

        public bool IsCompleted { get; set; }

        #endregion Properties
    }
}
