/*
 * Lists the reasons a synchronization runs. Values are implicit from zero, so inserting a member
 * shifts every later number.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model
{
    public enum SyncReason
    {
        Add,
        Archive,
        Regular,
        RepairFolders,
        RepairFiles,
        RepairFoldersAndFiles,
        ServiceDiagnostics
    }
}
