using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.CloudOperations;
using System;


namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient
{
    #region API Calls
    /// <summary>
    /// Request message that layers header-style options (Accept, Content-Type, chunking, timeouts)
    /// over HttpRequestMessage; Accept, Content-Type and Transfer-Encoding live in a private header
    /// collection, not in Headers.
    /// </summary>
    public class ApiClientRequest : HttpRequestMessage
    {
        private bool _keepAlive;
        private int _timeout;
        private int _continueTimeout;
        private int _readWriteTimeout;
        private const string ChunkedHeader = "chunked";
        private readonly WebHeaderCollection _webHeaderCollection = new WebHeaderCollection();
        /// <summary>
        /// Bit flags for boolean options; SendChunked is the only flag read or written here.
        /// </summary>
        private Booleans _booleans = Booleans.Default;

        public ApiClientRequest(HttpMethod method, string requestUri) : base(method, requestUri)
        {

        }

        /// <summary>
        /// Gets or sets the value of the Accept header.
        /// </summary>
        /// <value>
        /// The value of the Accept header.
        /// </value>
        public string Accept
        {
            get => _webHeaderCollection["Accept"];
            // Setting null or empty removes the header, so the getter then returns null.
            set => SetSpecialHeaders("Accept", value);
        }


        /// <summary>
        /// Gets or sets the value of the Content-Type header.
        /// </summary>
        /// <value>
        /// The value of the Content-Type header.
        /// </value>
        public string ContentType
        {
            get => _webHeaderCollection["Content-Type"];
            set => SetSpecialHeaders("Content-Type", value);
        }


        /// <summary>
        /// Gets or sets a Boolean value that determines whether to make a persistent connection to the Internet resource.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if the request should make a persistent connection to the Internet resource.
        /// </value>
        public bool KeepAlive
        {
            get => _keepAlive;
            set
            {
                // True adds "Keep-Alive" to Connection; false sets ConnectionClose. Switching from
                // true to false leaves the earlier Keep-Alive token in Connection.
                if (value)
                    Headers.Connection.Add("Keep-Alive");
                else
                    Headers.ConnectionClose = true;
                _keepAlive = value;
            }
        }

        /// <summary>
        /// Gets or sets a Boolean value that determines whether the request to use chunked transfer encoding.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if chunk data is sent to the Internet resource.
        /// </value>
        public bool SendChunked
        {
            get => (_booleans & Booleans.SendChunked) != 0;
            set
            {
                if (value)
                    _booleans |= Booleans.SendChunked;
                else
                    _booleans &= ~Booleans.SendChunked;
                // Headers.TransferEncodingChunked is recomputed from the flag after every set, so
                // it always mirrors SendChunked.
                Headers.TransferEncodingChunked = (_booleans & Booleans.SendChunked) != 0;
            }
        }


        /// <summary>Gets or sets the value of the Transfer-Encoding header.</summary>
        /// <returns>The value of the Transfer-Encoding HTTP header. The default value is <see langword="null" />.</returns>
        public string? TransferEncoding
        {
            get => _webHeaderCollection["Transfer-Encoding"];
            set
            {
                // Null, empty or whitespace-only input clears the stored value instead of storing
                // a blank one.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _webHeaderCollection.Remove("Transfer-Encoding");
                }
                else
                {
                    // Any value containing "chunked", in any case, is rejected; chunking is
                    // controlled only through SendChunked.
                    if (value.IndexOf(ChunkedHeader, StringComparison.OrdinalIgnoreCase) != (-1))
                    {
                        throw new ArgumentException("value");
                    }

                    // A non-chunked Transfer-Encoding is accepted only once SendChunked is true,
                    // so set SendChunked first.
                    if (!SendChunked)
                    {
                        throw new InvalidOperationException();
                    }

                    string text = HttpValidationHelpers.CheckBadHeaderValueChars(value);
                    _webHeaderCollection["Transfer-Encoding"] = text;
                }
            }
        }

        /// <summary>
        /// Gets or sets the time-out value in milliseconds.
        /// </summary>
        /// <value>
        /// The number of milliseconds to wait before the request times out.
        /// </value>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// The value specified for a set operation is less than zero and is not equal to <see cref="F:System.Threading.Timeout.Infinite" />.
        /// </exception>
        public int Timeout
        {
            get => _timeout;
            set
            {
                // Only -1 (Timeout.Infinite) is allowed below zero; zero is accepted.
                if (value < 0 && value != System.Threading.Timeout.Infinite)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                _timeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the time-out value in milliseconds for the Expect: 100-Continue response.
        /// </summary>
        /// <value>
        /// The number of milliseconds to wait for a Expect: 100-Continue response.
        /// </value>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// The value specified for a set operation is less than -1.
        /// </exception>
        public int ContinueTimeout
        {
            get => _continueTimeout;
            set
            {
                // Same range as Timeout: zero and above, or -1.
                if (value < 0 && value != System.Threading.Timeout.Infinite)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                _continueTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets a time-out in milliseconds when writing to or reading from a stream.
        /// </summary>
        /// <value>
        /// The number of milliseconds before the writing or reading times out.
        /// </value>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// The value specified for a set operation is less than or equal to zero and is not equal to <see cref="F:System.Threading.Timeout.Infinite" />.
        /// </exception>
        public int ReadWriteTimeout
        {
            get => _readWriteTimeout;
            set
            {
                // Unlike Timeout and ContinueTimeout, zero is rejected here; valid values are -1
                // or at least 1.
                if (value <= 0 && value != System.Threading.Timeout.Infinite)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                _readWriteTimeout = value;
            }
        }

        public FileTransferType FileTransferType { get; set; }
        public DataFormat DataFormat { get; set; }
        public Dictionary<string, object> QueryParameters { get; set; }

        /// <summary>
        /// Remove runs first so that a null or empty value leaves the header absent rather than
        /// blank.
        /// </summary>
        private void SetSpecialHeaders(string headerName, string value)
        {
            _webHeaderCollection.Remove(headerName);
            if (!string.IsNullOrEmpty(value))
            {
                _webHeaderCollection[headerName] = value;
            }
        }

        public bool IsMonitored { get; set; }
        public bool UseCompression { get; set; }
        public ApiRequestOptions Preferences { get; set; }
    }

    /// <summary>
    /// Request that also carries the typed response produced for it.
    /// </summary>
    public class ApiClientRequest<TResponse> : ApiClientRequest
    {
        public ApiClientRequest(HttpMethod method, string requestUri) : base(method, requestUri)
        {

        }

        public ApiClientResponse<TResponse> Response { get; set; }
    }

    /// <summary>
    /// Request that carries a typed body; RequestBody and Content are separate properties.
    /// </summary>
    public class ApiClientRequest<TResponse, TRequestBody> : ApiClientRequest<TResponse>
    {
        public ApiClientRequest(HttpMethod method, string requestUri) : base(method, requestUri)
        {

        }
        public TRequestBody RequestBody { get; set; }
        /// <summary>
        /// Blocks on reading Content; returns null when Content is null.
        /// </summary>
        public string RequestBodyString => Content?.ReadAsStringAsync()?.Result;

    }

    


    #endregion
}
