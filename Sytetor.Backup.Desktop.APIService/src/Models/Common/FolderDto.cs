/*
 * Declares no members; InstallationResponseDto.Folders is typed with this class.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Common
{
    public class FolderDto
    {
    }
}
