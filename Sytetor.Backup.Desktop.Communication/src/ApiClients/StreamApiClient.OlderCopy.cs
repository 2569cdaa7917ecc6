/*
 * Talks to the streaming service for file and signature transfers: single-stream uploads,
 * multipart uploads (init, parts, finalize, cancel), whole-operation termination, downloads to a
 * local file, and fetching a presigned log-upload URL. Every request passes through
 * ConfigureStreamApiRequestDefaultOptions, and upload calls add chunked sending and a one-hour
 * timeout on top. The multipart methods work as a sequence: an init call returns an id, parts and
 * cancel are addressed by operation id plus upload id, and finalize takes a FinalizeUploadInfo
 * carrying both. File finalization may report "processing", after which the client polls a status
 * route until that word stops appearing.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using System.Net.Http.Json;
using System.Text.Json;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class StreamApiClient : ApiClientBase, IStreamApiClient
{
    public StreamApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient)
        : base(lifetimeScope, apiClient, configure => "stream/v1/files/agent")
    {
        ApiClient.ServiceUri = "stream/v1/files/agent";
        // A configured stream address is used only when it has non-whitespace text; null, empty or
        // "   " falls back to Constants.StreamApiBaseAddress.
        ApiClient.BaseAddress = !string.IsNullOrWhiteSpace(Context.Runtime.Configuration.StreamApiBaseAddress)
            ? Context.Runtime.Configuration.StreamApiBaseAddress
            : Constants.StreamApiBaseAddress;
    }

    /// <summary>
    /// Shared by every request in this class, so changing a flag here changes all stream calls at
    /// once: no data wrapper, exceptions left to the caller's handling, and no retries.
    /// </summary>
    private void ConfigureStreamApiRequestDefaultOptions(ApiRequestOptions options)
    {
        options.UseDataWrapper = false;
        options.ExceptionsHandledExternally = true;
        options.NumberOfRetries = 0;
    }

    public async Task<string?> UploadFileAsync(string operationId, Stream file, bool compressContent, CancellationToken ct = default)
    {
        // Sends the whole stream in one request to the compressedV2 route; compressContent is
        // passed through unchanged and the raw response text is logged and returned.
        var response = await ApiClient.UploadStreamAsync($"upload/{operationId}/compressedV2", file, compressContent, ct,
            options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.SendContentChunked = true;
                options.RequestTimeout = TimeSpan.FromHours(1);
            });

        Logger.LogDebug("upload stream {OperationId}. Result: {Result}", operationId, response);
        return response;
    }

    public async Task<string?> InitMultiPartUploadAsync(string operationId, CancellationToken ct = default)
    {
        var response = await ApiClient.PostAsync<string?>($"upload/{operationId}/init", null, "", ct, ConfigureStreamApiRequestDefaultOptions);
        // Trim removes every leading and trailing double quote, so a JSON string reply of "abc" in
        // quotes becomes abc.
        return response?.Trim('"');
    }

    public async Task<string?> UploadPartAsync(UploadPartInfo partInfo, CancellationToken ct = default)
    {
        // Stream.Length is read here, so PartContent must be a stream that reports its length;
        // part 3 of 5 MiB for upload id u1 gives upload/{op}/u1/3/5242880.
        var url = $"upload/{partInfo.OperationId}/{partInfo.UploadId}/{partInfo.PartNumber}/{partInfo.PartContent.Length}";
        var response = await ApiClient.UploadStreamAsync(url, partInfo.PartContent, false, ct, options =>
        {
            ConfigureStreamApiRequestDefaultOptions(options);
            options.SendContentChunked = true;
            options.RequestTimeout = TimeSpan.FromHours(1);
        });
        return response?.Trim('"');
    }

    public async Task<bool> FinalizeUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default)
    {
        var completeMultipartResult = await ApiClient.PostAsync<string?, FinalizeUploadInfo>($"upload/{info.OperationId}/finalizeV2", null, info, ct,
            ConfigureStreamApiRequestDefaultOptions);
        Logger.LogDebug("Multipart upload finalization result: {Result}", completeMultipartResult);
        // The loop has no attempt limit; it ends when a reply lacks "processing"
        // (case-insensitive), when the reply is null, or when ct cancels the delay or request.
        while (completeMultipartResult?.ToLowerInvariant().Contains("processing") == true)
        {
            Logger.LogDebug("TThe long-lasting termination will be checked again after 5 seconds..");
            await Task.Delay(5000, ct);
            // Polling uses the status route with UploadId, not the finalizeV2 route, so the
            // finalization is requested only once.
            completeMultipartResult = await ApiClient.GetAsync<string?>($"upload/{info.OperationId}/{info.UploadId}/finalizeStatus", null, ct, ConfigureStreamApiRequestDefaultOptions);
            Logger.LogDebug("Multipart upload finalization result: {Result}", completeMultipartResult);
        }

        // Only a final reply containing "success" in any case returns true; for example "SUCCESS"
        // gives true, while "failed" or null gives false.
        return completeMultipartResult?.ToLowerInvariant().Contains("success") == true;
    }

    public async Task CancelMultipartUploadAsync(string operationId, string uploadId, CancellationToken ct = default)
    {
        await ApiClient.DeleteAsync($"upload/{operationId}/{uploadId}", null, ct, ConfigureStreamApiRequestDefaultOptions);
    }

    public async Task<string> UploadSignatureAsync(string operationId, Stream signature, CancellationToken ct = default)
    {
        var response = await ApiClient.UploadStreamAsync($"upload/{operationId}/signature", signature, true, ct, options =>
        {
            ConfigureStreamApiRequestDefaultOptions(options);
            options.SendContentChunked = true;
            options.RequestTimeout = TimeSpan.FromHours(1);
        });
        // Maps the reply to a fixed word: any text containing "uploaded", ignoring case, gives
        // "success", and anything else gives "fail".
        return response.ToLowerInvariant().Contains("uploaded") ? "success" : "fail";
    }

    public async Task<string?> InitMultiPartSignatureUploadAsync(string operationId, CancellationToken ct = default)
    {
        var response = await ApiClient.PostAsync<string?>($"upload/signature_multipart/{operationId}/init", null, "", ct, ConfigureStreamApiRequestDefaultOptions);
        return response?.Trim('"');
    }

    public async Task<string?> UploadSignaturePartAsync(UploadPartInfo partInfo, CancellationToken ct = default)
    {
        var url = $"upload/signature_multipart/{partInfo.OperationId}/{partInfo.UploadId}/{partInfo.PartNumber}/{partInfo.PartContent.Length}";
        var response = await ApiClient.UploadStreamAsync(url, partInfo.PartContent, false, ct, options =>
        {
            ConfigureStreamApiRequestDefaultOptions(options);
            options.SendContentChunked = true;
            options.RequestTimeout = TimeSpan.FromHours(1);
        });
        return response?.Trim('"');
    }

    public async Task<bool> FinalizeSignatureUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default)
    {
        var completeMultipartResult = await ApiClient.PostAsync<string?, FinalizeUploadInfo>($"upload/signature_multipart/{info.OperationId}/finalize", null, info, ct,
            ConfigureStreamApiRequestDefaultOptions);
        Logger.LogDebug("Completed multipart result: {Result}", completeMultipartResult);

        // Unlike FinalizeUploadAsync, there is no polling: the single finalize reply decides the
        // result, matched on "success" ignoring case.
        return completeMultipartResult!.ToLowerInvariant().Contains("success");
    }

    public async Task CancelMultipartSignatureUploadAsync(string operationId, string uploadId, CancellationToken ct = default)
    {
        await ApiClient.DeleteAsync($"upload/signature_multipart/{operationId}/{uploadId}", null, ct, ConfigureStreamApiRequestDefaultOptions);
    }

    public async Task TerminateUploadAsync(string operationId, CancellationToken ct = default)
    {
        // Addressed by operation id alone, without an upload id, unlike the two cancel methods.
        await ApiClient.DeleteAsync($"upload/{operationId}/terminate", null, ct, ConfigureStreamApiRequestDefaultOptions);
    }

    public async Task<bool> DownloadSignatureAsync(string operationId, string destination, TimeSpan maxInactivityDurationAllowed = default,
        CancellationToken ct = default)
    {
        // FileMode.Create truncates an existing file at destination or creates a new one before
        // any bytes arrive.
        var stream = new FileStream(destination, FileMode.Create, FileAccess.Write);
        try
        {
            await ApiClient.DownloadAsync($"download/signature/{operationId}", null, stream, true, ct, options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.RequestTimeout = TimeSpan.FromHours(1);
            });

            // The FileStream has already created the file, so this is true whenever the download
            // call returns without throwing.
            return File.Exists(destination);
        }
        finally
        {
            // Runs even when the download throws, so the file handle is released on every path.
            await stream.DisposeAsync();
        }
    }

    public async Task<bool> DownloadVersionAsync(string operationId, string destination, TimeSpan maxInactivityDurationAllowed = default,
        CancellationToken ct = default)
    {
        var stream = new FileStream(destination, FileMode.Create, FileAccess.Write);
        try
        {
            // Unlike DownloadSignatureAsync, this request keeps the default timeout rather than
            // one hour.
            await ApiClient.DownloadAsync($"download/{operationId}/compressed", null, stream, true, ct, options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
            });
            return File.Exists(destination);
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }
    public async Task<string?> GetPresignedUplioadUrlAsync(string fileName, CancellationToken ct = default)
    {
        return await ApiClient.PostAsync<string?,string?>($"/public-stream/v1/logs/agent/upload/presigned-url?objectId={fileName}", null, "", ct, options =>
        {
            ConfigureStreamApiRequestDefaultOptions(options);
            // The exact URI is built on Constants.PublicStreamingBaseAddress with the same path
            // and objectId query as the relative route passed above.
            options.SetExactRequestUri($"{Constants.PublicStreamingBaseAddress}v1/logs/agent/upload/presigned-url?objectId={fileName}");
        });
    }
}
