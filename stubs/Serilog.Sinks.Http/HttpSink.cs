// Stand-in for the Serilog.Sinks.Http package (not served here), with only the members that the
// logging service and the log API client use: the client contract the sink posts through and the
// WriteTo.Http(requestUri, queueLimitBytes, httpClient) sink. Events are sent in batches, each batch
// a JSON array of Serilog's JSON event form, through the given client to requestUri.
using System.Text;
using Microsoft.Extensions.Configuration;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.Http;

namespace Serilog.Sinks.Http
{
    public interface IHttpClient : IDisposable
    {
        void Configure(IConfiguration configuration);

        Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken);
    }

    internal sealed class HttpSink(string requestUri, IHttpClient httpClient) : IBatchedLogEventSink, IDisposable
    {
        private readonly JsonFormatter _formatter = new();

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var writer = new StringWriter();
            writer.Write('[');
            var first = true;
            foreach (var logEvent in batch)
            {
                if (!first) writer.Write(',');
                _formatter.Format(logEvent, writer);
                first = false;
            }
            writer.Write(']');

            using var content = new MemoryStream(Encoding.UTF8.GetBytes(writer.ToString()));
            using var response = await httpClient.PostAsync(requestUri, content, CancellationToken.None);
            response.EnsureSuccessStatusCode();
        }

        public Task OnEmptyBatchAsync() => Task.CompletedTask;

        public void Dispose() => httpClient.Dispose();
    }
}

namespace Serilog
{
    public static class HttpSinkLoggerConfigurationExtensions
    {
        public static LoggerConfiguration Http(this LoggerSinkConfiguration sinkConfiguration, string requestUri,
            long? queueLimitBytes, IHttpClient httpClient)
        {
            // No limit given: the queue of pending events is unbounded.
            var options = new BatchingOptions();
            if (queueLimitBytes is null) options.QueueLimit = null;
            return sinkConfiguration.Sink(new HttpSink(requestUri, httpClient), options);
        }
    }
}
