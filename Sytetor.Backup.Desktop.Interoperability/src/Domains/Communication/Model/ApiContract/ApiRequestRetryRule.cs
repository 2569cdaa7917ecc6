using System;
using System.Net;
using System.Net.Http;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    /// <summary>
    /// Describes which failed responses a rule applies to (status code, error code, message,
    /// method, URI fragment) and how often and how far apart retries happen. RetryCount is
    /// unsigned, so it cannot be negative.
    /// </summary>
    public class ApiRequestRetryRule
    {
        /// <summary>
        /// Descriptional name of the retry rule
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// HTTP response status code 
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Error code of the response
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Retry attempt interval of the rule
        /// </summary>
        public TimeSpan RetryDelay { get; set; }

        /// <summary>
        /// Retry attempt count of the rule
        /// </summary>
        public uint RetryCount { get; set; }

        /// <summary>
        /// Must match string of error response message
        /// </summary>
        public string ExactMessage { get; set; }

        /// <summary>
        /// Contains string of error response message
        /// </summary>
        public string MessageContains { get; set; }

        /// <summary>
        /// HTTP request method
        /// </summary>
        public HttpMethod RequestMethod { get; set; }

        /// <summary>
        /// Contains string of request URI
        /// </summary>
        public string RequestUriContains { get; set; }
    }
}
