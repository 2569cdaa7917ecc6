/*
 * Entry kinds held as single bits from 1 to 8, with no Any member.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemEntry
{
    public enum FileSystemEntryType
    {
        File = 1,
        Folder = 2,
        Virtual = 4,
        KnownFolder = 8,
    }
}
