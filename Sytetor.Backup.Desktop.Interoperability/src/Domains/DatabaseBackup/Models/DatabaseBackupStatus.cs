/*
 * Backup statuses valued 1 to 15 plus LocalUpdating at 100, declared out of value order, so order
 * them by value, not by position.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum DatabaseBackupStatus
    {
        FirstMissionExpected = 11,
        InProgress = 13,
        Running = 9,
        LocalBackupCreated = 15,
        VersionForLocalBackupCreated = 14,
        Active = 2,
        WaitingForUpload = 1,
        Cancelled = 6,
        Successful = 7,
        Failed = 8,
        Archived = 12,
        Disabled = 10,
        Deleted = 4,
        Trashed = 5,
        Passive = 3,
        LocalUpdating = 100
    }
}
