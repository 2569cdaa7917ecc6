/*
 * Requests a file version to be downloaded to Destination; unlike DownloadRequestDto, the version
 * number here is a required int.
 */
using Sytetor.Backup.Desktop.APIService.Controllers;

namespace Sytetor.Backup.Desktop.APIService.Models.Files
{
    public class DownloadRequest
    {
        public int VersionNumber { get; set; }
        public string Destination { get; set; }
    }
}
