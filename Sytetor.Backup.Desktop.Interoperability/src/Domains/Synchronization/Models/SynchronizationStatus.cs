/*
 * Six synchronization states, including ToBeRecovered and NotInSynchronization.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;

public enum SynchronizationStatus
{
    Pending,
    InProgress,
    ToBeRecovered,
    Successful,
    Failed,
    NotInSynchronization
}
