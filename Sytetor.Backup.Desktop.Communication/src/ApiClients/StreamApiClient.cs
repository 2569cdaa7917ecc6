/*
 * Uploads backup files and their signatures to a streaming service, either as one stream or in
 * multipart form, and downloads versions and signatures to local files. Each method builds a
 * relative path, sends it through the injected API client under the service URI and base address
 * set in the constructor, and first applies the shared defaults from
 * ConfigureStreamApiRequestDefaultOptions. A multipart upload runs in order: init returns an
 * upload id, parts are sent by operation id, upload id and part number, then the upload is
 * finalized or cancelled. Finalizing a file upload polls a status endpoint while the server still
 * reports processing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Stream;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

public class StreamApiClient : ApiClientBase, IStreamApiClient
{
    /// <summary>
    /// The base gets a function returning the fixed service path. The base address comes from
    /// runtime configuration unless that value is null, empty or whitespace, in which case the
    /// built-in constant is used.
    /// </summary>
    public StreamApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient) : base(lifetimeScope, apiClient, config => "stream/v1/files/agent")
    {
        ApiClient.ServiceUri = "stream/v1/files/agent";
        ApiClient.BaseAddress = string.IsNullOrWhiteSpace(Context.Runtime.Configuration.StreamApiBaseAddress)
            ? Constants.StreamApiBaseAddress
            : Context.Runtime.Configuration.StreamApiBaseAddress;
    }

    /// <summary>
    /// These are shared defaults for every request here: the data wrapper is off, exceptions are
    /// handled outside the API client, and retries are set to zero. Callers apply them first and
    /// then set their own options, so later settings win.
    /// </summary>
    private void ConfigureStreamApiRequestDefaultOptions(ApiRequestOptions options)
    {
        options.UseDataWrapper = false;
        options.ExceptionsHandledExternally = true;
        options.NumberOfRetries = 0;
    }

    public async Task<string?> UploadFileAsync(string operationId, Stream file, bool compressContent,
        CancellationToken ct = default)
    {
        // The path has the form upload/{operationId}/compressedV2. Chunked sending and the
        // one-hour timeout are set after the defaults, so a large stream is not cut off by a
        // shorter timeout.
        var result = await ApiClient.UploadStreamAsync("upload/" + operationId + "/compressedV2",
            file, compressContent: compressContent, ct: ct,
            configurator: options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.SendContentChunked = true;
                options.RequestTimeout = TimeSpan.FromHours(1);
            });
        Logger.LogDebug("upload stream {OperationId}. Result: {Result}", operationId, result);
        return result;
    }

    public async Task<string?> InitMultiPartUploadAsync(string operationId,
        CancellationToken ct = default)
    {
        var result = await ApiClient.PostAsync<string>("upload/" + operationId + "/init",
            queryParameters: null, requestBody: string.Empty, configurator: ConfigureStreamApiRequestDefaultOptions,
            ct: ct);
        // The returned upload id may come back wrapped in JSON quotes, so a response of "\"abc\""
        // becomes abc. A null result stays null.
        return result?.Trim('"');
    }

    public async Task<string?> UploadPartAsync(UploadPartInfo partInfo,
        CancellationToken ct = default)
    {
        // The part length in the path is read from PartContent.Length, so the stream must be able
        // to report its length. For example, part 3 of 5 MiB gives
        // upload/{op}/{uploadId}/3/5242880.
        var requestUri =
            $"upload/{partInfo.OperationId}/{partInfo.UploadId}/{partInfo.PartNumber}/{partInfo.PartContent.Length}";
        var result = await ApiClient.UploadStreamAsync(requestUri, partInfo.PartContent, compressContent: false,
            ct: ct, configurator: options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.SendContentChunked = true;
                options.RequestTimeout = TimeSpan.FromHours(1);
            });
        return result?.Trim('"');
    }
    
    public async Task<bool> FinalizeUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default)
    {
        var result =
            await ApiClient.PostAsync<string, FinalizeUploadInfo>(
                "upload/" + info.OperationId + "/finalizeV2", null, info,
                configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);

        Logger.LogDebug("Multipart upload finalization result: {Result}", result);
        // Polling stops ten minutes after the first finalize response, measured with local time.
        var finalizeIterationStart = DateTime.Now;
        var finalizeIterationEnd = finalizeIterationStart.AddMinutes(10);
        
        // The loop runs only while the result text contains "processing" in any letter case and
        // the deadline has not passed. A null result ends the loop at once.
        while (result is not null && ( result.ToLowerInvariant().Contains("processing") && DateTime.Now < finalizeIterationEnd))
        {
            Logger.LogDebug("The long-running termination process will be checked again after 5 seconds..");
            
            // The five-second wait uses the cancellation token, so cancelling stops polling at the
            // delay as well as during the status request.
            await Task.Delay(TimeSpan.FromSeconds(5),ct);
            result =
                await ApiClient.GetAsync<string>(
                    $"upload/{info.OperationId}/{info.UploadId}/finalizeStatus", null,
                    configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);
            Logger.LogDebug("Multipart upload finalization result: {Result}", result);
        }

        // The method returns true only when the last response contains "success". It returns false
        // for a null result or for any other text, including a response that was still processing
        // when the deadline passed.
        return result?.ToLowerInvariant().Contains("success") ?? false;
    }

    public async Task CancelMultipartUploadAsync(string operationId, string uploadId,
        CancellationToken ct = default)
    {
        await ApiClient.DeleteAsync("upload/" + operationId + "/" + uploadId,
            queryParameters: null,
            configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);
    }

    public async Task<string> UploadSignatureAsync(string operationId, Stream signature,
        CancellationToken ct = default)
    {
        // The third argument is passed as true, so signature content goes through the client's
        // compression path, unlike multipart parts.
        var result = await ApiClient.UploadStreamAsync("upload/" + operationId + "/signature", signature,
            true, ct,
            configurator: options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.SendContentChunked = true;
                options.RequestTimeout = TimeSpan.FromHours(1);
            });
        // The raw response is turned into a fixed "success" or "fail" by checking for "uploaded"
        // in any letter case.
        return result.ToLowerInvariant().Contains("uploaded") ? "success" : "fail";
    }

    public async Task<string?> InitMultiPartSignatureUploadAsync(string operationId, CancellationToken ct = default)
    {
        // This uses the same init step as file uploads but under the signature_multipart path, so
        // signature upload ids and file upload ids are kept apart.
        var result = await ApiClient.PostAsync<string>(
            "upload/signature_multipart/" + operationId + "/init",
            queryParameters: null, requestBody: string.Empty, configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);
        return result?.Trim('"');
    }

    public async Task<string?> UploadSignaturePartAsync(UploadPartInfo partInfo,
        CancellationToken ct = default)
    {
        var requestUri =
            $"upload/signature_multipart/{partInfo.OperationId}/{partInfo.UploadId}/{partInfo.PartNumber}/{partInfo.PartContent.Length}";
        var result = await ApiClient.UploadStreamAsync(requestUri,
            partInfo.PartContent, compressContent: false,
            ct: ct, configurator: options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.SendContentChunked = true;
                options.RequestTimeout = TimeSpan.FromHours(1);
            });
        return result?.Trim('"');
    }

    public async Task<bool> FinalizeSignatureUploadAsync(FinalizeUploadInfo info, CancellationToken ct = default)
    {
        // Unlike FinalizeUploadAsync, there is no status polling here. Only this single response
        // decides the result, by checking for "success" in any letter case.
        var result =
            await ApiClient.PostAsync<string, FinalizeUploadInfo>(
                "upload/signature_multipart/" + info.OperationId + "/finalize", null, info,
                configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);
        Logger.LogDebug("Completed multipart result: {Result}", result);
        return result.ToLowerInvariant().Contains("success");
    }

    public async Task CancelMultipartSignatureUploadAsync(string operationId, string uploadId,
        CancellationToken ct = default)
    {
        await ApiClient.DeleteAsync(
            "upload/signature_multipart/" + operationId + "/" + uploadId,
            queryParameters: null,
            configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);
    }

    public async Task TerminateUploadAsync(string operationId, CancellationToken ct = default)
    {
        // Sends a DELETE to the terminate path. It takes only the operation id, while the cancel
        // methods also take an upload id.
        await ApiClient.DeleteAsync("upload/" + operationId + "/terminate",
            queryParameters: null,
            configurator: ConfigureStreamApiRequestDefaultOptions, ct: ct);
    }

    public async Task<bool> DownloadSignatureAsync(string operationId, string destination,
        TimeSpan maxInactivityDurationAllowed = default,
        CancellationToken ct = default)
    {
        {
            // FileMode.Create replaces any existing file. The inner block disposes the stream
            // before File.Exists runs, so the file is closed first. The file is created when the
            // stream opens, so the result shows that the file exists, not how much was written.
            await using var stream = new FileStream(destination, FileMode.Create, FileAccess.Write);
            await ApiClient.DownloadAsync("download/signature/" + operationId,
                null, stream,
                decompress: true, ct: ct,
                configurator: options =>
                {
                    ConfigureStreamApiRequestDefaultOptions(options);
                    options.RequestTimeout = TimeSpan.FromHours(1);
                });
        }

        return File.Exists(destination);
    }

    public async Task<bool> DownloadVersionAsync(string operationId, string destination,
        TimeSpan maxInactivityDurationAllowed = default, Action<long>? onBytesWritten = null,
        CancellationToken ct = default)
    {
        {
            await using var stream = new FileStream(destination, FileMode.Create, FileAccess.Write);
            // A WriteProgressStream wrapper is added only when a callback is given, so each write
            // reports its byte count. Both streams are disposed at the end of the block, in
            // reverse order.
            await using Stream outputStream = onBytesWritten is null ? stream : new WriteProgressStream(stream) {OnBytesWritten = onBytesWritten};
            await ApiClient.DownloadAsync("download/" + operationId + "/compressed",
                null, outputStream,
                decompress: true, ct: ct,
                configurator: ConfigureStreamApiRequestDefaultOptions);
        }

        return File.Exists(destination);
    }

    public async Task<string?> GetPresignedUplioadUrlAsync(string fileName,
        CancellationToken ct = default)
    {
        // SetExactRequestUri replaces the relative path with a full address built from the public
        // streaming base address, so this request bypasses the base address and service URI set in
        // the constructor.
        return await ApiClient.PostAsync<string, string>(
            $"/public-stream/v1/logs/agent/upload/presigned-url?objectId={fileName}",
            queryParameters: null, requestBody: string.Empty, configurator: options =>
            {
                ConfigureStreamApiRequestDefaultOptions(options);
                options.SetExactRequestUri(Constants.PublicStreamingBaseAddress +
                                           $"v1/logs/agent/upload/presigned-url?objectId={fileName}");
            }, ct: ct);
    }
}
