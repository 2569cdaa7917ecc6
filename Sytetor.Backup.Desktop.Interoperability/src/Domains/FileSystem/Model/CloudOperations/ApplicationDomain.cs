/*
 * Names the application areas that a file transfer request can belong to, plus Unknown.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations
{
    public enum ApplicationDomain
    {
        DatabaseBackup,
        EmailBackup,
        FileSystemBackup,
        Archive,
        Unknown
    }
}
