using System;
using System.Net.Http;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    /// <summary>
    /// Per-request options for API calls. By default the data wrapper is on and the timeout is 90
    /// seconds; every other flag is off and NumberOfRetries is 0.
    /// </summary>
    public class ApiRequestOptions
    {
        public bool SendContentChunked { get; set; }
        public bool AllowDataFromFailedResponses { get; set; }
        public bool ExceptionsHandledExternally { get; set; }
        public bool HasSecurityCriticalContent { get; set; }
        public string AccessToken { get; set; }
        public uint NumberOfRetries { get; set; }
        public TimeSpan RetryDelay { get; set; }
        public bool ForbidRetries { get; set; }
        public bool PublishExceptions { get; set; }
        /// <summary>
        /// Private setter: RequestUri and UseExactRequestUri are only ever set together, through
        /// SetExactRequestUri.
        /// </summary>
        public string RequestUri { get; private set; }
        public bool UseExactRequestUri { get; private set; }

        /// <summary>
        /// Wraps HTTP request content in standard data field
        /// </summary>
        public bool UseDataWrapper { get; set; } = true;

        /// <summary>
        /// Timeout of HTTP request execution, 0 means no timeout.
        /// </summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Maximum waiting time between reads of request content, 0 means no restriction.
        /// </summary>
        public Bandwidth DownloadBandwidth { get; set; }

        /// <summary>
        /// Maximum waiting time between writes of request content, 0 means no restriction.
        /// </summary>
        public Bandwidth UploadBandwidth { get; set; }

        /// <summary>
        /// Maximum duration of data inactivity while reading or writing request or response content, 0 means no restriction.
        /// </summary>
        public TimeSpan MaxInactivityDuration { get; set; }

        /// <summary>
        /// Http method of request
        /// </summary>
        public HttpMethod HttpMethod { get; set; }

        /// <summary>
        /// Don't add any header to HTTP Request
        /// </summary>
        public bool NoRequestHeaders { get; set; }

        public Action<ApiResponse<ApiErrorData>, string> ErrorResponseHandler { get; set; }

        /// <summary>
        /// Returns the same instance so calls can be chained, as in new
        /// ApiRequestOptions().SetExactRequestUri(uri).
        /// </summary>
        public ApiRequestOptions SetExactRequestUri(string uri)
        {
            RequestUri = uri;
            UseExactRequestUri = true;

            return this;
        }
    }
}
