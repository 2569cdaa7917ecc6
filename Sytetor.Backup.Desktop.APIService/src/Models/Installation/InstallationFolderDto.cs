/*
 * One folder in an installation request: whether it exists, its path and new path, a name and a
 * known-folder flag.
 */
namespace Sytetor.Backup.Desktop.APIService.Models.Installation
{
    public class InstallationFolderDto
    {
        public bool IsExist { get; set; }
        public string Path { get; set; }
        public string NewPath { get; set; }
        public string Name { get; set; }
        public bool IsKnownFolder { get; set; }
    }
}
