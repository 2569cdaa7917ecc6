/*
 * Parameters for restoring a folder by id as of RestoreDate into Destination, with switches for
 * overwriting existing files and ignoring new ones.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class RestoreFolderRequest
    {
        public long FolderId
        {
            get;
            set;
        }

        public DateTime RestoreDate
        {
            get;
            set;
        }

        public string Destination
        {
            get;
            set;
        }

        public bool Overwrite
        {
            get;
            set;
        }

        public bool IgnoreNewFiles
        {
            get;
            set;
        }
    }
}
