/*
 * Forwards batches of log entries to the backup API's "logs/bulkStore" endpoint and shields
 * callers from failures. Every path returns an HttpResponseMessage, and errors are swallowed into
 * a fixed OK response. The stream overloads wrap their stream in content and delegate to the
 * HttpContent overload, which converts the JSON payload into LogItemInfo contracts and posts them.
 * A failure counter and a pause timestamp, kept as instance state across calls, stop sending for
 * an hour after repeated failures.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Logging;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Communication.ApiClients
{
    public class LogApiClient : ApiClientBase, ILogApiClient
    {
        /// <summary>
        /// Counts consecutive failed sends; it resets to zero after a success and on every call
        /// made while a pause is in effect.
        /// </summary>
        private int _numberOfLogSendFailures;
        private DateTime _logSendPausedAt;

        /// <summary>
        /// This one OK instance is returned alike for paused sends, for the call that starts a
        /// pause, and for failed sends.
        /// </summary>
        private readonly HttpResponseMessage _okResponse = new HttpResponseMessage(HttpStatusCode.OK);

        public LogApiClient(ILifetimeScope lifetimeScope, IApiClient apiClient) : base(lifetimeScope, apiClient, config => config.ArchiveApiServiceUri)
        {
            apiClient.BaseAddress = Constants.BackupBaseAddress;
            apiClient.ServiceUri = "logs/bulkStore";
        }

        public void Configure(IConfiguration configuration)
        {
            
        }

        public async Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken)
        {
            return await PostAsync(requestUri, new StreamContent(contentStream));
        }

        public async Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream)
        {
            return await PostAsync(requestUri, new StreamContent(contentStream));
        }
        
        public async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
        {
            try
            {
                // While less than 60 minutes have passed since the pause began, nothing is sent;
                // clearing the counter here lets sending resume once the hour ends.
                if (_logSendPausedAt != DateTime.MinValue && _logSendPausedAt.AddMinutes(60) > DateTime.Now)
                {
                    _numberOfLogSendFailures = 0;
                    return _okResponse;
                }

                // Example: ten consecutive failures raise the counter to 10, so the eleventh call
                // logs once, starts the pause and skips sending.
                if (_numberOfLogSendFailures >= 10)
                {
                    Logger.LogCritical($"Too many failures while posting logs to log api! Pausing log sending for 60 minutes..");
                    _logSendPausedAt = DateTime.Now;
                    return _okResponse;
                }

                _logSendPausedAt = DateTime.MinValue;

                // The body is parsed into ExpandoObjects, serialized again, parsed into LogItem[]
                // and then mapped to LogItemInfo; any parse or mapping error lands in the catch
                // and counts as a failure.
                var data = content.ReadAsStringAsync().Result.JsonDeserialize<System.Collections.Generic.IEnumerable<ExpandoObject>>();

                var eventLogsJson = data.JsonSerialize().JsonDeserialize<LogItem[]>();

                var eventLogs = Context.Mapper.Map<System.Collections.Generic.IEnumerable<LogItemInfo>>(eventLogsJson);
                
                var response = await ApiClient.PostWithoutResponseHandlingAsync<string, System.Collections.Generic.IEnumerable<LogItemInfo>>(requestUri, queryParameters: _emptyQueryParametersCollection, requestBody: eventLogs, ct: _cancellationTokenSource.Token, configurator: ConfigureLogApiRequestDefaultOptions);

                _numberOfLogSendFailures = 0;
                _logSendPausedAt = DateTime.MinValue;

                return response;
            }
            catch (Exception e)
            {
                _numberOfLogSendFailures++;
                Logger.LogError(e, $"Error while posting logs to log api!");
                return _okResponse;
            }
        }

        private void ConfigureLogApiRequestDefaultOptions(ApiRequestOptions options)
        {
            options.RetryDelay = TimeSpan.FromSeconds(10);
        }
    }
}
