/*
 * Request to revert the file with FileId to the version numbered VersionNumber.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class RevertFileRequest
    {
        public long FileId
        {
            get;
            set;
        }

        public int VersionNumber
        {
            get;
            set;
        }
    }
}
