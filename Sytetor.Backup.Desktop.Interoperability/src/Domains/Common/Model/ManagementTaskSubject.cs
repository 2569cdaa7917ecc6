/*
 * Management task subjects with explicit, gapped values; a module's related subject sits just
 * after its base value, as with 120 and 121, or 130 and 131.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model
{
    public enum ManagementTaskSubject
    {
        Application = 100,
        DatabaseBackupModule = 120,
        DatabaseBackupTask = 121,
        FolderBackupModule = 130,
        FolderBackupRegularSynchronization = 131,
        EmailBackupModule = 140,
        ArchiveModule=150,
        RansomWareModule=160,
        ShareModule=170,
        UsnBackupModule=180
    }
}
