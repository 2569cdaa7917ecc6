/*
 * Sets up the application's global Serilog logger and keeps its level and outputs in step with the
 * system settings. On start it builds one logger whose console, file and HTTP outputs are each
 * switched on or off by flags in the shared runtime context. Its minimum level comes from the
 * context's level switch. It then subscribes to settings-change events and maps the configured
 * level onto that switch. Callers can rewrite the level and output flags through
 * ApplySettingsAsync, which then writes sample messages at every level.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging.Service;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Serilog;
using Serilog.Events;

namespace Sytetor.Backup.Desktop.Logging.Service;

public class LoggingService : ServiceBase<ICommonContext>, ILoggingService
{
    /// <summary>
    /// Delivers settings-change events; the handler registered in StartInternalAsync reads the new
    /// log level from the shared configuration.
    /// </summary>
    private readonly IConsumer<SystemSettingsConfigurationChangedEvent>
        _systemSettingsConfigurationChangeConsumer;

    private readonly ILogApiClient _logApiClient;

    public LoggingService(ILifetimeScope lifetimeScope, ILogApiClient logApiClient,
        IConsumer<SystemSettingsConfigurationChangedEvent> systemSettingsConfigurationChangeConsumer) : base(
        lifetimeScope)
    {
        _logApiClient = logApiClient;
        _systemSettingsConfigurationChangeConsumer = systemSettingsConfigurationChangeConsumer;
    }


    #region Startup/Shutdown

    

    /// <summary>
    /// The logger is built before the subscription and the base start, so messages logged from then
    /// on already reach the configured outputs.
    /// </summary>
    protected override async Task<bool> StartInternalAsync(IServiceRequest request)
    {
        // The sink conditions are checked for every log event, and the level comes from a shared
        // switch, so later changes to Context.Runtime take effect without rebuilding the logger.
        Log.Logger = new LoggerConfiguration()
            .Enrich.WithProperty("LogSourceName", Context.Runtime.Configuration.ProductName)
            .Enrich.WithProperty("SourceVersion", Context.Runtime.Configuration.ProductVersionShort)
            .Enrich.WithProperty("LogUnitName", "{Module|Service|Component}")
            .Enrich.WithProperty("CorrelationId", "{E48693BF-A3E1-4B4E-9C9E-E304650F8EED}")
            .Enrich.WithProperty("Details", new Dictionary<string, string>())
            .MinimumLevel.Override("Microsoft", LogEventLevel.Fatal)
            .MinimumLevel.Override("Quartz", LogEventLevel.Information)
            .MinimumLevel.ControlledBy(Context.Runtime.LogLevelSwitch)
            .Enrich.FromLogContext() // Bu sayede log olayları (log events) ilgili bir context içindeyken log'larda önceden tanımlanmış bazı parametreler elde edilebiliyor.
            .WriteTo.Conditional(logEvent => (Context.Runtime.LogSinks & LogSinks.Console) != LogSinks.None,
                sink =>
                {
                    sink.Console(LogEventLevel.Verbose,
                        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
                })
            .WriteTo.Conditional(logEvent =>
                    (Context.Runtime.LogSinks &
                     LogSinks.File) !=
                    LogSinks.None,
                sink =>
                {
                    // Rolls over at 10 * 1024 * 1024 = 10,485,760 bytes per file and keeps at most
                    // 50 files, so about 500 MiB of logs. It flushes to disk every second.
                    sink.File(
                        $"{IRuntimeInfo.WorkspacePathS}{Path.DirectorySeparatorChar}log.txt",
                        LogEventLevel.Verbose,
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10 * 1024 * 1024,
                        retainedFileCountLimit: 50,
                        rollOnFileSizeLimit: true,
                        flushToDiskInterval: TimeSpan.FromSeconds(1)
                    );
                })
            .WriteTo.Conditional(logEvent =>
                    (Context.Runtime.LogSinks &
                     LogSinks.Http) !=
                    LogSinks.None &&
                    Context.Runtime
                        .CanUseCloudBasicServices,
                sink =>
                {
                    // Sends events through the injected log API client, but only while the Http
                    // flag is set and cloud basic services are usable; both are checked for each
                    // event.
                    sink.Http("", queueLimitBytes: null,
                        httpClient: _logApiClient);
                })
            .CreateLogger();

        await _systemSettingsConfigurationChangeConsumer.StartAsync(
            SystemSettingsConfigurationChangedEvent.TopicKey.ToString(),
            1, @event =>
            {
                // Maps the Microsoft level names onto Serilog levels: Trace becomes Verbose and
                // Critical becomes Fatal. Any value not listed throws ArgumentOutOfRangeException.
                Context.Runtime.LogLevelSwitch.MinimumLevel = Context.Configuration.SystemSettings.log_level switch
                {
                    Microsoft.Extensions.Logging.LogLevel.Information => LogEventLevel.Information,
                    Microsoft.Extensions.Logging.LogLevel.Trace => LogEventLevel.Verbose,
                    Microsoft.Extensions.Logging.LogLevel.Debug => LogEventLevel.Debug,
                    Microsoft.Extensions.Logging.LogLevel.Warning => LogEventLevel.Warning,
                    Microsoft.Extensions.Logging.LogLevel.Error => LogEventLevel.Error,
                    Microsoft.Extensions.Logging.LogLevel.Critical => LogEventLevel.Fatal,
                    Microsoft.Extensions.Logging.LogLevel.None => new Func<LogEventLevel>(() =>
                    {
                        // None clears every sink flag, so nothing is written at any level until
                        // ApplySettingsAsync sets the flags again. The level is set to Fatal as
                        // the strictest one.
                        Context.Runtime.LogSinks = LogSinks.None;
                        return LogEventLevel.Fatal;
                    }).Invoke(),
                    _ => throw new ArgumentOutOfRangeException()
                };
                // Logged as critical so the message passes every minimum level. When the level is
                // None the sinks are already cleared, so this line goes nowhere.
                Logger.LogCritical($"Logging level set to {Context.Runtime.LogLevelSwitch.MinimumLevel}");
                return Task.CompletedTask;
            });

        return await base.StartInternalAsync(request);
    }
    
    #endregion

    #region Public Methods

    /// <summary>
    /// Stores the requested level in the system settings, rebuilds the sink flags from the request,
    /// and writes the sample messages.
    /// </summary>
    public async Task<IServiceResponse<bool>> ApplySettingsAsync(IServiceRequest<LoggingSettings> request)
    {
        return await TryServiceResponseAsync(async () =>
        {
            Context.Configuration.SystemSettings.Update(this, settings =>
            {
                settings.log_level = request.Data.MinimumLevel;
            }, out _);

            // Cleared first so any output not requested is switched off. For example, console and
            // file requested gives Console | File, even if Http was on before.
            Context.Runtime.LogSinks = LogSinks.None;
            if (request.Data.LogToConsole)
                Context.Runtime.LogSinks |= LogSinks.Console;
            if (request.Data.LogToFile)
                Context.Runtime.LogSinks |= LogSinks.File;
            if (request.Data.LogToHttp)
                Context.Runtime.LogSinks |= LogSinks.Http;
            
            await WriteTestLogsAsync(request);
            return true;
        });
    }

    /// <summary>
    /// Writes one message at each of the six levels, so the user can see which levels and outputs
    /// the current settings let through.
    /// </summary>
    public async Task<IServiceResponse<bool>> WriteTestLogsAsync(IServiceRequest request)
    {
        return await TryServiceResponse(() =>
        {
            Logger.LogTrace("Trace aaa");
            Logger.LogDebug("Debug aaa");
            Logger.LogInformation("Information aaa");
            Logger.LogWarning("Warning aaa");
            Logger.LogError("Error aaa");
            Logger.LogCritical("Critical aaa");

            return true;
        }).AsTaskResult();
    }
    #endregion
}
