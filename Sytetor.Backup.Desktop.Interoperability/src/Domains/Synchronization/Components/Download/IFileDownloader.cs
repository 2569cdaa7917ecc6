/*
 * Declares cancellable downloads of a version or a signature, keyed by operation id and written to
 * a destination.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;

public interface IFileDownloader
{
    Task DownloadVersionAsync(string operationId, string destination, CancellationToken ct = default);
    Task DownloadSignatureAsync(string operationId, string destination, CancellationToken ct = default);
}
