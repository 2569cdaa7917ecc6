/*
 * Declares the single factory method callers use to obtain a file downloader.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Download
{
    public interface IFileDownloaderFactory
    {
        IFileDownloader CreateFileDownloader();
    }
}
