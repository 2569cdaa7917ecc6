using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;

namespace Sytetor.Backup.Desktop.Synchronization.Services;

/// <summary>
/// Downloads one stream operation (a version or a signature) to its destination path, trying
/// again up to NumberOfRetries more times when an attempt fails.
/// </summary>
public class FileDownloadService : ServiceBase<ISynchronizationServiceContext>, IFileDownloadService
{
    private readonly IStreamApiClient _streamApiClient;

    public FileDownloadService(ILifetimeScope lifetimeScope, IStreamApiClient streamApiClient) : base(lifetimeScope)
    {
        _streamApiClient = streamApiClient;
    }

    public async Task<IServiceResponse<bool>> DownloadFileAsync(IServiceRequest<DownloadRequest> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            var downloadRequest = request.Data;

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return downloadRequest.Type == DownloadType.Signature
                        ? await _streamApiClient.DownloadSignatureAsync(downloadRequest.OperationId,
                            downloadRequest.Destination, ct: downloadRequest.CancellationToken)
                        : await _streamApiClient.DownloadVersionAsync(downloadRequest.OperationId,
                            downloadRequest.Destination, onBytesWritten: downloadRequest.OnBytesWritten,
                            ct: downloadRequest.CancellationToken);
                }
                catch (Exception exception) when (attempt < downloadRequest.NumberOfRetries &&
                                                  !downloadRequest.CancellationToken.IsCancellationRequested)
                {
                    Logger.LogWarning(exception, "Download failed, trying again. {DownloadRequest}", downloadRequest);
                }
            }
        });
    }

    public void Dispose()
    {
    }
}
