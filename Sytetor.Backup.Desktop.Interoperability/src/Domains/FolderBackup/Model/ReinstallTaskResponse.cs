/*
 * Reports a reinstall task's progress for one Folder: its current stage, whether existing files
 * are overwritten, and downloaded versus total file counts.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

    public class ReinstallTaskResponse
    {
        public Folder Folder
        {
            get;
            set;
        }

        public ReinstallStage Stage
        {
            get;
            set;
        }

        public bool Overwrite
        {
            get;
            set;
        }

        public long TotalFileCount
        {
            get;
            set;
        }

        public long DownloadedFileCount
        {
            get;
            set;
        }
    }
}
