namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.EmailBackup;

/// <summary>
/// Status of an e-mail backup schedule item: Manual while a backup session runs it, Completed or
/// Error when it ends, Idle when backup is off for it.
/// </summary>
public enum EmailScheduleItemStatus
{
    Idle,
    Manual,
    Completed,
    Error
}
