/*
 * Supplies the configured sequence of blocked directories as strings.
 */
namespace Sytetor.Backup.Desktop.FolderBackup.Configurations
{
    public interface IFolderConfiguration
    {
        IEnumerable<string> BlockedDirectories { get; }
    }
}
