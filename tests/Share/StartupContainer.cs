using System.Collections.Concurrent;
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.APIService;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Tests.Share;

/// <summary>
/// The agent's container as the agent's Startup builds it (<see cref="Startup.RegisterModules"/>, the topics of
/// <see cref="Startup.CreateTopics"/>), with the cloud stand-in of the test run behind every base address.
/// The application manager is not started; a test starts what it needs as Startup's build callback does.
/// Every log line is kept in <see cref="Log"/>; <paramref name="extra"/> may replace a registration.
/// </summary>
public sealed class StartupContainer : IDisposable
{
    // Read by the tests while the agent's threads still write to it.
    public ConcurrentQueue<string> Log { get; } = new();
    public IContainer Container { get; }

    public StartupContainer(Action<ContainerBuilder>? extra = null)
    {
        _ = CloudStandIn.BaseUrl;
        var builder = new ContainerBuilder();
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddProvider(new ListLoggerProvider(Log)).SetMinimumLevel(LogLevel.Trace))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        Startup.RegisterModules(builder);
        extra?.Invoke(builder);
        Container = builder.Build();
        StaticContext.AutofacServiceProvider = Container;
        Startup.CreateTopics(Container.Resolve<IEventBus>());
    }

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    // Stops the modules a test loaded, so that their loops do not reach the next test's workspace database.
    public void Dispose()
    {
        foreach (var module in Resolve<IModuleManager>().LoadedModules.ToList())
            module.StopAsync(this).Wait(TimeSpan.FromSeconds(10));
        Container.Dispose();
    }

    private sealed class ListLoggerProvider(ConcurrentQueue<string> log) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new ListLogger(log, categoryName);
        public void Dispose() { }
    }

    private sealed class ListLogger(ConcurrentQueue<string> log, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            log.Enqueue($"{logLevel} {category}: {formatter(state, exception)}{(exception == null ? "" : " " + exception)}");
        }
    }
}
