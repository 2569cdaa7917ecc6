/*
 * Sends REST calls to a cloud service over HTTP, building each request with the same headers, JSON
 * body and URI rules, and turning failed responses into logged, optionally published activity
 * exceptions. Each public verb method builds its request through CreateApiClientRequest. It then
 * sends it through GetResponseAsync or one of the file transfer executors. The handled variants
 * finally pass the result to HandleApiClientResponse. All sending funnels into
 * SendHttpMessageAsync, which retries by status rules and builds a new connection provider,
 * handler and HttpClient for every attempt, disconnecting the provider afterwards. SSL options are
 * decided once per process in the static constructor and shared by every handler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using Newtonsoft.Json;
using Serilog;
using HttpConnectionProviderType = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.HttpConnectionProvider;
using ConfigurationSslApplicationProtocol = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.SslApplicationProtocol;

namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient;

/// <summary>
///     Instantiate an api client from this class which is opinionated for
///     use world-wide which includes implementing requests with the most common
///     api retry rules.
///     For more information on how protocol layer chooses the best connection on
///     different os platform,
///     refer to <see cref="IHttpConnectionProvider" />
/// </summary>
/// <param name="lifetimeScope"></param>
/// <param name="apiRequestOptions"></param>
public class ApiClient : ComponentBase<ICommunicationContext>, IApiClient
{
    /// <summary>
    /// Retry rules tried before the per-request fallback rule; the first one whose Matches call
    /// accepts the latest response and request is used. With the 502 rule a request may be sent up
    /// to 6 times, 60 seconds apart; the 500 rule pairs that status with PUT and a message
    /// fragment, allowing up to 4 sends 5.1 seconds apart.
    /// </summary>
    private static readonly ApiRequestRetryRule[] CommonApiFailuresToRetry =
    {
        new()
        {
            // The remote server may be in flux, likely down as well.
            Name = "Generic Gateway Timeout Rule",
            StatusCode = HttpStatusCode.BadGateway,
            RetryCount = 5,
            RetryDelay = TimeSpan.FromSeconds(60)
        },
        new()
        {
            // A certain database queries are made to hold item locks to avert data corruption during communication,
            // Therefore a delayed retry is specified below.
            Name = "Database Backup Task Update Item Lock Exception Retry Rule",
            StatusCode = HttpStatusCode.InternalServerError,
            RetryCount = 3,
            RetryDelay = TimeSpan.FromSeconds(5.1),
            MessageContains = "Item Lock Exception",
            RequestMethod = HttpMethod.Put
        }
    };
    
    /// <summary>
    /// Compresses upload bodies and decompresses download bodies when a request has UseCompression
    /// set.
    /// </summary>
    readonly IStreamCompressor _streamCompressor;

    /// <summary>
    ///     The underlying option that is used when instantiating <see cref="HttpRequestMessage" />.
    /// </summary>
    readonly ApiRequestOptions _defaultRequestOptions;

    /// <summary>
    ///     The base url of the service where the instantiated client will negotiate with
    ///     the remote server.
    /// </summary>
    public virtual string ServiceUri { get; set; }

    /// <summary>
    ///     The base address of the service, a domain name is likely what is expected in
    ///     here.
    /// </summary>
    public virtual string BaseAddress { get; set; }
    /// <summary>
    /// Set once by the static constructor, true only when one of its three configuration tests
    /// passes; when true every handler receives SslOptions.
    /// </summary>
    protected static readonly bool RequiresSslOptionsCustomization;
    /// <summary>
    /// Built once and shared by all handlers created by any instance; null when no customization is
    /// needed.
    /// </summary>
    protected static readonly SslClientAuthenticationOptions SslOptions;

    /// <summary>
    /// The options instance passed here is kept and reused by GetRequestOptions whenever no
    /// configurator is given, so it is shared, and modified, across this client's requests.
    /// </summary>
    public ApiClient(ILifetimeScope lifetimeScope, IStreamCompressor streamCompressor, ApiRequestOptions apiRequestOptions)
        : base(lifetimeScope)
    {
        _streamCompressor = streamCompressor;
        _defaultRequestOptions = apiRequestOptions;
    }

    /// <inheritdoc />
    public async Task<TResponse?> GetAsync<TResponse>(string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TResponse : class
    {
        // GET sends no body: a null body makes CreateApiClientRequest attach an empty JSON string
        // content.
        using var apiClientRequest = CreateApiClientRequest<TResponse, string>(resource, HttpMethod.Get, DataFormat.Json, queryParameters, null, false, configurator);
        var response = await GetResponseAsync<TResponse, string>(apiClientRequest, ct);

        // Returns the deserialized data on success; on failure it returns default unless the
        // options allow data from failed responses, or throws when the options say exceptions are
        // handled externally.
        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<TItem?> PostAsync<TItem>(string resource,
        Dictionary<string, object> queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TItem : class
    {
        using var apiClientRequest = CreateApiClientRequest<TItem, TItem>(resource, HttpMethod.Post, DataFormat.Json, queryParameters, requestBody, false, configurator);
        var response = await GetResponseAsync<TItem, TItem>(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<TResponse?> PostAsync<TResponse, TRequestBody>(string resource,
        Dictionary<string, object> queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TResponse : class
    {
        using var apiClientRequest = CreateApiClientRequest<TResponse, TRequestBody>(resource, HttpMethod.Post, DataFormat.Json, queryParameters, requestBody, false, configurator);
        var response = await GetResponseAsync<TResponse, TRequestBody>(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<TItem?> PutAsync<TItem>(string resource,
        Dictionary<string, object>? queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TItem : class
    {
        using var apiClientRequest = CreateApiClientRequest<TItem, TItem>(resource, HttpMethod.Put, DataFormat.Json, queryParameters, requestBody, false, configurator);
        var response = await GetResponseAsync<TItem, TItem>(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<TResponse?> PutAsync<TResponse, TRequestBody>(string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TResponse : class
    {
        using var apiClientRequest = CreateApiClientRequest<TResponse, TRequestBody>(resource, HttpMethod.Put, DataFormat.Json, queryParameters, requestBody, false, configurator);
        var response = await GetResponseAsync<TResponse, TRequestBody>(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        // The empty string is neither null nor a Stream, so Json.NET serializes it and the DELETE
        // body becomes the JSON literal "" (two quote characters).
        using var apiClientRequest = CreateApiClientRequest<string, string>(resource, HttpMethod.Delete, DataFormat.Json, queryParameters, string.Empty, false, configurator);
        var response = await GetResponseAsync<string, string>(apiClientRequest, ct);

        // The non-generic handler only reports success as true or false, so no response data is
        // read for this overload.
        return HandleApiClientResponse((ApiClientResponse)response);
    }

    /// <inheritdoc />
    public async Task<TItem?> DeleteAsync<TItem>(string resource,
        Dictionary<string, object>? queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TItem : class
    {
        using var apiClientRequest = CreateApiClientRequest<TItem, TItem>(resource, HttpMethod.Delete, DataFormat.Json, queryParameters, requestBody, false, configurator);
        var response = await GetResponseAsync<TItem, TItem>(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<ApiClientResponse<TResponse>> GetWithoutResponseHandlingAsync<TResponse>(string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TResponse : class
    {
        using var apiClientRequest = CreateApiClientRequest<TResponse, string>(resource, HttpMethod.Get, DataFormat.Json, queryParameters, null, false, configurator);
        // Returns the raw wrapped response without HandleApiClientResponse, so failures here are
        // neither thrown, logged nor published.
        return await GetResponseAsync<TResponse, string>(apiClientRequest, ct);
    }

    /// <inheritdoc />
    public async Task<ApiClientResponse<TItem>> PostWithoutResponseHandlingAsync<TItem>(string resource,
        Dictionary<string, object>? queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TItem : class
    {
        using var apiClientRequest = CreateApiClientRequest<TItem, TItem>(resource, HttpMethod.Post, DataFormat.Json, queryParameters, requestBody, false, configurator);
        return await GetResponseAsync<TItem, TItem>(apiClientRequest, ct);
    }

    /// <inheritdoc />
    public async Task<ApiClientResponse<TResponse>> PostWithoutResponseHandlingAsync<TResponse, TRequestBody>(string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TResponse : class
    {
        using var apiClientRequest = CreateApiClientRequest<TResponse, TRequestBody>(resource, HttpMethod.Post, DataFormat.Json, queryParameters, requestBody, false, configurator);
        return await GetResponseAsync<TResponse, TRequestBody>(apiClientRequest, ct);
    }

    /// <inheritdoc />
    public async Task<ApiClientResponse<TItem>> PutWithoutResponseHandlingAsync<TItem>(string resource,
        Dictionary<string, object>? queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TItem : class
    {
        using var apiClientRequest = CreateApiClientRequest<TItem, TItem>(resource, HttpMethod.Put, DataFormat.Json, queryParameters, requestBody, false, configurator);
        return await GetResponseAsync<TItem, TItem>(apiClientRequest, ct);
    }

    /// <inheritdoc />
    public async Task<ApiClientResponse<TResponse>> PutWithoutResponseHandlingAsync<TResponse, TRequestBody>(string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
        where TResponse : class
    {
        using var apiClientRequest = CreateApiClientRequest<TResponse, TRequestBody>(resource, HttpMethod.Put, DataFormat.Json, queryParameters, requestBody, false, configurator);
        return await GetResponseAsync<TResponse, TRequestBody>(apiClientRequest, ct);
    }

    /// <inheritdoc />
    public async Task<ApiClientResponse> DeleteWithoutResponseHandlingAsync(string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        using var apiClientRequest = CreateApiClientRequest<string, string>(resource, HttpMethod.Delete, DataFormat.Json, queryParameters, string.Empty, false, configurator);
        return await GetResponseAsync<string, string>(apiClientRequest, ct);
    }

    /// <inheritdoc />
    public async Task<bool> DownloadAsync(string resource,
        Dictionary<string, object> queryParameters,
        string downloadPath,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        // FileMode.Create truncates any existing file, so a non-success response leaves an empty
        // file at downloadPath; the stream is closed when the method returns.
        await using var downloadStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // The target stream travels as RequestBody; Stream bodies get empty JSON content, and
        // ExecuteDownloadAsync writes the response body into it.
        using var apiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Get, DataFormat.Json, queryParameters, downloadStream, false, configurator);

        var response = await ExecuteDownloadAsync(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<bool> DownloadAsync(string resource,
        Dictionary<string, object> queryParameters,
        Stream downloadStream,
        bool decompress,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        // decompress becomes UseCompression, which makes ExecuteDownloadAsync decompress with the
        // globally configured algorithm instead of copying raw bytes.
        using var apiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Get, DataFormat.Json, queryParameters, downloadStream, decompress, configurator);
        var response = await ExecuteDownloadAsync(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<bool> DownloadPostAsync(string resource,
        Dictionary<string, object> queryParameters,
        Stream downloadStream,
        bool decompress,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        // Same flow as the GET download but sent as POST; the outgoing body is still empty because
        // the stream is treated as the download target.
        using var apiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Post, DataFormat.Json, queryParameters, downloadStream, decompress, configurator);
        var response = await ExecuteDownloadAsync(apiClientRequest, ct);

        return HandleApiClientResponse(response);
    }

    /// <inheritdoc />
    public async Task<string?> UploadStreamAsync(string resource,
        Stream upStream,
        bool compressContent = true,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        // The GET passed here is replaced in ExecuteUploadAsync by the options' method or POST, so
        // uploads go out as POST unless the options name another method.
        using var apiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Get, DataFormat.Json, null, upStream, compressContent, configurator);
        var response = await ExecuteUploadAsync(apiClientRequest, ct);

        // Returns the response body text on success, default otherwise unless failed data is
        // allowed.
        return HandleApiClientResponse(response);
    }

    /// <summary>
    ///     This is the main method that will handle the request and return the
    ///     response from the remote server.
    /// </summary>
    /// <param name="apiClientRequest"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TResponse">The type expected in response from the server.</typeparam>
    /// <typeparam name="TRequestBody">
    ///     The type of request body that is being sent to the server.
    ///     Leave it blank if no request body is being sent.
    /// </typeparam>
    /// <returns></returns>
    protected virtual async Task<ApiClientResponse<TResponse>> GetResponseAsync<TResponse, TRequestBody>(ApiClientRequest<TResponse, TRequestBody> apiClientRequest, CancellationToken ct = default)
    {
        try
        {
            // ResponseContentRead buffers the whole body before SendHttpMessageAsync returns, and
            // the message is disposed when this block ends.
            using var response = await SendHttpMessageAsync(apiClientRequest, HttpCompletionOption.ResponseContentRead, null, ct);
            return response.ToApiClientResponse<TResponse>(apiClientRequest);
        }
        catch (Exception ex)
        {
            // Any exception from sending or converting, including a TLS failure rethrown after the
            // last attempt, becomes a 417 ExpectationFailed response carrying the exception, so
            // callers see errors as responses rather than throws.
            return Extensions.ToApiClientResponse<TResponse>(default, HttpStatusCode.ExpectationFailed, apiClientRequest, "No response!", "No response!", ex);
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="apiClientRequest"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    protected virtual async Task<ApiClientResponse<bool>> ExecuteDownloadAsync(
        ApiClientRequest<bool, Stream> apiClientRequest,
        CancellationToken ct = default)
    {
        // Marks the request as a download so the connect callback in CreateHttpMessageHandler can
        // enable read throttling and timeout monitoring.
        apiClientRequest.FileTransferType = FileTransferType.Download;
        // Example: if the options keep the default timeout, Timeout becomes int.MaxValue
        // milliseconds (about 24.8 days) so long downloads are not cut off; a custom 600-second
        // timeout gives 600000, which also turns on the StreamBase monitoring in the connect
        // callback.
        apiClientRequest.Timeout = apiClientRequest.Preferences.RequestTimeout == _defaultRequestOptions.RequestTimeout ? int.MaxValue : (int)apiClientRequest.Preferences.RequestTimeout.TotalMilliseconds;
        apiClientRequest.ContinueTimeout = apiClientRequest.Timeout;
        apiClientRequest.ReadWriteTimeout = apiClientRequest.Timeout;
        apiClientRequest.KeepAlive = true;

        // ResponseHeadersRead returns once headers arrive, so this callback streams the body into
        // the target while the connection is still open, before the provider is disconnected.
        var httpResponse = await SendHttpMessageAsync(apiClientRequest, HttpCompletionOption.ResponseHeadersRead, async httpResponseMessage =>
        {
            // On an error status nothing is written, and the error body stays unread on the
            // response.
            if (!httpResponseMessage.IsSuccessStatusCode)
                return;

            await using var contentStream = await httpResponseMessage.Content.ReadAsStreamAsync(ct);

            if (apiClientRequest.UseCompression)
            {
                // Decompresses straight from the network stream into the caller's stream using the
                // global compression algorithm.
                await _streamCompressor.DecompressAsync(contentStream, apiClientRequest.RequestBody, options => options.Algorithm = Context.Configuration.GlobalPolicy.FileCompressionAlgorithm);
            }
            else
            {
                await contentStream.CopyToAsync(apiClientRequest.RequestBody, ct);
                // Flushes so buffered bytes reach the target, such as the file, before the method
                // returns.
                await apiClientRequest.RequestBody.FlushAsync(ct);
            }
        }, ct);

        // After a successful transfer the body has been consumed, so the content is replaced by
        // the JSON literal true, letting ToApiClientResponse<bool> yield true as Data.
        if (httpResponse is {IsSuccessStatusCode: true})
            httpResponse.Content = JsonContent.Create(true);

        // Non-success responses keep their original content, which carries the server's error
        // text.
        return httpResponse.ToApiClientResponse<bool>(apiClientRequest);
    }

    /// <summary>
    /// </summary>
    /// <param name="apiClientRequest"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    protected virtual async Task<ApiClientResponse<string>> ExecuteUploadAsync(ApiClientRequest<bool, Stream> apiClientRequest,
        CancellationToken ct = default)
    {
        // Marks the request as an upload so the connect callback applies write throttling when
        // upload bandwidth is enabled.
        apiClientRequest.FileTransferType = FileTransferType.Upload;
        apiClientRequest.Method = apiClientRequest.Preferences.HttpMethod ?? HttpMethod.Post;
        apiClientRequest.KeepAlive = true;
        // Unlike downloads, uploads keep the timeout taken from the options.
        apiClientRequest.ContinueTimeout = apiClientRequest.Timeout;
        apiClientRequest.ReadWriteTimeout = apiClientRequest.Timeout;

        // Seek any content to the beginning, this is to ensure that if we are have
        // sent an empty stream or a stream that has been used before, we can send it again
        // from the beginning.
        apiClientRequest.RequestBody.Seek(0, SeekOrigin.Begin);

        // With compression the compressor returns a new stream; without it the caller's stream
        // itself is sent, and await using then disposes the caller's stream too.
        await using var contentStream = apiClientRequest.UseCompression
            ? await _streamCompressor.CompressAsync(apiClientRequest.RequestBody, options => options.Algorithm = Context.Configuration.GlobalPolicy.FileCompressionAlgorithm)!
            : apiClientRequest.RequestBody;

        // Resets the position of the stream actually sent, since a freshly compressed stream may
        // be positioned at its end.
        contentStream.Seek(0, SeekOrigin.Begin);


        // The stream is sent in 81920-byte buffer reads as a binary body, replacing the empty
        // placeholder content from CreateApiClientRequest.
        apiClientRequest.Content = new StreamContent(contentStream, 81920);
        apiClientRequest.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

        // NoRequestHeaders removes every default header, including Authorization and Accept.
        if (apiClientRequest.Preferences.NoRequestHeaders)
            apiClientRequest.Headers.Clear();

        using var httpResponse = await SendHttpMessageAsync(apiClientRequest, HttpCompletionOption.ResponseContentRead, null, ct);
        var apiClientResponse = httpResponse.ToApiClientResponse<string>(apiClientRequest);

        // Once a response has arrived, the caller's upload stream is disposed, so callers must not
        // reuse it.
        await apiClientRequest.RequestBody.DisposeAsync();

        return apiClientResponse;
    }

    /// <summary>
    /// </summary>
    /// <param name="configurator"></param>
    /// <returns></returns>
    protected virtual ApiRequestOptions GetRequestOptions(Action<ApiRequestOptions>? configurator)
    {
        // Without a configurator the shared default options object is reused and modified in
        // place; with one, a fresh object is created so the configurator's changes stay with this
        // request.
        var requestOptions = configurator == null ? _defaultRequestOptions : Context.MessageFactory.CreateApiRequestOptions();

        // The token is read from the runtime on every call, so a changed cloud token is picked up
        // by the next request.
        requestOptions.AccessToken = Context.Runtime.CloudServiceToken;
        // Bandwidth settings are only filled when unset, so values already stored on the shared
        // default instance are kept.
        requestOptions.DownloadBandwidth ??= Context.Runtime.DownloadBandwidth;
        requestOptions.UploadBandwidth ??= Context.Runtime.UploadBandwidth;

        // The configurator runs last and can override the token, bandwidth or any other option set
        // above.
        configurator?.Invoke(requestOptions);

        return requestOptions;
    }

    /// <summary>
    /// </summary>
    /// <param name="resource"></param>
    /// <param name="method"></param>
    /// <param name="queryParameters"></param>
    /// <param name="requestBody"></param>
    /// <param name="useCompression"></param>
    /// <param name="configurator"></param>
    /// <typeparam name="TExpectedResponse"></typeparam>
    /// <typeparam name="TRequestBody"></typeparam>
    /// <returns></returns>
    protected virtual ApiClientRequest<TExpectedResponse, TRequestBody?> CreateApiClientRequest<TExpectedResponse, TRequestBody>(string resource,
        HttpMethod method,
        DataFormat dataFormat,
        Dictionary<string, object>? queryParameters,
        TRequestBody? requestBody = default,
        bool useCompression = false,
        Action<ApiRequestOptions>? configurator = null)
    {
        var requestOptions = GetRequestOptions(configurator);

        // Example: resource "items" with {"a"=1,"b"="x"} becomes "items?a=1&b=x"; keys and values
        // are inserted as their string form with no escaping.
        if (queryParameters != null && queryParameters.Any())
            resource = $"{resource}?{string.Join('&', queryParameters.Select(parameter => $"{parameter.Key}={parameter.Value}"))}";

        var apiRequestUri = requestOptions.UseExactRequestUri ? requestOptions.RequestUri : BaseAddress.TrimEnd(' ', '/') + ($"/{ServiceUri.Trim(' ', '/')}/{resource.TrimStart(' ', '/')}").TrimEnd(' ', '/').Replace("//", "/");

        // A method set in the options overrides the one passed by the verb method.
        var apiClientRequest = new ApiClientRequest<TExpectedResponse, TRequestBody>(requestOptions.HttpMethod ?? method, apiRequestUri)
        {
            Timeout = (int)requestOptions.RequestTimeout.TotalMilliseconds,
            DataFormat = dataFormat,
            QueryParameters = queryParameters,
            RequestBody = requestBody,
            Preferences = requestOptions,
            UseCompression = useCompression,
            SendChunked = requestOptions.SendContentChunked
        };

        // default connection headers
        apiClientRequest.Headers.Add("Application-Type", "backup-agent");
        apiClientRequest.Headers.Add("Accept", "application/json");
        apiClientRequest.Headers.Add("Data-Transfer-Type", "camel");

        // The bearer header is added only when a token exists; otherwise the request goes out
        // without authorization.
        if (!string.IsNullOrEmpty(requestOptions.AccessToken))
        {
            apiClientRequest.Headers.Add("Authorization", $"Bearer {requestOptions.AccessToken}");
        }

        switch (requestBody)
        {
            // Stream bodies are handled by the file transfer executors, so here they and null
            // bodies get an empty JSON placeholder; the upload executor replaces it with the
            // stream.
            case Stream:
            case null:

                apiClientRequest.Content = new StringContent("", Encoding.UTF8, "application/json");
                break;
            default:
            {
                try
                {
                    // Serializes with Json.NET and the shared settings; a failure is written to
                    // the console and rethrown to the verb method's caller.
                    apiClientRequest.Content = new StringContent(JsonConvert.SerializeObject(requestBody, SerializationExtensions.JsonSerializerSettings), Encoding.UTF8, "application/json");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }

                break;
            }
        }

        return apiClientRequest;
    }

    /// <summary>
    /// </summary>
    /// <param name="response"></param>
    /// <returns></returns>
    /// <exception cref="ActivityException"></exception>
    protected virtual bool HandleApiClientResponse(ApiClientResponse response)
    {
        try
        {
            // Success requires a 2xx status, no captured exception and an empty or whitespace
            // error message; anything else is turned into an ActivityException.
            if (response.IsSuccessStatusCode && response.ErrorException == null && string.IsNullOrWhiteSpace(response.ErrorMessage))
                return true;

            // The HTTP status number is cast straight to ActivityExceptionType, e.g. 404 becomes
            // enum value 404.
            var exceptionType = (ActivityExceptionType)(long)response.StatusCode;
            long exceptionCode = 0;
            string? message;


            switch (String.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                case false:
                {
                    // Only error text that starts with an opening brace is parsed as JSON; other
                    // text is used verbatim as the message.
                    if (response.ErrorMessage.TrimStart().StartsWith('{'))
                    {
                        object? exception = response.ErrorMessage.JsonDeserialize<ExpandoObject>();
                        if (exception != null)
                        {
                            ICollection<KeyValuePair<string, object>>? exceptionContent = exception as ICollection<KeyValuePair<string, object>> ?? Array.Empty<KeyValuePair<string, object>>();
                            // Because && binds before ||, the body is unwrapped when the options
                            // use a data wrapper and a "data" key exists, or when "data" is the
                            // only key. Example: {"data":{"code":5,"error":"x"}} is replaced by
                            // its inner object.
                            if (response.ApiRequestMessage.Preferences.UseDataWrapper && exceptionContent.Any(item => item.Key == "data") || exceptionContent.Any() && exceptionContent.All(item => item.Key == "data"))
                            {
                                exception = ((dynamic)exception).data;
                                exceptionContent = exception as ICollection<KeyValuePair<string, object>> ?? Array.Empty<KeyValuePair<string, object>>();
                            }

                            // The code is taken only if the "code" value is held as a long; any
                            // other type or a missing key yields 0.
                            exceptionCode = exceptionContent?.FirstOrDefault(item => item.Key == "code").Value as long? ?? 0;
                            exceptionType = (ActivityExceptionType)(long)response.StatusCode;
                            // "error" is preferred over "message"; if neither holds a string, the
                            // message stays null.
                            message = exceptionContent?.FirstOrDefault(item => item.Key == "error").Value as string ?? exceptionContent?.FirstOrDefault(item => item.Key == "message").Value as string;
                            break;
                        }
                    }

                    // Reached for non-JSON text or when deserialization gave null, so the raw
                    // error text becomes the message.
                    message = response.ErrorMessage;
                    break;
                }
                default:
                    // With no error text, the message comes from the exception, then the reason
                    // phrase, then a fixed fallback.
                    message = response.ErrorException?.Message ?? response.ReasonPhrase ?? "Unknown error!";
                    break;
            }

            // The thrown exception is caught by the catch below, which logs, optionally publishes,
            // and then rethrows or returns false. GET, POST, PUT and DELETE map to Read, Create,
            // Update and Delete; any other method maps to the enum default.
            throw Context.MessageFactory.CreateActivityException(this,
                ActivityOrigin.Cloud,
                ActivityDomain.Core,
                response.ApiRequestMessage.Method == HttpMethod.Get ? ActivityCharacteristics.Read : response.ApiRequestMessage.Method == HttpMethod.Post ? ActivityCharacteristics.Create : response.ApiRequestMessage.Method == HttpMethod.Put ? ActivityCharacteristics.Update : response.ApiRequestMessage.Method == HttpMethod.Delete ? ActivityCharacteristics.Delete : default,
                exceptionType,
                exceptionCode,
                $"{response.ApiRequestMessage.Method}:{response.ApiRequestMessage.RequestUri}",
                message,
                response.ErrorException);
        }

        catch (ActivityException ex)
        {
            // The request body is logged only for non-GET, non-file-transfer requests whose
            // options don't flag security-critical content; all other failures are logged without
            // it.
            if (response.ApiRequestMessage.Method != HttpMethod.Get && response.ApiRequestMessage?.FileTransferType == FileTransferType.None && !response.ApiRequestMessage.Preferences.HasSecurityCriticalContent)
            {
                // Blocks on Result to read the string body inside this synchronous method; other
                // content types log an empty body.
                var requestBody = response.ApiRequestMessage.Content is StringContent or JsonContent ? response.ApiRequestMessage.Content?.ReadAsStringAsync().Result : String.Empty;
                Logger.LogError(ex, "Cloud Error: {HttpMethod}>{RequestAbsoluteUri} | Response Url: {ResponseAbsoluteUri} | Status: {HttpStatusCode} | Content: {ExceptionMessage} | Request Body: {RequestBody}",
                    response.ApiRequestMessage.Method,
                    response.ApiRequestMessage?.RequestUri?.AbsoluteUri,
                    response.ResponseUri?.AbsoluteUri,
                    response.StatusCode,
                    response.ErrorMessage,
                    requestBody);
            }
            else
            {
                Logger.LogError(ex, "Cloud Error: {HttpMethod}>{RequestAbsoluteUri} | Response Url: {ResponseAbsoluteUri} | Status: {HttpStatusCode} | Content: {ExceptionMessage}",
                    response.ApiRequestMessage.Method,
                    response.ApiRequestMessage?.RequestUri?.AbsoluteUri,
                    response.ResponseUri?.AbsoluteUri,
                    response.StatusCode,
                    response.ErrorMessage);
            }

            // Publish to topic
            var appEvent = Context.EventFactory.CreateStatefulEvent<Exception, ApplicationExceptionEvent, ApplicationTopic>(this, ex);
            switch (response.ApiRequestMessage?.Preferences.PublishExceptions)
            {
                case true:
                    // Waits for publishing to finish, so the event is out before the method
                    // returns or rethrows.
                    Context.Publisher.PublishAsync(appEvent, appEvent.Topic).Wait();
                    break;
            }

            // With ExceptionsHandledExternally the ActivityException reaches the caller; otherwise
            // the failure is reported as false.
            if (response.ApiRequestMessage?.Preferences.ExceptionsHandledExternally == true)
                throw;

            return false;
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="response"></param>
    /// <typeparam name="TResponse"></typeparam>
    /// <returns></returns>
    protected virtual TResponse? HandleApiClientResponse<TResponse>(ApiClientResponse<TResponse> response)
    {
        // The non-generic handler logs, publishes or throws first; data from a failed response is
        // then returned only when AllowDataFromFailedResponses is set.
        if (!HandleApiClientResponse((ApiClientResponse)response) && !response.ApiRequestMessage.Preferences.AllowDataFromFailedResponses)
            return default;

        return response.Data;
    }

    /// <summary>
    /// </summary>
    /// <param name="apiClientRequest"></param>
    /// <param name="httpCompletionOption"></param>
    /// <param name="onResponseAvailable"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TResponse"></typeparam>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    protected virtual async Task<HttpResponseMessage> SendHttpMessageAsync<TResponse>(ApiClientRequest<TResponse> apiClientRequest,
        HttpCompletionOption httpCompletionOption,
        Func<HttpResponseMessage, Task>? onResponseAvailable = null,
        CancellationToken ct = default)
    {
        if (apiClientRequest == null)
            throw Context.MessageFactory.CreateComponentException(this, "The api client request instance is null!");

        var callNumber = 0;
        HttpResponseMessage? response = null;

        // Loops while not cancelled, no success response has arrived, and retries are not
        // forbidden after the first call; with ForbidRetries at most one attempt is made.
        while (!ct.IsCancellationRequested && response is not {IsSuccessStatusCode: true} && !(apiClientRequest.Preferences.ForbidRetries && callNumber != 0))
        {
            // Get applicable api failure rules.
            var apiCallRule = CommonApiFailuresToRetry.FirstOrDefault(item => item.Matches(response, apiClientRequest), new ApiRequestRetryRule()
            {
                // this is where we set the request message preferred rules
                RetryCount = apiClientRequest.Preferences.NumberOfRetries,
                RetryDelay = apiClientRequest.Preferences.RetryDelay
            });

            // If no applicable api failure rules are present quit the retry loop
            if (apiCallRule == null)
                break;

            // callNumber counts attempts across rules, and the rule is picked again from the
            // latest response on each pass, so a change of status can switch rules mid-loop.
            // Example: RetryCount 2 allows calls 1 to 3, and the fourth pass breaks.
            if (++callNumber > apiCallRule.RetryCount + 1)
            {
                break;
            }

            // make the actual request.
            try
            {
                // From the second attempt on, the rule's delay is awaited first; a cancellation
                // during that delay throws into the catch below, and unless it was the last
                // attempt the loop then ends on the cancelled token.
                if (callNumber > 1)
                {
                    Logger.LogDebug("Retrying failed request with {Response} in {RetryDelay} > {Method}> -{RequestUri}-",
                        response == null ? "no response" : $"status '{response.StatusCode}'",
                        apiCallRule.RetryDelay,
                        apiClientRequest.Method,
                        apiClientRequest.RequestUri);

                    // wait for the next retry
                    await Task.Delay(apiCallRule.RetryDelay, ct);

                    // resetting the request for retry ensure that the request can be sent again without an exception
                    typeof(HttpRequestMessage).GetField("_sendStatus", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(apiClientRequest, 0);
                }

                // Each attempt creates its own provider, handler and HttpClient through the local
                // function below.
                response = await ExecuteHttpMessageRequestAsync(apiClientRequest);

                if (callNumber > 1 && response is {IsSuccessStatusCode: true})
                {
                    Logger.LogDebug("Previously failed request succeeded: {Method}: -{RequestUri}-",
                        apiClientRequest.Method,
                        apiClientRequest.RequestUri);
                }
            }
            catch (IOException ioex) when (ioex.Message.Contains("TLS handshake", StringComparison.OrdinalIgnoreCase))
            {
                // Log the TLS error with current attempt number
                Logger.LogWarning(ioex, "TLS handshake error on attempt {Attempt} of {MaxAttempts} for {Method}: {RequestUri}",
                    callNumber,
                    apiCallRule.RetryCount + 1,
                    apiClientRequest.Method,
                    apiClientRequest.RequestUri);

                // Special handling for TLS handshake errors
                if (callNumber == apiCallRule.RetryCount + 1)
                {
                    // On the last allowed attempt the TLS failure is rethrown, wrapped with the
                    // attempt count and target.
                    throw new IOException(
                        $"TLS handshake failed after {callNumber} attempts to {apiClientRequest.Method} {apiClientRequest.RequestUri}",
                        ioex);
                }

                // Add exponential backoff for TLS errors specifically
                var backoffDelay = TimeSpan.FromMilliseconds(
                    Math.Min(
                        apiCallRule.RetryDelay.TotalMilliseconds * Math.Pow(2, callNumber - 1),
                        30000 // Max 30 seconds
                    )
                );

                // Example: RetryDelay 5 s on attempt 2 gives min(5000 × 2, 30000) = 10000 ms here,
                // and the top of the next pass adds the normal 5 s delay; from attempt 4 on the
                // backoff is capped at 30000 ms.
                Logger.LogDebug("Waiting {Delay} before TLS retry attempt {Attempt}",
                    backoffDelay,
                    callNumber + 1);

                await Task.Delay(backoffDelay, ct);
            }
            catch (Exception)
            {
                // Other failures are swallowed until the last allowed attempt, where they are
                // rethrown; the previous response, possibly null, stays for the loop test.
                if (callNumber == apiCallRule.RetryCount + 1)
                    throw;
            }
        }

        // If no attempt produced a response, e.g. the token was cancelled before the first send,
        // null is returned here despite the null-forgiving operator.
        return response!;

        // Builds a fresh connection for a single attempt and releases it afterwards, giving one
        // connection per request.
        async Task<HttpResponseMessage> ExecuteHttpMessageRequestAsync(ApiClientRequest apiClientRequestInternal)
        {
            // plain http, or a recent os without a forced secure provider, goes through the native connection
            await using IHttpConnectionProvider httpConnectionProvider = !BaseAddress.StartsWith("https") ||
                                                                          (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major > 6) &&
                                                                          Context.Runtime.Configuration.HttpConnectionProvider != HttpConnectionProviderType.Custom
                ? new NativeHttpConnectionProvider()
                : new SecureHttpConnectionProvider();

            httpConnectionProvider.PredisposeRequest(apiClientRequestInternal);

            // The handler's connect callback opens the transport through this provider, so the
            // provider must exist before the handler.
            using var httpMessageHandler = CreateHttpMessageHandler(apiClientRequestInternal, httpConnectionProvider, ct);
            // A Timeout of -1 means infinite; any other value is used as milliseconds.
            using var httpClient = new HttpClient(httpMessageHandler)
            {
                Timeout = apiClientRequestInternal.Timeout == -1 ? System.Threading.Timeout.InfiniteTimeSpan : TimeSpan.FromMilliseconds(apiClientRequestInternal.Timeout)
            };

            try
            {
                var httpResponse = await httpClient.SendAsync(apiClientRequestInternal, httpCompletionOption, ct);
                // The callback runs inside the try, so a streamed download body is consumed before
                // Disconnect in the finally closes the provider's connection.
                await (onResponseAvailable?.Invoke(httpResponse) ?? Task.CompletedTask);

                return httpResponse;
            }
            finally
            {
                // Disconnect runs on both success and failure, before await using disposes the
                // provider.
                httpConnectionProvider.Disconnect();
            }
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="apiClientRequest">the resuest to create http message handler for</param>
    /// <param name="httpConnectionProvider">the provider to use for the connection</param>
    /// <param name="ct">cancellation token for the operation</param>
    /// <returns></returns>
    protected virtual HttpMessageHandler CreateHttpMessageHandler(ApiClientRequest apiClientRequest,
        IHttpConnectionProvider httpConnectionProvider,
        CancellationToken ct = default)
    {
        // SocketsHttpHandler asks this ConnectCallback for the transport stream, so every
        // connection comes from the provider, wrapped in the layers built below.
        var socketsHttpHandler = new SocketsHttpHandler
        {
            ConnectCallback = (context, token) =>
            {
                // download bandwidth setup
                var enableDownloadThrottling = apiClientRequest.FileTransferType == FileTransferType.Download && apiClientRequest.Preferences.DownloadBandwidth?.Enabled == true;
                // At most one of the two flags is true, since the transfer type is a single value,
                // either download or upload.
                var enableUploadThrottling = apiClientRequest.FileTransferType == FileTransferType.Upload && apiClientRequest.Preferences.UploadBandwidth?.Enabled == true;

                var inStream = httpConnectionProvider.Connect(context.InitialRequestMessage.RequestUri, TimeSpan.FromMilliseconds(apiClientRequest.Timeout), enableDownloadThrottling, enableUploadThrottling);
                // Upload throttling wraps writes and download throttling wraps reads; with
                // neither, the provider's stream is used as is.
                inStream = !enableUploadThrottling
                    ? enableDownloadThrottling ? new SharedThrottleStreamStatic(inStream, ThrottlingMode.Read) : inStream
                    : new SharedThrottleStreamStatic(inStream, ThrottlingMode.Write);

                // Monitoring is added only for downloads with a custom timeout, because
                // ExecuteDownloadAsync set int.MaxValue for the default. Example: default 100 s
                // and preference 300 s give Timeout 300000, so the stream is wrapped in StreamBase
                // with the 300-second RequestTimeout.
                if (apiClientRequest.FileTransferType == FileTransferType.Download && apiClientRequest.Timeout != (int)_defaultRequestOptions.RequestTimeout.TotalMilliseconds && apiClientRequest.Timeout != int.MaxValue)
                    inStream = new StreamBase(inStream, new MonitoringStrategy(StatisticsGenerationType.Manual, default, default, TimeSpan.FromSeconds(60), default, apiClientRequest.Preferences.RequestTimeout, false), token);

                // track inactivity if an inactivity duration is available else don't
                inStream = apiClientRequest.Preferences.MaxInactivityDuration != default
                    ? new WatchStream("Unencrypted messages watcher", inStream, apiClientRequest.Preferences.MaxInactivityDuration, cancellationToken: token)
                    : inStream;

                // Layer order from outside in: inactivity watcher, monitoring, throttle, provider
                // stream.
                return ValueTask.FromResult(inStream);
            },
            Expect100ContinueTimeout = TimeSpan.FromMilliseconds(apiClientRequest.ContinueTimeout)
        };

        // The shared static options are applied only when the static constructor decided
        // customization is needed; otherwise the handler's own SSL defaults apply.
        if (RequiresSslOptionsCustomization)
        {
            socketsHttpHandler.SslOptions = SslOptions;
        }

        return socketsHttpHandler;
    }

    
    /// <summary>
    /// Builds SSL options from the runtime configuration with renegotiation allowed; on macOS no
    /// cipher suite policy is set.
    /// </summary>
    protected static SslClientAuthenticationOptions GetSslClientAuthenticationOptions()
    {
        var sslClientAuthenticationOptions = new SslClientAuthenticationOptions
        {
            AllowRenegotiation = true,
            ApplicationProtocols = IRuntimeInfo.ConfigurationS.SslApplicationProtocols?.ToList(),
            EnabledSslProtocols = IRuntimeInfo.ConfigurationS.SslProtocols,
            CipherSuitesPolicy = IRuntimeInfo.CurrentPlatformS == Platform.MacOs ? null : new CipherSuitesPolicy(IRuntimeInfo.ConfigurationS.CipherSuitesEnabled)
        };

        return sslClientAuthenticationOptions;
    }

    /// <summary>
    /// Runs once per process before the type is first used, so configuration changes made later
    /// don't affect SslOptions.
    /// </summary>
    static ApiClient()
    {
        // Customizes when any configured cipher suite is not enabled, when the ordered application
        // protocol list is non-empty without Default, or when the ordered SSL protocol list is
        // non-empty without None.
        if (IRuntimeInfo.ConfigurationS.CipherSuites.Any(pair => !IRuntimeInfo.ConfigurationS.CipherSuitesEnabled.Contains(pair.Key)) ||
            (IRuntimeInfo.ConfigurationS.SupportedApplicationProtocolsOrdered.Any() && !IRuntimeInfo.ConfigurationS.SupportedApplicationProtocolsOrdered.Contains(ConfigurationSslApplicationProtocol.Default)) ||
            IRuntimeInfo.ConfigurationS.SupportedSslProtocolsOrdered.Any() && !IRuntimeInfo.ConfigurationS.SupportedSslProtocolsOrdered.Contains(System.Security.Authentication.SslProtocols.None)
        )
        {
            RequiresSslOptionsCustomization = true;
            SslOptions = GetSslClientAuthenticationOptions();
        }
        else
        {
            RequiresSslOptionsCustomization = false;
            SslOptions = null;
        }
    }
}
