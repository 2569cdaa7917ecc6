/*
 * Restore order states valued 0 to 4, None through Done and Fail.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.DatabaseBackup.Models
{
    public enum RestoreOrderStatus
    {
        None = 0,
        Waiting = 1,
        InProgress = 2,
        Done = 3,
        Fail = 4
    }
}
