/*
 * Execution states with fixed int values 0 to 6, kept stable under reordering.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Model
{
    public enum ExecutionStatus: int
    {
        Pending = 0,
        InProgress = 1,
        WaitingForRetry = 2,
        WaitingForUpload = 3,
        Cancelled = 4,
        Successful = 5,
        Failed = 6
    }
}
