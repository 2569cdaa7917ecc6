using Microsoft.Extensions.Configuration;
using Serilog.Sinks.Http;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Client the HTTP log sink posts its batches of log events through; it forwards them to the
/// service's log store.
/// </summary>
public interface ILogApiClient : IServiceClient, IHttpClient
{
    void Configure(IConfiguration configuration);

    Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken);
}
