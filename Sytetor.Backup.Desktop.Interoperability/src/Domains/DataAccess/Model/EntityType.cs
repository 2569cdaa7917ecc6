/*
 * Names entity kinds; no values are assigned, so members count from 0 in declaration order and
 * inserting one shifts every later value, such as DataTransferMonitor at 20.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model
{
    public enum EntityType
    {
        Configuration,

        DatabaseBackupTask,

        DatabaseBackupItem,

        DbBackupHistory,

        File,

        FileExceptionHistory,

        FileHistory,

        Folder,

        ManagedFileSystemEntry,

        Installation,

        Lookup,

        PartInfo,

        ReinstallTask,

        RestoreData,

        RestoreTask,

        TaskBase,

        TaskParameter,

        TaskSchedule,

        TempArchive,

        UploadTask,

        DataTransferMonitor
    }
}
