using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

using System.Collections.Generic;
using File = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.File;

namespace Sytetor.Backup.Desktop.FolderBackup.Configurations
{
    /// <summary>
    /// A batch of file descriptors under one parent folder, with the repositories that store the
    /// results.
    /// </summary>
    public class FilesetProcessRequest
    {
        #region Properties

        public FolderSyncInputV2 Subject { get; set; }

        public Folder ParentFolder { get; set; }

        /// <summary>
        /// Enumerated as given; a lazy sequence reads the disk again on each pass.
        /// </summary>
        public IEnumerable<FileSystemEntryDescriptor> FileDescriptors { get; set; }

        public IDataEntityRepository<Folder, long> FolderRepository { get; set; }

        public IDataEntityRepository<File, long> FileRepository { get; set; }

        /// <summary>
        /// The counters start at zero and are filled in while the batch is processed.
        /// </summary>
        public int NumberOfNewFiles { get; set; }

        public int NumberOfModifiedFiles { get; set; }

        public int NumberOfDeletedFiles { get; set; }

        /// <summary>
        /// Every file handled so far, whatever became of it.
        /// </summary>
        public int NumberOfProcessedFiles { get; set; }

        public bool IsCompleted { get; set; }

        #endregion Properties
    }
}
