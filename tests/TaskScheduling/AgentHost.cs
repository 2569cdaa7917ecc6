using System.Collections.Concurrent;
using System.Linq.Expressions;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.Tests.TaskScheduling;

/// <summary>
/// The shared registrations the agent's Startup makes for every module (configuration, runtime,
/// service store, data collection, mapper, logging), with two test doubles: an in-memory
/// repository in place of the SQLite one and a publisher that records what is published.
/// </summary>
public static class AgentHost
{
    /// <summary>
    /// The host's container is process-wide (StaticContext, the default Quartz scheduler), so the
    /// tests that build one run one after another.
    /// </summary>
    public const string Collection = "Agent container";

    public static ContainerBuilder CreateBuilder(RecordingPublisher publisher)
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<GlobalConfiguration>().As<IGlobalConfiguration>().SingleInstance();
        builder.RegisterType<RuntimeInfo>().As<IRuntimeInfo>().SingleInstance();
        builder.RegisterType<ServiceStore>().As<IServiceStore>().SingleInstance();
        builder.RegisterType<DataCollection>().As<IDataCollection>().SingleInstance();
        builder.RegisterType<LookupCollection>().As<ILookupCollection>().SingleInstance();
        builder.RegisterInstance(new MapperConfiguration(_ => { }).CreateMapper()).As<IMapper>();
        builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterGeneric(typeof(DatabaseBackup.InMemoryRepository<,>)).As(typeof(IDataEntityRepository<,>)).As(typeof(IRepository<,>)).SingleInstance();
        builder.RegisterInstance(publisher).As<IPublisher>();
        builder.RegisterBuildCallback(scope => StaticContext.AutofacServiceProvider = scope);
        return builder;
    }
}

public class RecordingPublisher : IPublisher
{
    public ConcurrentQueue<(object Event, string Topic)> Published { get; } = new();

    public Task PublishAsync<TEvent>(TEvent @event, string topicName, Action<Exception>? onError = null) where TEvent : IEvent
    {
        Published.Enqueue((@event, topicName));
        return Task.CompletedTask;
    }
}

