/*
 * Adds a Destination path to everything a revert-file request already carries.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public class DownloadVersionRequest : RevertFileRequest
    {
        public string Destination { get; set; }
    }
}
