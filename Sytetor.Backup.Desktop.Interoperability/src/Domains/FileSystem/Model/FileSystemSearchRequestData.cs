/*
 * Search options: the file extensions to look for and the UseMftSearchIfPossible switch.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model
{
    public class FileSystemSearchRequestData : IFileSystemSearchRequestData
    {
        public string[] FileExtensions { get; set; }

        public bool UseMftSearchIfPossible { get; set; }
    }
}
