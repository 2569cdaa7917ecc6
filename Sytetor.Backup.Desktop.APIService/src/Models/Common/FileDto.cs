/*
 * Carries a single file path between client and API.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class FileDto
    {
        public string Path { get; set; }
    }
}
