using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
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
    private static async Task<IContainer> StartAsync()
    {
        var builder = CoreContainer.Create(new SerilogLoggerFactory());
        CoreContainer.RegisterLoggingModule(builder);
        builder.RegisterType<UnusedLogApiClient>().As<ILogApiClient>();
        var container = CoreContainer.Build(builder);
        await container.Resolve<IEventBus>().CreateTopicAsync<SystemSettingsConfigurationChangedEvent>(SystemSettingsConfigurationChangedEvent.TopicKey.ToString());
        Assert.True(await container.Resolve<ILoggingModule>().StartAsync("test"));
        return container;
    }

    private static async Task<string> ReadLogAsync()
    {
        await Log.CloseAndFlushAsync();
        return await System.IO.File.ReadAllTextAsync(Path.Join(IRuntimeInfo.WorkspacePathS, "log.txt"));
    }

    [Fact]
    public async Task StartedModule_WritesThroughSerilogToTheWorkspaceLog()
    {
        await using var container = await StartAsync();
        var marker = Guid.NewGuid().ToString();

        // Components resolved after the module started log through the agent's logger factory.
        container.Resolve<ILogger<LoggingModuleTests>>().LogInformation("marker {Marker}", marker);

        Assert.Matches($@"\[INF\] marker {marker}", await ReadLogAsync());
    }

    [Fact]
    public async Task SystemSettingsChange_SetsTheMinimumLevel()
    {
        await using var container = await StartAsync();
        container.Resolve<IGlobalConfiguration>().SystemSettings.log_level = LogLevel.Error;
        var marker = Guid.NewGuid().ToString();

        await container.Resolve<IEventBus>().PublishAsync(new SystemSettingsConfigurationChangedEvent(), SystemSettingsConfigurationChangedEvent.TopicKey.ToString());
        var runtime = container.Resolve<IRuntimeInfo>();
        for (var i = 0; i < 200 && runtime.LogLevelSwitch.MinimumLevel != LogEventLevel.Error; i++) await Task.Delay(10);
        Assert.Equal(LogEventLevel.Error, runtime.LogLevelSwitch.MinimumLevel);

        var logger = container.Resolve<ILogger<LoggingModuleTests>>();
        logger.LogWarning("dropped {Marker}", marker);
        logger.LogError("kept {Marker}", marker);
        var log = await ReadLogAsync();
        Assert.Contains($"kept {marker}", log);
        Assert.DoesNotContain($"dropped {marker}", log);
        runtime.LogLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
    }
}
