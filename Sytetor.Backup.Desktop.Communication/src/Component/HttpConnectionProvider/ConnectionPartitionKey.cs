using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;

namespace Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;

/// <summary>
/// Composite key that uniquely identifies a connection partition.
/// Each partition maps to a single endpoint (host:port) and transfer profile,
/// so an idle connection can be safely re-used on the next request without identity mismatch.
/// </summary>
/// <param name="Host">Target host (e.g. "api.google.com").</param>
/// <param name="Port">Target port (e.g. 443, 80).</param>
/// <param name="TransferType">Transfer profile that determines buffering behavior.</param>
public record ConnectionPartitionKey(string Host, int Port, FileTransferType TransferType);
