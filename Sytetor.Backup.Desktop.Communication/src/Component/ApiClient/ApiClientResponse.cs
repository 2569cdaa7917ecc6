/*
 * Extends HttpResponseMessage with an error message, the caught exception, the originating
 * ApiClientRequest and, in the generic form, the deserialized payload.
 */
using System;
using System.Net.Http;

namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient
{

    public class ApiClientResponse: HttpResponseMessage
    {
        public string? ErrorMessage { get; set; }
        public Exception? ErrorException { get; set; }
        public Uri? ResponseUri { get; set; }
        public ApiClientRequest? ApiRequestMessage { get; set; }
    }

    public class ApiClientResponse<TData> : ApiClientResponse
    {
        public TData? Data { get; set; }
    }
}
