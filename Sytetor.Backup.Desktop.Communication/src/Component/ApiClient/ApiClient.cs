using Autofac;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Dynamic;
using System.Security.Authentication;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;
using ConfigurationSslApplicationProtocol = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.SslApplicationProtocol;
using Sytetor.Backup.Desktop.Interoperability.Base;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.HttpConnectionProvider;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;
using System.Net;
using System.Net.Sockets;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient;

/// <summary>
/// This is an agnostic api client.
/// </summary>
// ReSharper disable once ClassTooBig
// ReSharper disable once MemberCanBeProtected.Global
public class ApiClient : ComponentBase<ICommunicationContext>, IApiClient
{
    /// <summary>
    /// The first matching rule wins, so order matters. The second rule applies only to PUTs that
    /// return 500 with that text in the message.
    /// </summary>
    static readonly ApiRequestRetryRule[] CommonApiFailuresToRetry =
    [
        new ()
        {
            Name = "Generic Gateway Timeout Rule",
            StatusCode = HttpStatusCode.BadGateway,
            RetryCount = 5,
            RetryDelay = TimeSpan.FromSeconds(60)
        },
        new ()
        {
            Name = "Database Backup Task Update Item Lock Exception Retry Rule",
            StatusCode = HttpStatusCode.InternalServerError,
            RetryCount = 3,
            RetryDelay = TimeSpan.FromSeconds(5.1),
            MessageContains = "Item Lock Exception",
            RequestMethod = HttpMethod.Put
        }
    ];

    static readonly HttpRequestOptionsKey<Stream> s_secureStreamKey = new("__SecureStream");

    readonly IStreamCompressor _streamCompressor;
    readonly ApiRequestOptions _defaultRequestOptions;
    readonly ISynchronizationConfiguration _synchronizationConfiguration;
    readonly IConnectionPool _connectionPool;

    // Cached bandwidth values per transfer direction — used to detect changes and drain
    // pooled connections when they differ from the current request.
    private Bandwidth? _lastUploadBandwidth;
    private Bandwidth? _lastDownloadBandwidth;

    // Custom SSL options are only needed when the configuration narrows the cipher suites, application protocols or SSL protocols.
    protected static readonly bool RequiresSslOptionsCustomization =
        IRuntimeInfo.ConfigurationS.CipherSuites.Any(pair => !IRuntimeInfo.ConfigurationS.CipherSuitesEnabled.Contains(pair.Key)) ||
        (IRuntimeInfo.ConfigurationS.SupportedApplicationProtocolsOrdered.Any() &&
         !IRuntimeInfo.ConfigurationS.SupportedApplicationProtocolsOrdered.Contains(ConfigurationSslApplicationProtocol.None)) ||
        (IRuntimeInfo.ConfigurationS.SupportedSslProtocolsOrdered.Any() &&
         !IRuntimeInfo.ConfigurationS.SupportedSslProtocolsOrdered.Contains(SslProtocols.None));

    protected static readonly SslClientAuthenticationOptions? SslOptions =
        RequiresSslOptionsCustomization ? GetSslClientAuthenticationOptions() : null;

    /// <summary>
    /// The field lookup is cached once; it is null if the runtime has no such field, and the reset
    /// step is then skipped.
    /// </summary>
    private static readonly FieldInfo? s_sendStatusField =
        typeof(HttpRequestMessage).GetField("_sendStatus", BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly FieldInfo? s_streamContentField =
        typeof(StreamContent).GetField("_content", BindingFlags.NonPublic | BindingFlags.Instance);

    public ApiClient(ILifetimeScope lifetimeScope,
        IStreamCompressor streamCompressor,
        ApiRequestOptions apiRequestOptions,
        ISynchronizationConfiguration synchronizationConfiguration,
        IConnectionPool connectionPool) : base(lifetimeScope)
    {
        _streamCompressor = streamCompressor;
        _defaultRequestOptions = apiRequestOptions;
        _synchronizationConfiguration = synchronizationConfiguration;
        _connectionPool = connectionPool;
    }

    /// <inheritdoc cref="IApiClient.ServiceUri" />
    public virtual string ServiceUri { get; set; }

    /// <inheritdoc cref="IApiClient.BaseAddress" />
    public virtual string BaseAddress { get; set; }

    /// <inheritdoc cref="IApiClient.GetAsync{TResponse}" />
    public async Task<TResponse?> GetAsync<TResponse>(
        string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TResponse : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TResponse, string?>(resource, HttpMethod.Get,
            DataFormat.Json, queryParameters, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        // The result is null on failure unless AllowDataFromFailedResponses is set or the handler
        // rethrows.
        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.PostAsync{TResponce}" />
    public async Task<TItem?> PostAsync<TItem>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TItem? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TItem : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TItem, TItem?>(resource, HttpMethod.Post,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.PostAsync{TResponse}{TRequestBody}"/>
    public async Task<TResponse?> PostAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TResponse : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TResponse, TRequestBody?>(resource, HttpMethod.Post,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.PutAsync{TResponce}" />
    public async Task<TItem?> PutAsync<TItem>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TItem? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TItem : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TItem, TItem?>(resource, HttpMethod.Put, DataFormat.Json,
            queryParameters, requestBody, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.PutAsync{TResponse}{TRequestBody}" />
    public async Task<TResponse?> PutAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TResponse : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TResponse, TRequestBody?>(resource, HttpMethod.Put,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="DeleteAsync" />
    public async Task<bool> DeleteAsync(
        string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<string, string?>(resource, HttpMethod.Delete,
            DataFormat.Json, queryParameters, string.Empty, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        // The non-generic overload reduces the result to success or failure.
        var apiResponse = HandleApiClientResponse((ApiClientResponse) runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.DeleteAsync{TItem}" />
    public async Task<TItem?> DeleteAsync<TItem>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TItem? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TItem : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TItem, TItem?>(resource, HttpMethod.Delete,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        var runtimeApiClientResponse = await GetResponseAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.GetWithoutResponseHandlingAsync{TResponse}" />
    public async Task<ApiClientResponse<TResponse>> GetWithoutResponseHandlingAsync<TResponse>(
        string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TResponse : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TResponse, string?>(resource, HttpMethod.Get,
            DataFormat.Json, queryParameters, configurator: configurator);

        // No logging, publishing or throwing happens here; failures come back as a response, with
        // 417 for exceptions.
        return await GetResponseAsync(runtimeApiClientRequest, ct);
    }


    /// <inheritdoc cref="IApiClient.PostWithoutResponseHandlingAsync{TItem}" />
    public async Task<ApiClientResponse<TItem>> PostWithoutResponseHandlingAsync<TItem>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TItem? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TItem : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TItem, TItem?>(resource, HttpMethod.Post,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        return await GetResponseAsync(runtimeApiClientRequest, ct);
    }


    /// <inheritdoc cref="IApiClient.PostWithoutResponseHandlingAsync{TResponse}{TRequestBody}" />
    public async Task<ApiClientResponse<TResponse>> PostWithoutResponseHandlingAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TResponse : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TResponse, TRequestBody?>(resource, HttpMethod.Post,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        return await GetResponseAsync(runtimeApiClientRequest, ct);
    }

    /// <inheritdoc cref="IApiClient.PutWithoutResponseHandlingAsync{TItem}" />
    public async Task<ApiClientResponse<TItem>> PutWithoutResponseHandlingAsync<TItem>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TItem? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TItem : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TItem, TItem?>(resource, HttpMethod.Put, DataFormat.Json,
            queryParameters, requestBody, configurator: configurator);

        return await GetResponseAsync(runtimeApiClientRequest, ct);
    }

    /// <inheritdoc cref="IApiClient.PutWithoutResponseHandlingAsync{TResponse}{TRequestBody}" />
    public async Task<ApiClientResponse<TResponse>> PutWithoutResponseHandlingAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object>? queryParameters,
        TRequestBody? requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null) where TResponse : class
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<TResponse, TRequestBody?>(resource, HttpMethod.Put,
            DataFormat.Json, queryParameters, requestBody, configurator: configurator);

        return await GetResponseAsync(runtimeApiClientRequest, ct);
    }

    /// <inheritdoc cref="IApiClient.DeleteWithoutResponseHandlingAsync" />
    public async Task<ApiClientResponse> DeleteWithoutResponseHandlingAsync(
        string resource,
        Dictionary<string, object>? queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions>? configurator = null)
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<string, string?>(resource, HttpMethod.Delete,
            DataFormat.Json, queryParameters, string.Empty, configurator: configurator);

        return await GetResponseAsync(runtimeApiClientRequest, ct);
    }

    /// <inheritdoc cref="IApiClient.DownloadAsync" />
    // ReSharper disable once CognitiveComplexity
    public async Task<bool> DownloadAsync(string resource, Dictionary<string, object>? queryParameters, string downloadPath,
        CancellationToken ct = default, Action<ApiRequestOptions>? configurator = null)
    {
        // FileMode.Create truncates an existing file before the request is sent, so a failed
        // download still leaves the file empty or partial.
        await using var downloadStream = new FileStream(path: downloadPath, FileMode.Create, FileAccess.Write, FileShare.None);

        // The file stream is the download target, not a request body. This overload never
        // decompresses.
        using var runtimeApiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Get, DataFormat.Json, queryParameters, downloadStream, configurator: configurator);

        var runtimeApiClientResponse = await ExecuteDownloadAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.DownloadAsync" />
    // ReSharper disable once CognitiveComplexity
    public async Task<bool> DownloadAsync(string resource, Dictionary<string, object>? queryParameters, Stream downloadStream, bool decompress,
        CancellationToken ct = default, Action<ApiRequestOptions>? configurator = null)
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Get, DataFormat.Json, queryParameters, downloadStream, decompress, configurator);

        var runtimeApiClientResponse = await ExecuteDownloadAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.DownloadPostAsync" />
    // ReSharper disable once CognitiveComplexity
    public async Task<bool> DownloadPostAsync(string resource, Dictionary<string, object>? queryParameters, Stream downloadStream, bool decompress,
        CancellationToken ct = default, Action<ApiRequestOptions>? configurator = null)
    {
        using var runtimeApiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Post, DataFormat.Json, queryParameters, downloadStream, decompress, configurator);

        var runtimeApiClientResponse = await ExecuteDownloadAsync(runtimeApiClientRequest, ct);

        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    /// <inheritdoc cref="IApiClient.UploadStreamAsync" />
    // ReSharper disable once CognitiveComplexity
    public async Task<string?> UploadStreamAsync(string resource, Stream upStream, bool compressContent = true,
        CancellationToken ct = default, Action<ApiRequestOptions>? configurator = null)
    {
        // Create request
        using var runtimeApiClientRequest = CreateApiClientRequest<bool, Stream>(resource, HttpMethod.Get, DataFormat.Json, null, upStream, compressContent, configurator);

        // Send message
        var runtimeApiClientResponse = await ExecuteUploadAsync(runtimeApiClientRequest, ct);

        // Validate result
        var apiResponse = HandleApiClientResponse(runtimeApiClientResponse);

        return apiResponse;
    }

    #region PRIMITIVE METHODS

    /// <summary>
    /// This is the public raw fetch method
    /// </summary>
    /// <typeparam name="TResponse">Expected response type</typeparam>
    /// <typeparam name="TRequestBody">Content type</typeparam>
    /// <param name="apiClientRequest">API client request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Instance of <see cref="ApiClientResponse"/>. Use <see cref="ApiClientResponse.Data"/> to fetch the response content</returns>
    protected virtual async Task<ApiClientResponse<TResponse>> GetResponseAsync<TResponse, TRequestBody>(
        ApiClientRequest<TResponse, TRequestBody> apiClientRequest, CancellationToken ct = default)
    {
        try
        {
            // The response message is disposed as soon as it has been converted.
            using var testResult = await SendHttpMessageAsync(apiClientRequest, default, ct: ct);

            return testResult.ToApiClientResponse<TResponse>(apiClientRequest);
        }
        catch (Exception e)
        {
            // Any exception in sending becomes a 417 response carrying the exception, so callers
            // receive a response instead of an exception.
            return Extensions.ToApiClientResponse<TResponse>(default, HttpStatusCode.ExpectationFailed, apiClientRequest,
                "No response!", "No response!", e);
        }
    }

    /// <summary>
    /// This is the public raw download method which downloads a data to the specified stream
    /// </summary>
    /// <param name="apiClientRequest">API client request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Instance of <see cref="ApiClientResponse"/>. Use <see cref="ApiClientResponse.Data"/> to fetch the response content</returns>
    protected virtual async Task<ApiClientResponse<bool>> ExecuteDownloadAsync(
        ApiClientRequest<bool, Stream> apiClientRequest, CancellationToken ct = default)
    {
        // The transfer type is set before sending because OnRequest builds the pool partition key
        // from it.
        apiClientRequest.FileTransferType = FileTransferType.Download;

        // If the caller left the timeout at the default, downloads get int.MaxValue ms (about 24.8
        // days), so large files are not cut off by the API timeout. Without a configurator,
        // Preferences is the default instance itself, so this test always passes.
        if (apiClientRequest.Preferences.RequestTimeout == _defaultRequestOptions.RequestTimeout)
            apiClientRequest.Timeout = int.MaxValue;

        apiClientRequest.ContinueTimeout = apiClientRequest.Timeout;
        apiClientRequest.ReadWriteTimeout = apiClientRequest.Timeout;

        // ResponseHeadersRead lets the callback stream the body straight into the target instead
        // of buffering the whole file in memory.
        var httpResponse = await SendHttpMessageAsync(apiClientRequest, HttpCompletionOption.ResponseHeadersRead, async httpResponseMessage =>
        {
            await using var responseStream = await httpResponseMessage.Content.ReadAsStreamAsync(ct);

            // Decompression uses the global policy algorithm, which is the same setting uploads
            // compress with, so both sides agree.
            if (apiClientRequest.UseCompression)
                await _streamCompressor.DecompressAsync(responseStream, apiClientRequest.RequestBody, options =>
                    {
                        options.Algorithm = Context.Configuration.GlobalPolicy.FileCompressionAlgorithm;
                    });
            else
                await responseStream.CopyToAsync(apiClientRequest.RequestBody, ct);

            await apiClientRequest.RequestBody.FlushAsync(ct);
        }, ct);

        if (httpResponse == null)
            return Extensions.ToApiClientResponse<bool>(default, HttpStatusCode.ExpectationFailed, apiClientRequest,
                "No response!", "No response!", null);

        // The body has already been copied into the target stream. Replacing the content with JSON
        // true makes the converted ApiClientResponse<bool> carry Data true.
        httpResponse.Content = JsonContent.Create(true);

        return httpResponse.ToApiClientResponse<bool>(apiClientRequest);
    }

    /// <summary>
    /// This is the public raw upload method which uploads a data from the specified stream
    /// </summary>
    /// <param name="apiClientRequest">API client request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Instance of <see cref="ApiClientResponse"/></returns>
    protected virtual async Task<ApiClientResponse<string>> ExecuteUploadAsync(
        ApiClientRequest<bool, Stream> apiClientRequest, CancellationToken ct = default)
    {
        apiClientRequest.FileTransferType = FileTransferType.Upload;

        // This replaces the Get passed by UploadStreamAsync. Uploads default to POST unless the
        // preferences name a method.
        apiClientRequest.Method = apiClientRequest.Preferences.HttpMethod ?? HttpMethod.Post;
        apiClientRequest.KeepAlive = true;
        apiClientRequest.ContinueTimeout = apiClientRequest.Timeout;
        apiClientRequest.ReadWriteTimeout = apiClientRequest.Timeout;

        // The source is rewound so the whole stream is sent, even if it was read before. The
        // source must be seekable.
        apiClientRequest.RequestBody.Seek(0, SeekOrigin.Begin);

        await using Stream contentStream = apiClientRequest.UseCompression
            ? await _streamCompressor.CompressAsync(apiClientRequest.RequestBody, options =>
            {
                options.Algorithm = Context.Configuration.GlobalPolicy.FileCompressionAlgorithm;
            })
            : apiClientRequest.RequestBody;

        // The compressed result is rewound so StreamContent starts at its first byte.
        contentStream.Seek(0, SeekOrigin.Begin);

        // An 80 KiB (81920 byte) buffer, the same size Stream.CopyTo uses by default and just
        // under the 85000 byte large-object threshold.
        apiClientRequest.Content = new StreamContent(contentStream, 1024*80);
        apiClientRequest.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

        // This also drops the Authorization and agent headers added at creation. Content-Type
        // survives, because it lives on Content.Headers.
        if (apiClientRequest.Preferences.NoRequestHeaders)
            apiClientRequest.Headers.Clear();
        
        using var httpResponse =
            await SendHttpMessageAsync(apiClientRequest, HttpCompletionOption.ResponseContentRead, ct: ct);

        var apiClientResponse = httpResponse.ToApiClientResponse<string>(apiClientRequest);
        // The caller's upload stream is disposed here, after the response is converted. Callers
        // must not use it again.
        await apiClientRequest.RequestBody.DisposeAsync();
        return apiClientResponse;
    }

    #endregion

    #region PRIVATE HELPER METHODS

    /// <summary>
    /// This method creates a default <see cref="ApiRequestOptions"/> and allows you to edit them according to your needs
    /// </summary>
    /// <param name="configurator">Modifier for the created options</param>
    /// <returns></returns>
    // ReSharper disable once UnusedMember.Global
    protected virtual ApiRequestOptions GetRequestOptions(Action<ApiRequestOptions>? configurator)
    {
        // Without a configurator, the shared default options are used and changed in place. With
        // one, a fresh instance is made, so the configurator's changes do not leak into later
        // calls.
        var requestOptions = configurator == null
            ? _defaultRequestOptions
            : Context.MessageFactory.CreateApiRequestOptions();

        // The token is read from runtime state on every request, so a renewed token applies to the
        // next call.
        requestOptions.AccessToken = Context.Runtime.CloudServiceToken;
        // Bandwidth is read from runtime state on every request, so a changed limit applies to the
        // next call.
        requestOptions.DownloadBandwidth = Context.Runtime.DownloadBandwidth;
        requestOptions.UploadBandwidth = Context.Runtime.UploadBandwidth;
        // The configurator runs last, so it can override the token and bandwidth set above.
        configurator?.Invoke(requestOptions);

        return requestOptions;
    }

    /// <summary>
    /// This is the private method which creates a new <see cref="ApiClientRequest{TExpectedResponse}"/>.
    /// It fetches the generic request parameters from the system configuration.
    /// </summary>
    /// <param name="method">Request method <see cref="HttpMethod"/></param>
    /// <param name="dataFormat">Data format <see cref="DataFormat"/></param>
    /// <param name="queryParameters">Query parameters</param>
    /// <param name="resource">Resource path to fetch data</param>
    /// <param name="requestBody">Request body if needed</param>
    /// <param name="useCompression">Use compression for file transfer requests</param>
    /// <param name="configurator">Request configuration action</param>
    /// <typeparam name="TExpectedResponse">Type of the expected response</typeparam>
    /// <typeparam name="TRequestBody">Type of the posted data</typeparam>
    /// <returns>Instance of the <see cref="ApiClientRequest{TExpectedResponse}"/></returns>
    protected virtual ApiClientRequest<TExpectedResponse, TRequestBody?> CreateApiClientRequest<TExpectedResponse, TRequestBody>(
        string resource,
        HttpMethod method,
        DataFormat dataFormat,
        Dictionary<string, object>? queryParameters,
        TRequestBody? requestBody = default,
        bool useCompression = false,
        Action<ApiRequestOptions>? configurator = null)
    {
        var requestOptions = GetRequestOptions(configurator);

        // Each pair is inserted as Key=Value using ToString, so callers supply values that are
        // already URL-safe. A null or empty dictionary adds no "?".
        if (queryParameters is { Count: > 0 })
            resource += "?" + string.Join('&', queryParameters.Select(parameter => $"{parameter.Key}={parameter.Value}"));

        // This is the full request path
        string? resourcePath = requestOptions.UseExactRequestUri
            ? requestOptions.RequestUri
            : BaseAddress.TrimEnd(' ', '/') + ("/" + ServiceUri.Trim(' ', '/') + "/" + resource.TrimStart(' ', '/')).TrimEnd(' ', '/').Replace("//", "/");

        // Create new request
        var apiClientRequest = new ApiClientRequest<TExpectedResponse, TRequestBody?>(
            requestOptions.HttpMethod ?? method, resourcePath)
        {
            Timeout = (int) requestOptions.RequestTimeout.TotalMilliseconds,
            DataFormat = dataFormat,
            QueryParameters = queryParameters,
            RequestBody = requestBody,
            Preferences = requestOptions,
            UseCompression = useCompression,
            SendChunked = requestOptions.SendContentChunked
        };

        apiClientRequest.Headers.Add("Application-Type", "backup-agent");
        apiClientRequest.Headers.Add("Accept", "application/json");
        apiClientRequest.Headers.Add("Data-Transfer-Type", "camel");

        if (!string.IsNullOrEmpty(requestOptions.AccessToken))
            apiClientRequest.Headers.Add("Authorization", $"Bearer {requestOptions.AccessToken}");

        // Streams are never serialized. For transfers they are the download target or the upload
        // source, handled later. Null and stream bodies get an empty JSON content. An empty string
        // is serialized too, so DeleteAsync sends the two characters "" as its body.
        if (requestBody != null && requestBody is not Stream)
        {
            try
            {
                apiClientRequest.Content = new StringContent(JsonConvert.SerializeObject(requestBody, SerializationExtensions.JsonSerializerSettings), System.Text.Encoding.UTF8, "application/json");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
        else
        {
            apiClientRequest.Content = new StringContent("", System.Text.Encoding.UTF8, "application/json");
        }

        return apiClientRequest;
    }

    /// <summary>
    /// This method validates the response content and throws an <see cref="ActivityException"/> for the transfer daemon handling and applies the effects of it.
    /// i.e. failures
    /// </summary>
    /// <param name="response">Response instance</param>
    /// <returns>Call succeeded or not</returns>
    /// <exception cref="ActivityException">Activity exception which can later join the <see cref="Activity"/></exception>
    protected virtual bool HandleApiClientResponse(ApiClientResponse response)
    {
        try
        {
            // This is a very minimal check
            if (response.IsSuccessStatusCode && response.ErrorException == null &&
                string.IsNullOrWhiteSpace(response.ErrorMessage))
                return true;

            // Parse response
            var castedStatusCode = (ActivityExceptionType) (int) response.StatusCode;

            long internalErrorCode = 0;

            string? errorMessage = null;

            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
            {
                if (response.ErrorMessage.TrimStart().StartsWith('{') &&
                    response.ErrorMessage.JsonDeserialize<ExpandoObject>() is { } deserializedError)
                {
                    dynamic errorObject = deserializedError;

                    ICollection<KeyValuePair<string, object?>>
                        errorSet = errorObject as ICollection<KeyValuePair<string, object?>> ??
                                   Array.Empty<KeyValuePair<string, object?>>();

                    // Unpack request auto data wrapper
                    if (response.ApiRequestMessage.Preferences.UseDataWrapper &&
                        errorSet.Any(item => item.Key == "data") ||
                        errorSet.Count > 0 && errorSet.All(item => item.Key == "data"))
                    {
                        errorObject = errorObject.data;
                        errorSet = errorObject as ICollection<KeyValuePair<string, object?>> ??
                                   Array.Empty<KeyValuePair<string, object?>>();
                    }

                    // Only a code that unboxes as long is taken; anything else leaves 0.
                    internalErrorCode = (errorSet?.FirstOrDefault(item => item.Key == "code")
                        .Value as long?).GetValueOrDefault();
                    castedStatusCode = (ActivityExceptionType) (int) response.StatusCode;
                    // "error" takes precedence over "message".
                    errorMessage = (errorSet?.FirstOrDefault(item => item.Key == "error")
                                   .Value as string) ??
                                   (errorSet?.FirstOrDefault(item => item.Key == "message")
                                       .Value as string);
                }
                else
                {
                    errorMessage = response.ErrorMessage;
                }
            }
            else
            {
                // Without an error body, the message falls back to the exception text, then the
                // reason phrase, then a fixed text.
                errorMessage = response.ErrorException?.Message ?? response.ReasonPhrase ?? "Unknown error!";
            }

            // We'll simply throw an activity exception handled by the activity in publisher
            throw Context.MessageFactory.CreateActivityException(this, ActivityOrigin.Internal, ActivityDomain.CloudService,
                response.ApiRequestMessage.Method == HttpMethod.Get
                    ? ActivityCharacteristics.Read
                    : response.ApiRequestMessage.Method == HttpMethod.Post
                        ? ActivityCharacteristics.Create
                        : response.ApiRequestMessage.Method == HttpMethod.Put
                            ? ActivityCharacteristics.Update
                            : response.ApiRequestMessage.Method == HttpMethod.Delete
                                ? ActivityCharacteristics.Delete
                                : ActivityCharacteristics.Operation,
                castedStatusCode, internalErrorCode,
                $"{response.ApiRequestMessage.Method}:{response.ApiRequestMessage.RequestUri}",
                errorMessage, response.ErrorException);
        }
        catch (ActivityException exception)
        {
            // Request bodies are logged only for non-GET calls that are not file transfers and are
            // not marked security-critical. Transfer bodies are streams, not text.
            if (response.ApiRequestMessage.Method != HttpMethod.Get &&
                response.ApiRequestMessage?.FileTransferType == FileTransferType.None &&
                !response.ApiRequestMessage!.Preferences.HasSecurityCriticalContent)
            {
                var responseUploadContent = response.ApiRequestMessage.Content is StringContent or JsonContent
                    ? response.ApiRequestMessage.Content?.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter()
                        .GetResult()
                    : string.Empty;

                Logger.LogError(exception,
                    "Cloud Error: {HttpMethod}>{RequestAbsoluteUri} | Response Url: {ResponseAbsoluteUri} | Status: {HttpStatusCode} | Content: {ExceptionMessage} | Request Body: {RequestBody}",
                    response.ApiRequestMessage.Method, response.ApiRequestMessage?.RequestUri?.AbsoluteUri,
                    response.ResponseUri?.AbsoluteUri, response.StatusCode, response.ErrorMessage,
                    responseUploadContent);
            }
            else
            {
                Logger.LogError(exception,
                    "Cloud Error: {HttpMethod}>{RequestAbsoluteUri} | Response Url: {ResponseAbsoluteUri} | Status: {HttpStatusCode} | Content: {ExceptionMessage}",
                    response.ApiRequestMessage.Method, response.ApiRequestMessage?.RequestUri?.AbsoluteUri,
                    response.ResponseUri?.AbsoluteUri, response.StatusCode, response.ErrorMessage);
            }

            var eventMessage = Context.EventFactory.CreateStatefulEvent<Exception, ApplicationExceptionEvent,
                ApplicationTopic>(this, exception);

            // Publishing is awaited synchronously, so the event is out before the caller sees the
            // result.
            if (response.ApiRequestMessage.Preferences.PublishExceptions)
                Context.Publisher.PublishAsync(eventMessage, eventMessage.Topic).Wait();

            // With ExceptionsHandledExternally, the exception reaches the caller after logging and
            // publishing; otherwise the failure becomes false.
            if (response.ApiRequestMessage.Preferences.ExceptionsHandledExternally)
                throw;

            return false;
        }
    }

    /// <summary>
    /// This method validates the response content and throws an <see cref="ActivityException"/> for the transfer daemon
    /// handling and applies the effects of it.
    /// i.e. failures
    /// </summary>
    /// <param name="response">Response instance</param>
    /// <typeparam name="TResponse">Response type</typeparam>
    /// <returns>Return content of it's the response is successful</returns>
    protected virtual TResponse? HandleApiClientResponse<TResponse>(ApiClientResponse<TResponse> response) =>
        HandleApiClientResponse((ApiClientResponse)response) || response.ApiRequestMessage.Preferences.AllowDataFromFailedResponses ? response.Data : default;

    /// <summary>
    /// This method sends an HTTP message with the defined <see cref="ApiClientRequest{TExpectedResponse}"/>
    /// </summary>
    /// <param name="apiClientRequest">Request instance</param>
    /// <param name="httpCompletionOption">HTTP completion options</param>
    /// <param name="onResponseAvailable">Function to handle immediate response which only gets hit when http completion option gets set to <see cref="HttpCompletionOption.ResponseHeadersRead"/></param>
    /// <param name="ct">Cancellation token</param>
    /// <typeparam name="TResponse">Expected response type</typeparam>
    /// <returns>The last received response message</returns>
    protected virtual async Task<HttpResponseMessage?> SendHttpMessageAsync<TResponse>(
        ApiClientRequest<TResponse> apiClientRequest, HttpCompletionOption httpCompletionOption,
        Func<HttpResponseMessage, Task>? onResponseAvailable = null, CancellationToken ct = default)
    {
        if (apiClientRequest == null)
            throw Context.MessageFactory.CreateComponentException(this, "The api client request instance is null!", null);

        var callNumber = 0;
        HttpResponseMessage? response = null;

        // The loop keeps going only while the token is live, no success has arrived, and retries
        // are allowed after the first call. The first rule in CommonApiFailuresToRetry that
        // matches the last response decides how many retries and how long a delay; if none
        // matches, a rule built from the request preferences is used. Because of short-circuiting,
        // callNumber is bumped only when every earlier test passes. Example: a 502 matches the
        // gateway rule, so with RetryCount 5 the check ++callNumber <= 6 allows up to six calls,
        // about 60 s apart.
        while (!ct.IsCancellationRequested && response?.IsSuccessStatusCode != true &&
               (callNumber == 0 || !apiClientRequest.Preferences.ForbidRetries) &&
               CommonApiFailuresToRetry.FirstOrDefault(item =>
                   item.Matches(response as ApiClientResponse<TResponse>, apiClientRequest), new ApiRequestRetryRule() {
                       RetryCount = apiClientRequest.Preferences.NumberOfRetries,
                       RetryDelay = apiClientRequest.Preferences.RetryDelay
                   }) is { } apiCallRule && ++callNumber <= apiCallRule.RetryCount + 1)
        {
            try
            {
                if (callNumber > 1)
                {
                    Logger.LogDebug("Retrying failed request with {Response} in {RetryDelay} > {Method}> -{RequestUri}-", response == null ? "no response" : $"status '{response.StatusCode}'", apiCallRule.RetryDelay,
                        apiClientRequest.Method, apiClientRequest.RequestUri);

                    // The previous failed response is disposed before the wait, so its connection
                    // and buffers are not held for the whole delay.
                    response?.Dispose();
                    response = null;
                    // A cancellation during this wait lands in the general catch below. Unless
                    // this is the last attempt, the loop then ends on the token check, and
                    // response is null.
                    await Task.Delay(apiCallRule.RetryDelay, ct);
                    // HttpClient refuses to send the same HttpRequestMessage twice. Setting the
                    // internal _sendStatus back to 0 (not sent) lets the same instance go out
                    // again. If the runtime lacks the field, the lookup is null and nothing is
                    // reset.
                    typeof(HttpRequestMessage).GetField("_sendStatus", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(apiClientRequest, 0);
                }

                async Task<HttpResponseMessage?> OnRequest(ApiClientRequest apiClientRequestInternal)
                {
                    // Derive partition key for connection pool routing.
                    // When SSL provider is enabled, route through the secure single-connection pool;
                    // otherwise use the native shared-handler pool.
                    var partitionKey = new ConnectionPartitionKey(
                        apiClientRequestInternal.RequestUri!.Host,
                        apiClientRequestInternal.RequestUri.Port,
                        apiClientRequestInternal.FileTransferType);

                    if (_connectionPool.UseSecureProvider)
                        return await SendViaSecurePoolAsync(apiClientRequestInternal, partitionKey);

                    return await SendViaNativePoolAsync(apiClientRequestInternal, partitionKey);
                }

                response = await OnRequest(apiClientRequest);

                // A failed response is wrapped with ToApiClientResponse so that the retry rules,
                // which read it as ApiClientResponse<TResponse>, can match its status and message
                // at the next loop check.
                if (response is not null && !response.IsSuccessStatusCode)
                    response = response.ToApiClientResponse<TResponse>(apiClientRequest);

                if (callNumber > 1 && response != null && response.IsSuccessStatusCode)
                    Logger.LogDebug("Previously failed request succeeded: {Method}: -{RequestUri}-", apiClientRequest.Method, apiClientRequest.RequestUri);
            }
            catch (IOException ioex) when (ioex.Message.Contains("TLS handshake", StringComparison.OrdinalIgnoreCase))
            {
                Logger.LogWarning(ioex, "TLS handshake error on attempt {Attempt} of {MaxAttempts} for {Method}: {RequestUri}",
                    callNumber, apiCallRule.RetryCount + 1, apiClientRequest.Method, apiClientRequest.RequestUri);

                // The last allowed attempt turns the handshake error into an IOException that
                // carries the attempt count and target, with the original error as inner
                // exception.
                if (callNumber == apiCallRule.RetryCount + 1)
                    throw new IOException(
                        $"TLS handshake failed after {callNumber} attempts to {apiClientRequest.Method} {apiClientRequest.RequestUri}",
                        ioex);

                // TLS handshake failures back off exponentially from the rule delay, capped at 30
                // s. With a 2 s delay, attempts 1, 2 and 3 wait 2 s, 4 s and 8 s; with the 60 s
                // gateway rule, every wait is capped to 30 s. The next pass also waits RetryDelay,
                // because callNumber is then above 1.
                var delay = TimeSpan.FromMilliseconds(Math.Min(
                    apiCallRule.RetryDelay.TotalMilliseconds * Math.Pow(2, callNumber - 1),
                    30000));
                Logger.LogDebug("Waiting {Delay} before TLS retry attempt {Attempt}", delay, callNumber + 1);
                await Task.Delay(delay, ct);
            }
            catch (Exception)
            {
                // Any other error is swallowed until the last allowed attempt, and the loop
                // condition decides whether to try again. Only the final failure reaches the
                // caller.
                if (callNumber == apiCallRule.RetryCount + 1)
                    throw;
            }
        }

        return response;

        // Sends an HTTP message through the native shared-handler pool. The HttpClient is created once
        // per partition and reused; the partition is drained when the bandwidth changes.
        async Task<HttpResponseMessage?> SendViaNativePoolAsync(ApiClientRequest apiClientRequest, ConnectionPartitionKey partitionKey)
        {
            // This runs before GetOrCreateNativeClient, so a bandwidth change drops the cached
            // client first, and the next client is built with the new throttle flags.
            DrainNativePartitionIfBandwidthChanged(apiClientRequest, partitionKey);

            // These flags are captured by the factory closure. They take effect only when a client
            // is first created for the partition; later requests reuse that client until it is
            // drained.
            var currentBandwidth = apiClientRequest.Preferences.UploadBandwidth?.Enabled ?? false;
            var downloadBandwidth = apiClientRequest.Preferences.DownloadBandwidth?.Enabled ?? false;
            var maxInactivityDuration = apiClientRequest.Preferences.MaxInactivityDuration;

            var client = _connectionPool.GetOrCreateNativeClient(partitionKey, () =>
            {
                var handler = new SocketsHttpHandler
                {
                    ConnectCallback = async (context, token) =>
                    {
                        // Throttling follows the partition's direction. Download partitions
                        // throttle reads only, upload partitions throttle writes only, and plain
                        // API partitions are never throttled.
                        var readThrottled = partitionKey.TransferType == FileTransferType.Download && downloadBandwidth;
                        var writeThrottled = partitionKey.TransferType == FileTransferType.Upload && currentBandwidth;

                        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
                        {
                            NoDelay = true // Disable Nagle's algorithm — small payloads must flush immediately
                        };
                        try
                        {
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                            // A port of 0 falls back to 443.
                            await socket.ConnectAsync(context.InitialRequestMessage.RequestUri!.Host,
                                context.InitialRequestMessage.RequestUri.Port == 0 ? 443 : context.InitialRequestMessage.RequestUri.Port, token);
                            // The NetworkStream owns the socket, so disposing the returned stream
                            // also closes the socket.
                            var networkStream = (Stream) new NetworkStream(socket, true);

                            if (writeThrottled)
                                networkStream = new ThrottledStream(networkStream, ThrottlingMode.WriteOnly);
                            else if (readThrottled)
                                networkStream = new ThrottledStream(networkStream, ThrottlingMode.ReadOnly);

                            // A default (zero) MaxInactivityDuration turns inactivity watching
                            // off.
                            if (maxInactivityDuration != default)
                                networkStream = new WatchStream("Native pool watcher", networkStream,
                                    maxInactivityDuration, null, null, token);

                            return networkStream;
                        }
                        catch
                        {
                            // Until the stream is returned, the socket belongs to this callback.
                            // It is disposed on any failure so that it does not leak.
                            socket.Dispose();
                            throw;
                        }
                    },
                    MaxConnectionsPerServer = GetMaxConnections(partitionKey.TransferType),
                    ConnectTimeout = TimeSpan.FromSeconds(30),
                    PooledConnectionIdleTimeout = TimeSpan.FromSeconds(180),
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5) // Recycle connections after 5m for fresh DNS/route
                };

                // Disable Expect:100-Continue for upload partitions.
                if (partitionKey.TransferType == FileTransferType.Upload)
                    handler.Expect100ContinueTimeout = TimeSpan.Zero;

                if (RequiresSslOptionsCustomization)
                    handler.SslOptions = SslOptions!;

                return handler;
            });

            // Hard timeout for the whole request, linked with the caller's token.
            using var hardTimeoutCts = apiClientRequest.Timeout != -1
                ? new CancellationTokenSource(TimeSpan.FromMilliseconds(apiClientRequest.Timeout))
                : new CancellationTokenSource();
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, hardTimeoutCts.Token);

            var response = await client.SendAsync(apiClientRequest, httpCompletionOption, linkedCts.Token);

            // Fire the immediate response callback now, while headers are in hand.
            if (onResponseAvailable != null && response.IsSuccessStatusCode)
                await onResponseAvailable(response);

            return response;
        }

        // Sends an HTTP message through a checked-out connection of the secure pool.
        async Task<HttpResponseMessage?> SendViaSecurePoolAsync(ApiClientRequest request, ConnectionPartitionKey pk)
        {
            // Only the scheme in the URI is changed to http. For an http URI, SocketsHttpHandler
            // adds no TLS layer over the stream its ConnectCallback returns, so the stream from
            // the checked-out provider is used as it is. If the URI cannot be parsed, RequestUri
            // becomes null.
            Uri.TryCreate(request.RequestUri?.AbsoluteUri.Replace("https", "http"), UriKind.Absolute, out var requestUri);
            request.RequestUri = requestUri;
            var prov = await _connectionPool.CheckoutAsync(pk, ct);

            // Record the body stream's current position BEFORE any SendAsync call, so a retry
            // replays the body from the same starting bytes rather than a stale partial position.
            var contentStartPosition = GetContentStreamPosition(request);

            try
            {
                // A transport error gets exactly one more try on the same provider, after a
                // disconnect and a body rewind. Any other failure, or a second failure, falls to
                // the outer catch, which discards the provider.
                try
                {
                    return await SendSecureCoreAsync(prov, request, pk);
                }
                catch (HttpRequestException ex) when (IsTransportError(ex))
                {
                    // Transport errors (broken pipe while sending, connection closed without response) usually
                    // mean the server rejected the request body or is already committing a response. Disconnect so
                    // the handler cannot keep writing request body bytes into the same exhausted socket.
                    prov.Disconnect();

                    // Reset the body so the retry sees the original bytes.
                    ResetRequestForRetry(request, contentStartPosition);

                    // Retry ONCE on a fresh connection.
                    return await SendSecureCoreAsync(prov, request, pk);
                }
            }
            catch
            {
                // Failures leave the connection in an unknown state — discard rather than returning a
                // reused-but-broken connection.
                _connectionPool.Discard(pk, prov);
                throw;
            }
        }

        async Task<HttpResponseMessage?> SendSecureCoreAsync(
            IHttpConnectionProvider prov, ApiClientRequest request, ConnectionPartitionKey pk)
        {
            var readThrottled = pk.TransferType == FileTransferType.Download && request.Preferences.DownloadBandwidth?.Enabled == true;
            var writeThrottled = pk.TransferType == FileTransferType.Upload && request.Preferences.UploadBandwidth?.Enabled == true;

            // Timeout strategy by transfer direction.
            //   Upload      — 2 min.
            //   Download    — 5 min.
            //   None        — 30 s.
            var socketTimeout = pk.TransferType == FileTransferType.Upload
                ? TimeSpan.FromMinutes(2)
                : pk.TransferType == FileTransferType.Download
                    ? TimeSpan.FromMinutes(5)
                    : TimeSpan.FromSeconds(30);

            // Wrap the pooled connection's root stream as NonOwningStream so that disposing the request content
            // leaves the pooled root stream open for reuse.
            Stream secureStream = new NonOwningStream(prov.Connect(request.RequestUri!, TimeSpan.FromSeconds(30), socketTimeout, readThrottled, writeThrottled));

            if (writeThrottled)
                secureStream = new ThrottledStream(secureStream, ThrottlingMode.WriteOnly);
            else if (readThrottled)
                secureStream = new ThrottledStream(secureStream, ThrottlingMode.ReadOnly);

            // Per-transfer watcher: monitors byte activity on the stream of this connection.
            if (request.Preferences.MaxInactivityDuration != default)
                secureStream = new WatchStream("Secure checkout pool watcher", secureStream,
                    request.Preferences.MaxInactivityDuration, null, null, ct);

            // ConnectCallback only receives the connection context, so the prepared stream travels
            // on the request options under s_secureStreamKey and is read back there.
            request.Options.Set(s_secureStreamKey, secureStream);

            HttpResponseMessage response;

            // The ConnectCallback reads the provider's stream from HttpRequestOptions[s_secureStreamKey].
            using (var handler = new SocketsHttpHandler
                   {
                       ConnectCallback = (context, _) =>
                       {
                           context.InitialRequestMessage.Options.TryGetValue(s_secureStreamKey, out var stream);
                           return new ValueTask<Stream>(stream!);
                       },
                       MaxConnectionsPerServer = 1,
                       ConnectTimeout = TimeSpan.FromSeconds(30),
                       PooledConnectionLifetime = TimeSpan.Zero,
                       PooledConnectionIdleTimeout = TimeSpan.Zero,
                       Expect100ContinueTimeout = TimeSpan.Zero
                   })
            using (var client = new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan })
            {
                using var hardTimeoutCts = request.Timeout != -1
                    ? new CancellationTokenSource(TimeSpan.FromMilliseconds(request.Timeout))
                    : new CancellationTokenSource();
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, hardTimeoutCts.Token);

                response = await client.SendAsync(request, httpCompletionOption, linkedCts.Token);

                // Give the caller a chance to consume the response while headers are in hand.
                if (onResponseAvailable != null && response.IsSuccessStatusCode)
                    await onResponseAvailable(response);
            }

            // The server controls the Connection Close / Keep-Alive signal.
            if (response.Headers.ConnectionClose == true)
                _connectionPool.Discard(pk, prov);
            else
                _connectionPool.Return(pk, prov);

            return response;
        }
    }

    /// <summary>Returns true when two bandwidth values represent different throttle configurations.</summary>
    private static bool HasBandwidthChanged(Bandwidth? cached, Bandwidth? current)
    {
        // Two nulls count as unchanged, and a null paired with a value counts as changed.
        // Otherwise, any difference in Enabled, Value or Unit counts as a change.
        if (cached is null && current is null) return false;
        if (cached is null || current is null) return true;
        return cached.Enabled != current.Enabled || cached.Value != current.Value || cached.Unit != current.Unit;
    }

    /// <summary>
    /// If the bandwidth for this partition changed since the last request, drains the native-shared-handler connections
    /// for that host so that new connections are created with the current handler options.
    /// </summary>
    private void DrainNativePartitionIfBandwidthChanged(ApiClientRequest request, ConnectionPartitionKey key)
    {
        // Each direction has one cached value, shared by all hosts. A change drains both the
        // native and the secure partition for this key, and plain API partitions never drain.
        if (key.TransferType == FileTransferType.Upload)
        {
            var bw = request.Preferences.UploadBandwidth;
            if (HasBandwidthChanged(_lastUploadBandwidth, bw))
            {
                _lastUploadBandwidth = bw;
                _connectionPool.DrainNativePartition(key);
                _connectionPool.DrainSecurePartition(key);
            }
        }
        else if (key.TransferType == FileTransferType.Download)
        {
            var bw = request.Preferences.DownloadBandwidth;
            if (HasBandwidthChanged(_lastDownloadBandwidth, bw))
            {
                _lastDownloadBandwidth = bw;
                _connectionPool.DrainNativePartition(key);
                _connectionPool.DrainSecurePartition(key);
            }
        }
    }

    /// <summary>Returns the maximum number of connections the native shared-handler pool should allow per server.</summary>
    private int GetMaxConnections(FileTransferType transferType) => transferType switch
    {
        FileTransferType.None => 20,
        // Transfer partitions need enough connections for the parallel slots plus a margin.
        _                    => _synchronizationConfiguration.MaxParallelUpload + 3
    };

    /// <summary>
    /// Transport-level HTTP errors mean the socket was torn down before a valid response arrived:
    /// peer closed, TLS alert, or the server aborted the body mid-send. This is safe to retry.
    /// We also check the inner socket exception to catch the cases where .NET wraps a SocketException under a generic HttpRequestException.
    /// </summary>
    private static bool IsTransportError(HttpRequestException ex)
    {
        // A SocketException directly inside, or inside an IOException, counts as a transport
        // failure.
        if (ex.InnerException is SocketException) return true;

        // A mid-transfer disconnect wraps as HttpRequestException -> IOException
        // with message "The response ended prematurely"; no inner socket in the raw chain.
        if (ex.InnerException is IOException { InnerException: SocketException }) return true;
        // The premature-end case carries no inner socket exception, so it is recognized by its
        // message text.
        if (ex.InnerException is IOException ioEx && ioEx.Message.Contains("response ended prematurely", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Returns the current position of the request body <see cref="StreamContent"/>'s underlying stream,
    /// or -1 when it cannot be determined (request has no body, the content is
    /// not a <see cref="StreamContent"/>, or the stream is not seekable). Used as the reset target for
    /// total-reset-on-partial retries.
    /// </summary>
    private static long GetContentStreamPosition(HttpRequestMessage request)
    {
        // The private _content field is read by reflection. A missing field, a non-stream body or
        // a non-seekable stream gives -1.
        if (request.Content is StreamContent streamContent &&
            s_streamContentField?.GetValue(streamContent) is Stream body &&
            body.CanSeek)
        {
            return body.Position;
        }
        return -1;
    }

    /// <summary>
    /// Rewinds an HTTP request so it can be replayed on a fresh connection:
    /// <list type="number">
    /// <item>Reset <c>HttpRequestMessage._sendStatus</c> to <c>MessageNotSent</c> so the request
    /// can be sent again.</item>
    /// <item>Seek the underlying body stream back to the captured <paramref name="contentStartPosition"/>
    /// so the socket handler serialises the ORIGINAL bytes.</item>
    /// </list>
    /// Reflection is used because <c>_sendStatus</c> is internal and <c>_content</c> is private.
    /// If a field is missing in the runtime the lookup returns null and the step is skipped.
    /// </summary>
    private static void ResetRequestForRetry(HttpRequestMessage request, long contentStartPosition)
    {
        // 1) Unblock "Cannot send the same request message multiple times"
        s_sendStatusField?.SetValue(request, 0); // MessageStatus.MessageNotSent

        // 2) Seek the body stream back to the original start so the socket handler
        // serialises the original content rather than resuming from a server-acked offset.
        if (contentStartPosition >= 0 &&
            request.Content is StreamContent streamContent &&
            s_streamContentField?.GetValue(streamContent) is Stream body &&
            body.CanSeek)
        {
            // The rewind happens only for a known, non-negative position on a seekable stream;
            // otherwise only the send status is reset.
            body.Seek(contentStartPosition, SeekOrigin.Begin);
        }
    }

    /// <summary>
    /// No owned resources are listed, so disposing this client leaves the injected compressor, pool
    /// and configuration untouched.
    /// </summary>
    protected override IEnumerable<object>? GetDisposableResources() => Array.Empty<object>();

    protected override void ReleaseReferencesToDisposableResources()
    {
    }

    /// <summary>
    /// CipherSuitesPolicy is not supported on Windows, so it is left null there. Elsewhere it is
    /// restricted to the enabled suites.
    /// </summary>
    protected static SslClientAuthenticationOptions GetSslClientAuthenticationOptions() => new()
    {
        AllowRenegotiation = true,
        ApplicationProtocols = IRuntimeInfo.ConfigurationS.SslApplicationProtocols?.ToList(),
        EnabledSslProtocols = IRuntimeInfo.ConfigurationS.SslProtocols,
        CipherSuitesPolicy = IRuntimeInfo.CurrentPlatformS == Platform.Windows
            ? null
            : new CipherSuitesPolicy(IRuntimeInfo.ConfigurationS.CipherSuitesEnabled)
    };

    #endregion
}
