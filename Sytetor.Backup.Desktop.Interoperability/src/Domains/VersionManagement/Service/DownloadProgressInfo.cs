/*
 * Snapshot of a download's progress: its status plus the length completed so far.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.Service
{
    public class DownloadProgressInfo
    {
        public DownloadStatus Status { get; set; }
        public long CompletedLength { get; set; }
    }
}
