/*
 * Asks for a stored file, by id, to be downloaded to Destination; VersionNumber is optional.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class DownloadRequestDto
    {
        public long FileId { get; set; }
        public long? VersionNumber { get; set; }
        public string Destination { get; set; }
    }
}
