/*
 * Requests download of chosen database versions, each a DatabaseVersionDto, into one target
 * folder.
 */
using Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Response;

namespace Sytetor.Backup.Desktop.APIService.Models.DatabaseBackup.Request
{
    public class DatabaseBackupDownloadRequestDto
    {
        public DatabaseVersionDto[] DatabasesToDownload { get; set; }
        public string DownloadFolder { get; set; }
    }
}
