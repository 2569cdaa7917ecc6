/*
 * Converts raw HTTP responses into ApiClientResponse objects and tests retry rules against them.
 * ToApiClientResponse copies the response and records any failure. It then deserializes the
 * trimmed body according to the request's Preferences, either from an ApiResponse wrapper or
 * directly. A null response is replaced by a synthetic one built by the data overload. The three
 * Matches overloads compare status code and body text, and in turn add request method and URI
 * checks or an error-code check.
 */
using System;
using System.Net;
using System.Net.Http;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Communication.Component.ApiClient
{
    #region API Calls
    internal static class Extensions
    {
        public static ApiClientResponse<TData> ToApiClientResponse<TData>(this HttpResponseMessage sourceMessage, ApiClientRequest requestMessage)
        {
            if (sourceMessage == null)
            {
                // A missing response becomes a synthetic 417 Expectation Failed result with no
                // data and 'No response!' as both reason and error text.
                return ToApiClientResponse(default(TData), HttpStatusCode.ExpectationFailed, requestMessage, "No response!", "No response!");
            }

            // The mapped copy's status decides success below, while the body is still read from
            // sourceMessage.
            var responseMessage = sourceMessage.MapTo<ApiClientResponse<TData>>();
            responseMessage.ApiRequestMessage = requestMessage;

            try
            {
                // Thrown only to capture the exception for non-success status codes; the error
                // body is stored beside it.
                responseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                responseMessage.ErrorMessage = sourceMessage.Content.ReadAsStringAsync().Result;
                responseMessage.ErrorException = e;
            }

            // This trimmed body is used by every later branch; trimming also means a
            // whitespace-only body counts as empty.
            var content = sourceMessage.Content.ReadAsStringAsync().Result.Trim();

            // Failed responses take this path too when AllowDataFromFailedResponses is set; their
            // ErrorException from above is kept unless deserialization fails.
            if (responseMessage.IsSuccessStatusCode || requestMessage!.Preferences.AllowDataFromFailedResponses)
            {
                try
                {
                    // The error handler sees every body on this path, successful or not, parsed as
                    // an error envelope along with the raw text; if that parse throws, Data is
                    // never assigned.
                    requestMessage.Preferences.ErrorResponseHandler?.Invoke(JsonConvert.DeserializeObject<Interoperability.Domains.Communication.Model.ApiContract.ApiResponse<ApiErrorData>>(content, Interoperability.Extensions.SerializationExtensions.JsonSerializerSettings), content);

                    // For string with no wrapper, Data is the trimmed text itself (body '  ok '
                    // gives 'ok'). For string with a wrapper, or any other type, an empty body
                    // gives default. Otherwise the body is parsed either as ApiResponse<TData>,
                    // taking its Data, or directly as TData.
                    responseMessage.Data = typeof(TData) == typeof(string) ?
                        requestMessage.Preferences.UseDataWrapper ? 
                                !string.IsNullOrWhiteSpace(content) ? JsonConvert.DeserializeObject<Interoperability.Domains.Communication.Model.ApiContract.ApiResponse<TData>>(content, Interoperability.Extensions.SerializationExtensions.JsonSerializerSettings)!.Data : default(TData)
                            : (TData)(object)content
                        : !string.IsNullOrWhiteSpace(content) ? requestMessage.Preferences.UseDataWrapper ? JsonConvert.DeserializeObject<Interoperability.Domains.Communication.Model.ApiContract.ApiResponse<TData>>(content, Interoperability.Extensions.SerializationExtensions.JsonSerializerSettings)!.Data : JsonConvert.DeserializeObject<TData>(content, Interoperability.Extensions.SerializationExtensions.JsonSerializerSettings) : default(TData);
                }
                catch (Exception e)
                {
                    // A parse failure replaces any earlier exception and stores the trimmed body
                    // as the message.
                    responseMessage.ErrorException = e;
                    responseMessage.ErrorMessage = content;
                }
                
            }
            else
            {
                try
                {
                    // Best-effort parse of a failed response's body; any exception is swallowed
                    // and Data keeps its default.
                    responseMessage.Data = requestMessage.Preferences.UseDataWrapper ? JsonConvert.DeserializeObject<Interoperability.Domains.Communication.Model.ApiContract.ApiResponse<TData>>(content, Interoperability.Extensions.SerializationExtensions.JsonSerializerSettings)!.Data : JsonConvert.DeserializeObject<TData>(content, Interoperability.Extensions.SerializationExtensions.JsonSerializerSettings);
                }
                catch { /* ignored */ }

                // Overwrites the untrimmed error body stored above with the trimmed one.
                responseMessage.ErrorMessage = content;
            }
            
            return responseMessage;
        }
        /// <summary>
        /// Builds a response without any HTTP exchange; the defaults describe a missing reply, and
        /// a supplied exception's message takes precedence over errorMessage.
        /// </summary>
        public static ApiClientResponse<TData> ToApiClientResponse<TData>(this TData data, 
                                                                          HttpStatusCode statusCode= HttpStatusCode.ExpectationFailed,
                                                                          ApiClientRequest? requestMessage = null, 
                                                                          string reasonPhrase = "No response!", 
                                                                          string errorMessage= "No response!", 
                                                                          Exception? exception = null)
        {
            var ret = new ApiClientResponse<TData>()
            {
                Content = new StringContent(string.Empty),
                ReasonPhrase = reasonPhrase,
                RequestMessage = requestMessage,
                StatusCode = statusCode
            };
            // Version follows the request when one is given, otherwise HTTP 1.0.
            ret.Version = requestMessage?.Version ?? new Version(1, 0);
            ret.ErrorMessage = exception?.Message ?? errorMessage;
            ret.ErrorException = exception;
            ret.ResponseUri = null;
            ret.Data = data;
            ret.ApiRequestMessage = requestMessage;
            return ret;
        }

        /// <summary>
        /// The status code must be equal. A set ExactMessage must equal the whole body, and a set
        /// MessageContains must occur in it (ordinal, case-sensitive). For example, rule 409 with
        /// MessageContains 'locked' matches a 409 with body 'item locked' but not one with 'Item
        /// Locked'. With neither text set, the status alone decides.
        /// </summary>
        public static bool Matches(this ApiRequestRetryRule retryRule, HttpResponseMessage responseMessage)
        {
            if (retryRule != null && responseMessage != null && responseMessage.StatusCode == retryRule.StatusCode)
            {
                if (!string.IsNullOrWhiteSpace(retryRule.ExactMessage))
                {
                    // Reads the content synchronously; when both text checks are set, the body is
                    // read twice.
                    var content = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (content == null || content != retryRule.ExactMessage)
                        return false;
                }

                if (!string.IsNullOrWhiteSpace(retryRule.MessageContains))
                {
                    var content = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (content == null || !content.Contains(retryRule.MessageContains))
                        return false;
                }
                return true;
            }
            return false;
        }

        public static bool Matches(this ApiRequestRetryRule retryRule, HttpResponseMessage responseMessage, ApiClientRequest requestMessage)
        {
            if (retryRule != null && responseMessage != null && responseMessage.StatusCode == retryRule.StatusCode)
            {
                if (!string.IsNullOrWhiteSpace(retryRule.ExactMessage))
                {
                    var content = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (content == null || content != retryRule.ExactMessage)
                        return false;
                }

                if (!string.IsNullOrWhiteSpace(retryRule.MessageContains))
                {
                    var content = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (content == null || !content.Contains(retryRule.MessageContains))
                        return false;
                }

                // A rule with a RequestMethod fails whenever the request is null or uses another
                // method.
                if (retryRule.RequestMethod != null && requestMessage?.Method != retryRule.RequestMethod)
                    return false;

                // When set, the URI check decides the result: it is a case-insensitive substring
                // test on the absolute URI, and it is false if the request or its URI is null.
                if (!string.IsNullOrWhiteSpace(retryRule.RequestUriContains))
                    return requestMessage?.RequestUri?.AbsoluteUri?.Contains(retryRule.RequestUriContains, StringComparison.OrdinalIgnoreCase) == true;
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// The status and body checks are the same as in the other overloads; a nonzero ErrorCode
        /// must also equal the code in the body's data (the ApiErrorData form), and an unreadable
        /// body does not match it.
        /// </summary>
        public static bool Matches<TResponse>(this ApiRequestRetryRule retryRule, ApiClientResponse<TResponse> responseMessage)
        {
            if (retryRule != null && responseMessage != null && responseMessage.StatusCode == retryRule.StatusCode)
            {
                if (!string.IsNullOrWhiteSpace(retryRule.ExactMessage))
                {
                    var content = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (content == null || content != retryRule.ExactMessage)
                        return false;
                }

                if (!string.IsNullOrWhiteSpace(retryRule.MessageContains))
                {
                    var content = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (content == null || !content.Contains(retryRule.MessageContains))
                        return false;
                }
                // An ErrorCode of 0 disables the code check. For example, ErrorCode 42 matches
                // only a body whose data code is 42; a body without data compares against null and
                // fails.
                return retryRule.ErrorCode == 0 || retryRule.ErrorCode == responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult()
                    .TryJsonDeserialize<Interoperability.Domains.Communication.Model.ApiContract.ApiResponse<ApiErrorData>>()?.Data?.Code;
            }
            return false;
        }
    }
    #endregion
}
