/*
 * Passes signature and version downloads for an operation straight through to the injected stream
 * API client. The destination and cancellation token are forwarded unchanged, and the lifetime
 * scope only goes to the base component.
 */
using System;
using System.Threading;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Components.Download;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Context;
using System.Threading.Tasks;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;

namespace Sytetor.Backup.Desktop.Synchronization.Components.Download
{
    public class FileDownloader : ComponentBase<ISynchronizationContext>,
        Interoperability.Domains.Synchronization.Components.Download.IFileDownloader
    {
        private readonly IStreamApiClient _streamApi;


        public FileDownloader(IStreamApiClient streamApi, ILifetimeScope lifetimeScope) : base(lifetimeScope)
        {
            _streamApi = streamApi;
        }


        /// <summary>
        /// The client call is awaited, so its exceptions and cancellation reach the caller
        /// directly; nothing is retried or checked here.
        /// </summary>
        public async Task DownloadSignatureAsync(string operationId, string destination, CancellationToken ct = default)
        {
            await _streamApi.DownloadSignatureAsync(operationId, destination, ct:ct);
        }
        /// <summary>
        /// Same pass-through as the signature download, routed to the client's version download
        /// method.
        /// </summary>
        public async Task DownloadVersionAsync(string operationId, string destination, CancellationToken ct = default)
        {
            await _streamApi.DownloadVersionAsync(operationId, destination, ct: ct);
        }
    }
}
