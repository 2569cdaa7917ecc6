/*
 * Progress of archiving one folder: its path, a current file counter and the total file count.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Archive
{
    public class FolderDto
    {
        public string Path { set; get; }

        public int CurrentFile { get; set; }

        public int TotalFile { set; get; }
    }
}
