using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.DataAccess.DatabaseContext;
using Sytetor.Backup.Desktop.DataAccess.Repository;
using Sytetor.Backup.Desktop.EventDispatcher.TPL;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;

namespace Sytetor.Backup.Desktop.Tests.FileSystem;

/// <summary>
/// The tests that build the agent's container share its process-wide service provider and its
/// workspace database, so they run one at a time in the core parts' test collection.
/// </summary>
internal static class AgentCollection
{
    public const string Name = "Core parts";
}

/// <summary>
/// The agent's common registrations (015 Startup.RegisterInteroperabilityModule: configuration,
/// runtime, factories, stores, TPL event bus), with silent loggers and no type mappings; each test
/// adds its part's registrations as Startup does and creates the topics it uses.
/// </summary>
internal static class AgentContainer
{
    public static IContainer Build(Action<ContainerBuilder> registerPart, Action<IEventBus> createTopics)
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterType<GlobalConfiguration>().As<IGlobalConfiguration>().SingleInstance();
        builder.RegisterType<RuntimeInfo>().As<IRuntimeInfo>().SingleInstance();
        builder.RegisterType<EventFactory>().As<IEventFactory>().SingleInstance();
        builder.RegisterType<ServiceMessageFactory>().As<IServiceMessageFactory>().SingleInstance();
        builder.RegisterType<CommonContext>().As<ICommonContext>().SingleInstance();
        builder.RegisterType<CommonObjectFactory>().As<ICommonObjectFactory>().SingleInstance();
        builder.RegisterType<CommonEventFactory>().As<ICommonEventFactory>().SingleInstance();
        builder.RegisterType<CommonMessageFactory>().As<ICommonMessageFactory>().SingleInstance();
        builder.RegisterType<ServiceStore>().As<IServiceStore>().SingleInstance();
        builder.RegisterType<DataCollection>().As<IDataCollection>().SingleInstance();
        builder.RegisterType<LookupCollection>().As<ILookupCollection>().SingleInstance();
        builder.RegisterInstance(new MapperConfiguration(_ => { }).CreateMapper()).As<IMapper>();
        // 015 Startup.RegisterDataAccessModule: repositories over the agent's SQLite database.
        var dataManipulationOptions = new DataManipulationOptions
        {
            KeepConnectionAlive = false, SaveChanges = true, TrackEntityState = false, UpdateReferencedEntities = true,
            UseNewContextInstance = false, DefaultPropertyIgnoranceEnabled = true
        };
        builder.RegisterGeneric(typeof(DefaultDataEntityRepository2<,>)).As(typeof(IRepository<,>))
            .WithParameter("defaultDataManipulationOptions", dataManipulationOptions).InstancePerDependency();
        builder.RegisterGeneric(typeof(AlteredDataEntityRepository<,>)).As(typeof(IDataEntityRepository<,>))
            .WithParameter("defaultDataManipulationOptions", dataManipulationOptions).InstancePerDependency();
        builder.RegisterType<DefaultDbContext>().AsSelf().As<DbContext>().InstancePerDependency();
        builder.RegisterGeneric(typeof(TPLConsumer<>)).As(typeof(IConsumer<>)).InstancePerDependency();
        builder.RegisterType<TPLEventBus>().As<IEventBus>().As<IPublisher>().SingleInstance();
        registerPart(builder);
        builder.RegisterBuildCallback(scope =>
        {
            StaticContext.AutofacServiceProvider = scope;
            // The application manager's start sets the central logger.
            IRuntimeInfo.SetCentralLoggerS(NullLogger.Instance);
            createTopics(scope.Resolve<IEventBus>());
        });
        return builder.Build();
    }

    /// <summary>
    /// Brings the agent's database up to date as the agent does (its migrations) and adds the rows.
    /// </summary>
    public static void SeedDatabase(IContainer container, params object[] rows)
    {
        using var database = container.Resolve<DefaultDbContext>();
        Directory.CreateDirectory(Path.GetDirectoryName(database.PhysicalDatabaseFilePath)!);
        database.Database.Migrate();
        database.AddRange(rows);
        database.SaveChanges();
    }

    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMilliseconds = 5000)
    {
        for (var i = 0; i < timeoutMilliseconds / 50 && !condition(); i++)
            await Task.Delay(50);
        return condition();
    }
}
