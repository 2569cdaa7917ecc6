/*
 * Lists the states a file transfer can report, from NotTransferring through Successful, Failed or
 * Cancelled.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations
{
    public enum FileTransferStatus
    {
        NotTransferring,
        Valid,
        Invalid,
        Waiting,
        InProgress,
        TransferCompleted,
        Finalizing,
        Successful,
        Failed,
        Cancelled
    }
}
