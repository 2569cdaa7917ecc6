/*
 * Last backup result choices: All 0, followed by Successful, Running, Failed.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum LastBackupStatusType
    {
        All = 0,
        Successful = 1,
        Running = 2,
        Failed = 3
    }
}
