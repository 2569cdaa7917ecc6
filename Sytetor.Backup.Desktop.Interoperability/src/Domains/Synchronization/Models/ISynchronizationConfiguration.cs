/*
 * Read-only synchronization limits: UploadBps and DownloadBps, part lengths for regular and USN
 * uploads, a per-file part cap and three parallelism caps.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
public interface ISynchronizationConfiguration
{
    long UploadBps { get; }
    long DownloadBps { get; }
    long PartLength { get; }
    long UsnPartLength { get; }
    int MaxPartCountPerFile { get; }
    int MaxParallelUpload { get; }
    int MaxParallelVersion { get; }
    int MaxParallelFileProcess { get; }
}
