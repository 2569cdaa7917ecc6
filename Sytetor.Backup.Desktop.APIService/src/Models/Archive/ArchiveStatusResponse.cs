/*
 * Pairs an archive status text with folder progress; FolderDto here resolves to the Archive
 * namespace type, not the Common one.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Archive
{
    public class ArchiveStatusResponse
    {
        public string Status { get; set; }
        public FolderDto Folder { get; set; }
    }
}
