using Autofac;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Logging;

/// <summary>
/// The cloud log store's client; the HTTP sink only sends while the cloud's basic services can be used.
/// </summary>
internal sealed class UnusedLogApiClient : ILogApiClient
{
    public void Configure(IConfiguration configuration) { }
    public Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken) => throw new NotSupportedException();
    public void Dispose() { }
}

[Collection(CoreCollection.Name)]
public class LoggingModuleTests
{
    [Fact]
    public async Task StartedModule_WritesThroughSerilogToTheWorkspaceLog()
    {
        var builder = CoreContainer.Create(new SerilogLoggerFactory());
        CoreContainer.RegisterLoggingModule(builder);
        builder.RegisterType<UnusedLogApiClient>().As<ILogApiClient>();
        using var container = CoreContainer.Build(builder);
        await container.Resolve<IEventBus>().CreateTopicAsync<SystemSettingsConfigurationChangedEvent>(SystemSettingsConfigurationChangedEvent.TopicKey.ToString());
        var logPath = Path.Join(IRuntimeInfo.WorkspacePathS, "log.txt");
        var marker = Guid.NewGuid().ToString();

        Assert.True(await container.Resolve<ILoggingModule>().StartAsync("test"));
        var loggingService = container.Resolve<ILoggingService>();
        (await loggingService.WriteTestLogsAsync(loggingService.Context.MessageFactory.CreateServiceRequest(this))).ThrowIfFailed();
        Log.Logger.Information("marker {Marker}", marker);
        await Log.CloseAndFlushAsync();

        var log = await System.IO.File.ReadAllTextAsync(logPath);
        Assert.Contains("[FTL] Critical aaa", log);
        Assert.Contains(marker, log);
    }
}
