/*
 * Talks to the USN stream service through two API clients. The upload client handles single
 * uploads, multipart init, parts and finalization. The base ApiClient handles download prepare,
 * terminate and metadata calls. Part-by-part downloads skip both clients and build raw
 * HttpWebRequests against the stream API base address, sending the runtime cloud service token as
 * a bearer header. Each client call applies one shared options callback, and DownloadAsync calls
 * DownloadTerminateAsync itself after fetching.
 */
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.CommunicationModule;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using System.Net;

namespace Sytetor.Backup.Desktop.Communication.ApiClients;

using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Net.Security;
using ZstdNet;

public class UsnStreamApiClient : ApiClientBase, IUsnStreamApiClient
{
    /// <summary>
    /// Second client, set to the upload base address in the constructor; each upload call goes
    /// through it, while ApiClient from the base class serves the download calls.
    /// </summary>
    private IApiClient _usnStreamUploadApiClient;

    /// <summary>
    /// Both clients get an empty ServiceUri and their own base address: the injected apiClient
    /// becomes the download client and usnStreamApiClient the upload client.
    /// </summary>
    public UsnStreamApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient, IApiClient usnStreamApiClient) : base(lifetimeScope,
        apiClient, config => "")
    {
        apiClient.ServiceUri = "";
        apiClient.BaseAddress = Constants.UsnStreamApiBaseAddress;
        _usnStreamUploadApiClient = usnStreamApiClient;
        _usnStreamUploadApiClient.BaseAddress = Constants.UsnStreamUploadApiBaseAddress;
        _usnStreamUploadApiClient.ServiceUri = "";
    }

    /// <summary>
    /// Applied to each IApiClient call in this class, and some callers extend the timeout
    /// afterwards; it turns off the data wrapper, marks exceptions as handled externally and sets
    /// retries to zero.
    /// </summary>
    private void ConfigureUsnStreamApiRequestDefaultOptions(ApiRequestOptions options)
    {
        options.UseDataWrapper = false;
        options.ExceptionsHandledExternally = true;
        options.NumberOfRetries = 0;
    }

    public async Task<string> UploadAsync(string operationId, Stream file, bool compressContent,
        CancellationToken ct = default)
    {
        // Path is "upload/" plus the operation id, and compressContent is passed through
        // unchanged; the server's string reply is logged at debug level and returned.
        var result = await _usnStreamUploadApiClient.UploadStreamAsync("upload/" + operationId, file, compressContent, ct,
                                                           ConfigureUsnStreamApiRequestDefaultOptions);

                                                       Logger.LogDebug("upload stream {OperationId}. Result: {Result}", operationId, result);


        return result;
    }


    public async Task<string> UploadPrepareAsync(string operationId, CancellationToken ct = default)
    {
        // Opens a multipart upload for the operation with an empty-bodied POST and returns the
        // string reply unchanged.
        return await _usnStreamUploadApiClient.PostAsync<string>("upload/multipart/init/" + operationId,
            null, "", ct, ConfigureUsnStreamApiRequestDefaultOptions);
    }

    public async Task<string> UploadMultipartAsync(string operationId, Stream file, long partNumber, bool compressContent,
        CancellationToken ct = default)
    {
        // Each part has its own path, e.g. operation "abc" part 3 goes to
        // "upload/multipartV2/abc/3"; the defaults run first so the one-hour timeout set after
        // them wins.
        var result = await _usnStreamUploadApiClient.UploadStreamAsync($"upload/multipartV2/{operationId}/{partNumber}", file, compressContent, ct,
                                                           options =>
                                                           {
                                                               ConfigureUsnStreamApiRequestDefaultOptions(options);
                                                               options.RequestTimeout = TimeSpan.FromHours(1);
                                                           });
                                                       Logger.LogDebug("upload stream {OperationId}. Result: {Result}", operationId, result);


        return result;
    }


    public async Task<bool> UploadMultipartFinalizeAsSuccessfulAsync(string operationId, Stream metaDataStream, bool compressContent,
        CancellationToken ct = default)
    {
        // Sends the metadata stream to close a multipart upload with the timeout raised to six
        // hours; true just means the client returned a non-null result.
        var result = await _usnStreamUploadApiClient.UploadStreamAsync("upload/multipart/terminate/success/" + operationId,
            metaDataStream, compressContent, ct, options =>
            {
                ConfigureUsnStreamApiRequestDefaultOptions(options);
                options.RequestTimeout = TimeSpan.FromHours(6);
            });
        Logger.LogDebug("Completed multipart result: {Result}", result);

        return result != null;
    }

    public async Task<bool> UploadMultipartFinalizeAsUnsuccessfulAsync(string operationId,
        CancellationToken ct = default)
    {
        // Marks a multipart upload as failed with an empty POST; true when a non-null reply came
        // back.
        var result = await _usnStreamUploadApiClient.PostAsync<string>("upload/multipart/terminate/failed/" + operationId,
                                                           null, "", ct, ConfigureUsnStreamApiRequestDefaultOptions);
        Logger.LogDebug("Completed multipart result: {Result}", result);

        return result != null;
    }

    public async Task<bool> UploadFinalizeAsSuccessfulAsync(string operationId, Stream metaDataStream, bool compressContent,
        CancellationToken ct = default)
    {
        // Single-stream counterpart of the multipart success finalize: same metadata upload and
        // six-hour timeout, under "upload/terminate/success/".
        var result = await _usnStreamUploadApiClient.UploadStreamAsync("upload/terminate/success/" + operationId,
                                                           metaDataStream, compressContent, ct,
                                                           options =>
                                                           {
                                                               ConfigureUsnStreamApiRequestDefaultOptions(options);
                                                               options.RequestTimeout = TimeSpan.FromHours(6);
                                                           });
        Logger.LogDebug("Completed multipart result: {Result}", result);

        return result != null;
    }

    public async Task<bool> UploadFinalizeAsUnsuccessfulAsync(string operationId, CancellationToken ct = default)
    {
        // Posts an empty body to this failed-termination path for the operation; returns whether a
        // reply came back.
        var result = await _usnStreamUploadApiClient.PostAsync<string>("upload/terminate/multipart/failed/" + operationId,
                                                           null, "", ct, ConfigureUsnStreamApiRequestDefaultOptions);
        Logger.LogDebug("Completed multipart result: {Result}", result);

        return result != null;
    }


    public async Task<bool> DownloadPrepareAsync(string operationId, CancellationToken ct = default)
    {
        // Download calls use the base ApiClient and pass the operation id as a query parameter
        // rather than a path segment.
        var result =
            await ApiClient.PostAsync<string>("download/prepare/?operationId=" + operationId, null, "", ct, ConfigureUsnStreamApiRequestDefaultOptions);
        return result != null;
    }

    public async Task<bool> DownloadDatabasePrepareAsync(string operationId, CancellationToken ct = default)
    {
        var result = await ApiClient.PostAsync<string>($"download/sql/prepare/?operationId=" + operationId, null, "", ct, ConfigureUsnStreamApiRequestDefaultOptions);
        return result != null;
    }


    /// <summary>
    /// When downloadStream is null, a file is created at downloadPath and owned here. Success is
    /// judged by whether every part was copied and that file exists afterwards. With a caller-supplied stream, the
    /// method returns true only if a file already sits at downloadPath.
    /// </summary>
    public async Task<bool> DownloadAsync(string operationId, Stream? downloadStream, string downloadPath, CancellationToken ct = default)
    {
        // A null downloadStream makes this method create or truncate a file at downloadPath;
        // either way the outer finally disposes the destination, caller-supplied streams included.
        var downloadDestinationStream = downloadStream ?? new FileStream(downloadPath, FileMode.Create, FileAccess.Write);
        try
        {
            try
            {
                // lastPartNumber is the next part to request, starting at 0; totalPartCount stays
                // 0 until the first response reports it, which makes the loop run at least once.
                int lastPartNumber = 0;
                int totalPartCount = 0;

                // Trace with a reported count of 3: parts 0, 1 and 2 are fetched, lastPartNumber
                // reaches 3 and the loop ends. Each response overwrites totalPartCount, so the
                // latest reported value governs.
                while (totalPartCount == 0 || totalPartCount > lastPartNumber)
                {
                    Logger.LogDebug("Current Part is : {LastPartNumber}", lastPartNumber);
                    // Requests the part with compression_type=none, and its bytes are appended
                    // as-is with no decompression step, unlike DownloadPartAsync.
                    var request = WebRequest.CreateHttp(Constants.UsnStreamApiBaseAddress + $"download/advance/?operationId={operationId}&part_number={lastPartNumber}&compression_type=none");
                    request.Headers.Add("Authorization", $"Bearer {Context.Runtime.CloudServiceToken}");
                    request.Method = "POST";
                    var response = (HttpWebResponse)await request.GetResponseAsync();
                    var responseStream = response.GetResponseStream();
                    // A missing or non-numeric total_part_count header throws here and lands in
                    // the catch, so the download reports false.
                    totalPartCount = int.Parse(response.Headers["total_part_count"]!);

                    Logger.LogDebug("TotalPart Count is : {TotalPartCount}", totalPartCount);

                    // The cancellation token reaches only this copy; the request itself is sent
                    // without it.
                    await responseStream.CopyToAsync(downloadDestinationStream, 81920, ct);
                    responseStream.Close();
                    lastPartNumber++;
                }

                Logger.LogWarning($"Usn overall download completed..");
                downloadDestinationStream.Close();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "USN File download failed!");
                // The finally below still runs before this value is returned, so the download is
                // terminated on failure too.
                return false;
            }
            finally
            {
                // Runs on success and failure alike; an exception thrown here propagates out of
                // the method after the outer finally disposes the stream.
                await DownloadTerminateAsync(operationId, ct);
            }

            return File.Exists(downloadPath);
        }
        finally
        {
            if (downloadDestinationStream != null)
                await downloadDestinationStream.DisposeAsync();
        }
    }

    public async Task<bool> DownloadTerminateAsync(string operationId, CancellationToken ct = default)
    {
        var result = await ApiClient.PostAsync<string>("download/terminate/?operationId=" + operationId, null, "", ct, ConfigureUsnStreamApiRequestDefaultOptions);
        return result != null;
    }

    public async Task<bool> DownloadMetaDataAsync(string operationId, string destination, CancellationToken ct = default)
    {
        // The destination file is created or truncated before the request; an exception from
        // DownloadPostAsync propagates after the stream is disposed.
        var stream = new FileStream(destination, FileMode.Create, FileAccess.Write);
        try
        {
            await ApiClient.DownloadPostAsync("download/metadata/?operationId=" + operationId, null, stream,
                false, ct, ConfigureUsnStreamApiRequestDefaultOptions);
            return File.Exists(destination);
        }
        finally
        {
            if (stream != null!)
                await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Fetches one part directly, requesting zstd, and returns it fully decompressed in memory; any
    /// failure is logged and yields an empty array instead of an exception.
    /// </summary>
    public async Task<byte[]> DownloadPartAsync(string operationId, int partNumber)
    {
        // Fixed to true, so the URL always asks for zstd and Decompress always takes its zstd
        // branch.
        var isZstdCompressed = true;
        var url = $"download/advance/?operationId={operationId}&part_number={partNumber}&compression_type={(isZstdCompressed ? "zstd" : "none")}";

        var request = WebRequest.CreateHttp(Constants.UsnStreamApiBaseAddress + url);
        request.Headers.Add("Authorization", $"Bearer {Context.Runtime.CloudServiceToken}");
        request.Method = "POST";

        try
        {
            var response = (HttpWebResponse)await request.GetResponseAsync();
            var responseStream = response.GetResponseStream();
            var decompressedContent = Decompress(responseStream, isZstdCompressed);
            responseStream.Close();

            return decompressedContent;
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.InternalServerError)
        {
            Logger.LogError(ex, "Error 500: Internal Server Error while downloading part {PartNumber} for operation {OperationId}", partNumber, operationId);
            return new byte[0];
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "An error occurred while downloading part {PartNumber} for operation {OperationId}", partNumber, operationId);
            return new byte[0];
        }
    }


    /// <summary>
    /// Reads the whole input into one array: copied as-is when not compressed, otherwise read
    /// through a ZstdNet DecompressionStream, so memory use grows with the decompressed size.
    /// </summary>
    internal static byte[] Decompress(Stream input,bool isZstdCompressed)
    {
        if (!isZstdCompressed)
        {
            using var originalStream = new MemoryStream();
            input.CopyTo(originalStream);
            return originalStream.ToArray();
        }

        using var decompressStream = new DecompressionStream(input);
        using var ms = new MemoryStream();
        decompressStream.CopyTo(ms);
        return ms.ToArray();
    }
}
