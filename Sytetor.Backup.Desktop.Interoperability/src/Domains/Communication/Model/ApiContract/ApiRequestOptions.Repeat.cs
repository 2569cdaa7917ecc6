/*
 * Per-request settings for an API call. They cover chunked sending, retries, timeouts, bandwidth
 * limits, the access token, the HTTP method, header suppression and how error responses and
 * exceptions are handled. Callers set the public properties directly, but the request URI can only
 * be set through SetExactRequestUri.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using System;
using System.Net.Http;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiRequestOptions
    {
        public bool SendContentChunked { get; set; }
        public bool AllowDataFromFailedResponses { get; set; }
        public bool ExceptionsHandledExternally { get; set; }
        public bool HasSecurityCriticalContent { get; set; }
        /// <summary>
        /// Starts as true, so a new instance has the data wrapper on unless a caller turns it off.
        /// </summary>
        public bool UseDataWrapper { get; set; } = true;
        public string AccessToken { get; set; }
        public uint NumberOfRetries { get; set; }
        public TimeSpan RetryDelay { get; set; }
        public bool ForbidRetries { get; set; }
        public bool PublishExceptions { get; set; }
        /// <summary>
        /// Has a private setter, so it stays null until SetExactRequestUri is called.
        /// </summary>
        public string RequestUri { get; private set; }
        public bool UseExactRequestUri { get; private set; }
        public Bandwidth DownloadBandwidth { get; set; }
        public Bandwidth UploadBandwidth { get; set; }
        /// <summary>
        /// Defaults to 90 seconds.
        /// </summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(90);
        public TimeSpan MaxInactivityDuration { get; set; }
        public HttpMethod HttpMethod { get; set; }
        public bool NoRequestHeaders { get; set; }
        /// <summary>
        /// Receives the error response, whose Data is an ApiErrorData, along with a string.
        /// </summary>
        public Action<ApiResponse<ApiContract.ApiErrorData>, string> ErrorResponseHandler { get; set; }

        /// <summary>
        /// Sets the URI and raises UseExactRequestUri together, then returns this instance so
        /// further settings can be chained.
        /// </summary>
        public ApiRequestOptions SetExactRequestUri(string uri) {
            RequestUri = uri;
            UseExactRequestUri = true;
            return this;
        }
    }
}
