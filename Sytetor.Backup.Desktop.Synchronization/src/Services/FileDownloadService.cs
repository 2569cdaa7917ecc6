using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Synchronization.Components.Download;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

/// <summary>
/// Downloads one stream operation (a version or a signature) to its destination path through a
/// file downloader, trying again up to NumberOfRetries more times when an attempt fails. The
/// result tells whether the destination file exists afterwards.
/// </summary>
public class FileDownloadService : ServiceBase<ISynchronizationServiceContext>, IFileDownloadService
{
    private readonly IFileDownloaderFactory _fileDownloaderFactory;

    public FileDownloadService(ILifetimeScope lifetimeScope, IFileDownloaderFactory fileDownloaderFactory) : base(lifetimeScope)
    {
        _fileDownloaderFactory = fileDownloaderFactory;
    }

    public async Task<IServiceResponse<bool>> DownloadFileAsync(IServiceRequest<DownloadRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var downloadRequest = request.Data;
            // One downloader serves every attempt.
            var fileDownloader = _fileDownloaderFactory.CreateFileDownloader();

            // NumberOfRetries counts extra attempts: with 2, attempts 0, 1 and 2 run, and a
            // failure on attempt 2 propagates. Retries follow each other with no delay. Once
            // cancellation is requested, the next failure propagates as well.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (downloadRequest.Type == DownloadType.Signature)
                    {
                        await fileDownloader.DownloadSignatureAsync(downloadRequest.OperationId,
                            downloadRequest.Destination, downloadRequest.CancellationToken);
                    }
                    else
                    {
                        await fileDownloader.DownloadVersionAsync(downloadRequest.OperationId,
                            downloadRequest.Destination, downloadRequest.CancellationToken);
                    }

                    // A download that completes without leaving a file yields false rather than an
                    // exception.
                    return System.IO.File.Exists(downloadRequest.Destination);
                }
                catch (Exception exception) when (attempt < downloadRequest.NumberOfRetries &&
                                                  !downloadRequest.CancellationToken.IsCancellationRequested)
                {
                    Logger.LogWarning(exception, "Download failed, trying again. {DownloadRequest}", downloadRequest);
                }
            }
        });
    }

    /// <summary>
    /// Holds nothing of its own to release.
    /// </summary>
    public void Dispose()
    {
    }
}
