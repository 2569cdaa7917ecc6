/*
 * Declares a synchronous check that decides whether a given path string is filtered.
 */
namespace Sytetor.Backup.Desktop.FolderBackup.Components.FileSystem
{
    public interface IPathFilter
    {
        bool IsFiltered(string path);
    }
}
