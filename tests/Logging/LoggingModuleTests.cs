/*
 * Starts the logging module in the agent's container with a Serilog logger factory and checks what
 * follows. Messages reach log.txt in the workspace, and a published system-settings change moves
 * the runtime's level switch. Applying logging settings through the service is reported as
 * applied. The tests run in one collection and share Serilog's static Log and the workspace log
 * file.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Logging;

[Collection(CoreCollection.Name)]
public class LoggingModuleTests
{
    /// <summary>The agent's container with the host's logger factory, Serilog's (Program's UseSerilog).</summary>
    private static async Task<StartupContainer> StartAsync()
    {
        // Registering a SerilogLoggerFactory as ILoggerFactory makes every ILogger<T> resolved
        // afterwards write through Serilog.
        var container = new StartupContainer(builder => builder.RegisterInstance(new SerilogLoggerFactory()).As<ILoggerFactory>());
        Assert.True(await container.Resolve<ILoggingModule>().StartAsync("test"));
        return container;
    }

    private static async Task<string> ReadLogAsync()
    {
        // Closing and flushing the static logger puts buffered events on disk before the file is
        // read. This closes the logger, so each test starts the module again through StartAsync.
        await Log.CloseAndFlushAsync();
        return await System.IO.File.ReadAllTextAsync(Path.Join(IRuntimeInfo.WorkspacePathS, "log.txt"));
    }

    [Fact]
    public async Task StartedModule_WritesThroughSerilogToTheWorkspaceLog()
    {
        using var container = await StartAsync();
        var marker = Guid.NewGuid().ToString();

        // Components resolved after the module started log through the agent's logger factory.
        container.Resolve<ILogger<LoggingModuleTests>>().LogInformation("marker {Marker}", marker);

        // The pattern expects the level tag "[INF]" directly before the message text.
        Assert.Matches($@"\[INF\] marker {marker}", await ReadLogAsync());
    }

    [Fact]
    public async Task SystemSettingsChange_SetsTheMinimumLevel()
    {
        using var container = await StartAsync();
        // The event is published with no payload, so the new level has to be in the global
        // configuration before it goes out.
        container.Resolve<IGlobalConfiguration>().SystemSettings.log_level = LogLevel.Error;
        var marker = Guid.NewGuid().ToString();

        await container.Resolve<IEventBus>().PublishAsync(new SystemSettingsConfigurationChangedEvent(), SystemSettingsConfigurationChangedEvent.TopicKey.ToString());
        var runtime = container.Resolve<IRuntimeInfo>();
        // The level change lands asynchronously. The switch is polled every 10 ms for up to 200
        // tries, about 2 seconds.
        for (var i = 0; i < 200 && runtime.LogLevelSwitch.MinimumLevel != LogEventLevel.Error; i++) await Task.Delay(10);
        Assert.Equal(LogEventLevel.Error, runtime.LogLevelSwitch.MinimumLevel);

        var logger = container.Resolve<ILogger<LoggingModuleTests>>();
        logger.LogWarning("dropped {Marker}", marker);
        logger.LogError("kept {Marker}", marker);
        var log = await ReadLogAsync();
        Assert.Contains($"kept {marker}", log);
        Assert.DoesNotContain($"dropped {marker}", log);
        // Resets the switch to Verbose at the end so the Error minimum is not left in place.
        runtime.LogLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
    }

    [Fact]
    public async Task AppliedSettings_WithConsole_AreReportedAsApplied()
    {
        using var container = await StartAsync();
        var service = container.Resolve<ILoggingService>();
        var settings = service.Context.MessageFactory.CreateLoggingSettings(LogLevel.Trace, true, true, false);

        var response = await service.ApplySettingsAsync(service.Context.MessageFactory.CreateServiceRequest(this, settings));

        Assert.True(response.IsSuccessful);
        // Both the response's success flag and its boolean payload must be true.
        Assert.True(response.Data);
    }
}
