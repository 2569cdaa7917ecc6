/*
 * Holds one retry rule. Its fields can be matched against a response or request: status code,
 * error code, exact or partial message, HTTP method and a URI fragment. It also holds the delay
 * and count to retry with.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract
{
    public class ApiRequestRetryRule
    {
        public string Name { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public int ErrorCode { get; set; }
        public TimeSpan RetryDelay { get; set; }
        public uint RetryCount { get; set; }
        public string ExactMessage { get; set; }
        public string MessageContains { get; set; }
        public HttpMethod RequestMethod { get; set; }
        public string RequestUriContains { get; set; }
    }
}
