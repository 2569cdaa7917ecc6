using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;

namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient;

public interface IApiClient : IComponent<ICommunicationContext>
{
    /// <summary>
    /// Read-write on the contract, so any holder of this component can repoint the client. Set it
    /// before issuing requests.
    /// </summary>
    string BaseAddress { get; set; }
    /// <summary>
    /// Read-write like BaseAddress. It is kept as a separate value from BaseAddress in the
    /// contract.
    /// </summary>
    string ServiceUri { get; set; }
   
    /// <summary>
    ///   Performs a request GET with a query string parameters, optional request body and SSL.
    /// </summary>
    /// <typeparam name="TResponse"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<TResponse> GetAsync<TResponse>(
        string resource,
        Dictionary<string, object> queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TResponse : class;

    /// <summary>
    /// Performs a request POST with a query string parameters, required request body and SSL.
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<TItem> PostAsync<TItem>(
        string resource,
        Dictionary<string, object> queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TItem : class;

    /// <summary>
    /// Performs a request POST with a query string parameters, required request body and SSL.
    /// </summary>
    /// <typeparam name="TResponse"></typeparam>
    /// <typeparam name="TInputItem"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<TResponse> PostAsync<TResponse, TInputItem>(
        string resource,
        Dictionary<string, object> queryParameters,
        TInputItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TResponse : class;

    /// <summary>
    /// Performans a request PUT with a query string parameters, required request body and SSL.
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<TItem> PutAsync<TItem>(
        string resource,
        Dictionary<string, object> queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TItem : class;

    /// <summary>
    /// Performans a request PUT with a query string parameters, required request body and SSL.
    /// </summary>
    /// <typeparam name="TResponse"></typeparam>
    /// <typeparam name="TRequestBody"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<TResponse> PutAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object> queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TResponse : class;

    /// <summary>
    /// Performans a request DELETE SSL.
    /// </summary>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on.</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<bool> DeleteAsync (
        string resource,
        Dictionary<string, object> queryParameters,
        CancellationToken ct=default,
        Action<ApiRequestOptions> configurator = null);

    /// <summary>
    /// Performs a request DELETE with a required request body SSL.
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on.</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<TItem> DeleteAsync<TItem>(
        string resource,
        Dictionary<string, object> queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TItem : class;

    /// <summary>
    ///   Performs a request GET with a query string parameters, optional request body, SSL , without using 'bool Succesful' property of the 'ApiClientResponse'.
    /// </summary>
    /// <typeparam name="TResponse"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<ApiClientResponse<TResponse>> GetWithoutResponseHandlingAsync<TResponse>(
        string resource,
        Dictionary<string, object> queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TResponse : class;

    /// <summary>
    /// Performs a request POST with a query stringparameters, required request body, SSL without using 'bool Succesful' property of the 'ApiClientResponse'.
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<ApiClientResponse<TItem>> PostWithoutResponseHandlingAsync<TItem>(
        string resource,
        Dictionary<string, object> queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TItem : class;

    /// <summary>
    /// Performs a request POST with a query string parameters, required request body, SSL without using 'bool Succesful' property of the 'ApiClientResponse'.
    /// </summary>
    /// <typeparam name="TResponse"></typeparam>
    /// <typeparam name="TRequestBody"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<ApiClientResponse<TResponse>> PostWithoutResponseHandlingAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object> queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TResponse : class;

    /// <summary>
    /// Performans a request PUT with a query string parameters, required request body and SSL.
    /// </summary>
    /// <typeparam name="TItem"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<ApiClientResponse<TItem>> PutWithoutResponseHandlingAsync<TItem>(
        string resource,
        Dictionary<string, object> queryParameters,
        TItem requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TItem : class;

    /// <summary>
    /// Performans a request PUT with a query string parameters, required request body and SSL without using 'bool Succesful' property of the 'ApiClientResponse'.
    /// </summary>
    /// <typeparam name="TResponse"></typeparam>
    /// <typeparam name="TRequestBody"></typeparam>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on</param>
    /// <param name="requestBody">Request body</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<ApiClientResponse<TResponse>> PutWithoutResponseHandlingAsync<TResponse, TRequestBody>(
        string resource,
        Dictionary<string, object> queryParameters,
        TRequestBody requestBody,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null) where TResponse : class;

    /// <summary>
    /// Performans a request DELETE SSL without using 'bool Succesful' property of the 'ApiClientResponse'.
    /// </summary>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on.</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns>Returns api response.</returns>
    Task<ApiClientResponse> DeleteWithoutResponseHandlingAsync(
        string resource,
        Dictionary<string, object> queryParameters,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null);

    /// <summary>
    /// Performans a download request GET with a query string parameters, optional request body and SSL as File out;
    /// </summary>
    /// <param name="resource">Resource that would be consumed.</param>
    /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on.</param>
    /// <param name="downloadPath">Path to where the request will be saved as file.</param>
    /// <param name="ct">CancellationToken for cancel operation when it want.</param>
    /// <param name="configurator">Configuration parametres for request.</param>
    /// <returns></returns>
    Task<bool> DownloadAsync(
        string resource,
        Dictionary<string, object> queryParameters,
        string downloadPath,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null);

    /// <summary>
     /// Performans a download request GET with a query string parameters, optional request body and SSL as Stream;
     /// </summary>
     /// <param name="resource">Resource that would be consumed.</param>
     /// <param name="queryParameters">Request parameters.  The query parameters are building something like Parameter1 = Value1 & Parameter2 = Value2 And so on.</param>
     /// <param name="downloadStream">Stream object which be read.</param>
     /// <param name="decompress">If true, the stream can be decompressed after returning from the request.</param>
     /// <param name="ct">CancellationToken for cancel operation when it want.</param>
     /// <param name="configurator">Configuration parametres for request.</param>
     /// <returns></returns>
    Task<bool> DownloadAsync(
        string resource,
        Dictionary<string, object> queryParameters,
        Stream downloadStream,
        bool decompress,
        CancellationToken ct = default,
        Action<ApiRequestOptions> configurator = null);

    /// <summary>
    /// Performan a download request POST with a query string parameters, optional request body and SSL as Stream
    /// </summary>
    /// <param name="resource"></param>
    /// <param name="queryParameters"></param>
    /// <param name="downloadStream"></param>
    /// <param name="decompress">If true, the stream can be decompressed after returning from the request.</param>
    /// <param name="ct"></param>
    /// <param name="configurator"></param>
    /// <returns></returns>
    Task<bool> DownloadPostAsync(
         string resource,
         Dictionary<string, object> queryParameters,
         Stream downloadStream,
         bool decompress,
         CancellationToken ct = default,
         Action<ApiRequestOptions> configurator = null);
    /// <summary>
    /// Uploads a stream content to remote wanted uri (POST)
    /// </summary>
    /// <param name="resource"></param>
    /// <param name="upStream"></param>
    /// <param name="compressContent"></param>
    /// <param name="ct"></param>
    /// <param name="configurator"></param>
    /// <returns></returns>
    Task<string> UploadStreamAsync(
        string resource, 
        Stream upStream, 
        bool compressContent = true,
        CancellationToken ct = default, 
        Action<ApiRequestOptions> configurator = null);
}
