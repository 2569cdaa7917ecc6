/*
 * Progress of reinstalling one folder: its path, a stage text, an overwrite flag, and downloaded
 * against total file counts.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Folders
{
    public class ReinstallTaskDto
    {
        public string FolderPath { get; set; }
        public string Stage { get; set; }
        public bool Overwrite { get; set; }
        public long TotalFileCount { get; set; }
        public long DownloadedFileCount { get; set; }
    }
}
