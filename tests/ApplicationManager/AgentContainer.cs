using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sytetor.Backup.Desktop.ApplicationManager;
using Sytetor.Backup.Desktop.Communication.ApiClients;
using Sytetor.Backup.Desktop.Communication.Component.TokenManager;
using Sytetor.Backup.Desktop.Communication.Service;
using Sytetor.Backup.Desktop.Communication.TypeMapping;
using Sytetor.Backup.Desktop.DataAccess.TypeMapping;
using Sytetor.Backup.Desktop.Integration.TypeMapping;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Synchronization.Configurations;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.ApplicationManager.Context;
using Sytetor.Backup.Desktop.ApplicationManager.Factory;
using Sytetor.Backup.Desktop.ApplicationManager.Service;
using Sytetor.Backup.Desktop.InstallationManager;
using Sytetor.Backup.Desktop.InstallationManager.Context;
using Sytetor.Backup.Desktop.InstallationManager.Factory;
using Sytetor.Backup.Desktop.InstallationManager.Service;
using Sytetor.Backup.Desktop.Integration;
using Sytetor.Backup.Desktop.Integration.Context;
using Sytetor.Backup.Desktop.Integration.Factory;
using Sytetor.Backup.Desktop.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>
/// The agent's container for the application manager, installation and integration parts, registered as 015's
/// Startup registers them (RegisterInteroperabilityModule, RegisterApplicationManagerModule,
/// RegisterInstallationModule, RegisterIntegrationModule). Services of parts that are not in this build yet are answered by
/// <see cref="AbsentPart"/>; every log line is kept in <see cref="Log"/>.
/// </summary>
internal sealed class AgentContainer : IDisposable
{
    public List<string> Log { get; } = new();
    public IContainer Container { get; }

    public AgentContainer(Action<ContainerBuilder>? extra = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddProvider(new ListLoggerProvider(Log)).SetMinimumLevel(LogLevel.Trace))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterSource(new AbsentPartSource());
        builder.Register(_ => new AutoMapper.MapperConfiguration(_ => { }).CreateMapper()).As<AutoMapper.IMapper>().SingleInstance();

        // RegisterInteroperabilityModule (the part of it these services use)
        builder.RegisterType<GlobalConfiguration>().As<IGlobalConfiguration>().SingleInstance();
        builder.RegisterType<RuntimeInfo>().As<IRuntimeInfo>().SingleInstance();
        builder.RegisterType<CommonContext>().As<ICommonContext>().SingleInstance();
        builder.RegisterType<CommonObjectFactory>().As<ICommonObjectFactory>().SingleInstance();
        builder.RegisterType<CommonEventFactory>().As<ICommonEventFactory>().SingleInstance();
        builder.RegisterType<CommonMessageFactory>().As<ICommonMessageFactory>().SingleInstance();
        builder.RegisterType<ServiceStore>().As<IServiceStore>().SingleInstance();
        builder.RegisterType<DataCollection>().As<IDataCollection>().SingleInstance();

        // RegisterApplicationManagerModule
        builder.RegisterType<ApplicationManagerModule>().As<IApplicationManagerModule>().SingleInstance();
        builder.RegisterType<ApplicationManagerContext>().As<IApplicationManagerContext>().SingleInstance();
        builder.RegisterType<ApplicationManagerObjectFactory>().As<IApplicationManagerObjectFactory>().SingleInstance();
        builder.RegisterType<ApplicationManagerMessageFactory>().As<IApplicationManagerMessageFactory>().SingleInstance();
        builder.RegisterType<ApplicationManagerEventFactory>().As<IApplicationManagerEventFactory>().SingleInstance();
        builder.RegisterType<InitializationService>().As<IInitializationService>().SingleInstance();
        builder.RegisterType<RuntimeService>().As<IRuntimeService>().SingleInstance();
        builder.RegisterType<ManagementService>().As<IManagementService>().SingleInstance();
        builder.RegisterType<ShellService>().As<IShellService>().SingleInstance();
        builder.RegisterType<ConfigurationManager>().As<IConfigurationManager>().SingleInstance();
        builder.RegisterType<EventOrchestrator>().As<IEventOrchestrator>().SingleInstance();
        builder.RegisterType<ModuleManager>().As<IModuleManager>().SingleInstance();
        builder.RegisterType<StatusManager>().As<IStatusManager>().SingleInstance();
        builder.RegisterType<ApplicationManagementTaskHandler>().AsSelf().SingleInstance();
        builder.RegisterType<LocalWorkspacePullTaskHandler>().AsSelf().SingleInstance();
        builder.RegisterType<PerformanceProfilingTaskHandler>().AsSelf().SingleInstance();
        // ApplicationManagerModule also takes these two, which Startup registers in RegisterFolderBackup.
        builder.RegisterType<FullSyncResetTaskHandler>().AsSelf().SingleInstance();
        builder.RegisterType<MaintenanceSyncTaskHandler>().AsSelf().SingleInstance();

        // RegisterInstallationModule
        builder.RegisterType<InstallationModule>().As<IInstallationModule>().SingleInstance();
        builder.RegisterType<InstallationContext>().As<IInstallationContext>().SingleInstance();
        builder.RegisterType<InstallationObjectFactory>().As<IInstallationObjectFactory>().SingleInstance();
        builder.RegisterType<InstallationMessageFactory>().As<IInstallationMessageFactory>().SingleInstance();
        builder.RegisterType<InstallationEventFactory>().As<IInstallationEventFactory>().SingleInstance();
        builder.RegisterType<InstallationService>().As<IInstallationService>().SingleInstance();

        // RegisterIntegrationModule
        builder.RegisterType<IntegrationModule>().As<IIntegrationModule>().SingleInstance();
        builder.RegisterType<IntegrationContext>().As<IIntegrationContext>().SingleInstance();
        builder.RegisterType<IntegrationObjectFactory>().As<IIntegrationObjectFactory>().SingleInstance();
        builder.RegisterType<IntegrationMessageFactory>().As<IIntegrationMessageFactory>().SingleInstance();
        builder.RegisterType<IntegrationEventFactory>().As<IIntegrationEventFactory>().SingleInstance();
        builder.RegisterType<ExternalLicenseService>().As<IExternalLicenseService>().SingleInstance();

        extra?.Invoke(builder);
        Container = builder.Build();
        StaticContext.AutofacServiceProvider = Container;
    }

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    /// <summary>
    /// The container with the parts the services reach the workspace and the cloud through, as Startup registers
    /// them: data access over a new workspace database, security, configuration, logging, and communication pointed
    /// at the cloud stand-in (one per test run); the module is initialised and its start's initialisation run.
    /// </summary>
    public static async Task<AgentContainer> WithCloudAsync(Action<ContainerBuilder>? extra = null)
    {
        var agent = new AgentContainer(builder =>
        {
            CoreContainer.RegisterDataAccessModule(builder);
            CoreContainer.RegisterSecurityModule(builder);
            CoreContainer.RegisterConfigurationModule(builder);
            CoreContainer.RegisterLoggingModule(builder);
            builder.RegisterType<EventFactory>().As<IEventFactory>().SingleInstance();
            builder.RegisterType<ServiceMessageFactory>().As<IServiceMessageFactory>().SingleInstance();
            builder.RegisterType<LookupCollection>().As<ILookupCollection>().SingleInstance();
            builder.RegisterInstance(SerializationExtensions.JsonSerializerSettings).As<JsonSerializerSettings>().SingleInstance();
            CloudHost.RegisterCommunication(builder);
            builder.RegisterType<CommunicationService>().As<ICommunicationService>().SingleInstance();
            builder.RegisterType<TokenManager>().As<ITokenManager>().InstancePerDependency();
            builder.RegisterType<GenericApiClient>().As<IGenericApiClient>().SingleInstance();
            builder.RegisterType<DMSApiClient>().As<IDMSApiClient>().SingleInstance();
            builder.RegisterType<HeartBeatApiClient>().As<IHeartBeatApiClient>().SingleInstance();
            builder.RegisterType<InstallationApiClient>().As<IInstallationApiClient>().SingleInstance();
            builder.RegisterType<LicenseApiClient>().As<ILicenseApiClient>().SingleInstance();
            builder.RegisterType<LogoLicenseApiClient>().As<ILogoLicenseApiClient>().SingleInstance();
            builder.RegisterType<ManagementTaskApiClient>().As<IManagementTaskApiClient>().SingleInstance();
            builder.RegisterType<PolicyApiClient>().As<IPolicyApiClient>().SingleInstance();
            builder.RegisterType<SystemSettingsApiClient>().As<ISystemSettingsApiClient>().SingleInstance();
            builder.RegisterType<UsersApiClient>().As<IUsersApiClient>().SingleInstance();
            builder.RegisterInstance(new SynchronizationConfiguration()).As<ISynchronizationConfiguration>();
            // RegisterInteroperabilityModule's mapper
            builder.Register(context => new AutoMapper.MapperConfiguration(config =>
            {
                var commonContextFactory = context.Resolve<Func<ICommonContext>>();
                config.AddProfile<InteroperabilityTypeMappingProfile>();
                config.AddProfile(new CloudApiTypeMappingProfile(commonContextFactory));
                config.AddProfile<CloneableTypeMappingProfile>();
                config.AddProfile<DataAccessTypeMappingProfile>();
                config.AddProfile<CommunicationTypeMappingProfile>();
                config.AddProfile<IntegrationTypeMappingProfile>();
            }).CreateMapper()).As<AutoMapper.IMapper>().SingleInstance();
            extra?.Invoke(builder);
        });
        CoreContainer.DeleteDatabases();
        Assert.True(await agent.Resolve<IApplicationManagerModule>().InitializeAsync(agent));
        var initializationService = agent.Resolve<IInitializationService>();
        (await initializationService.InitializeAsync(initializationService.Context.MessageFactory.CreateServiceRequest(agent, global::Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.InitializationContext.Operation)))
            .ThrowIfFailedOrNot(true, "initialization failed");
        return agent;
    }

    /// <summary>Signs in to the cloud stand-in through the runtime service, as the agent's sign-in screen does.</summary>
    public async Task<IServiceResponse<LoginResult>> SignInAsync(string password = CloudStandIn.Password)
    {
        var runtimeService = Resolve<IRuntimeService>();
        return await runtimeService.AuthenticateAsync(runtimeService.Context.MessageFactory.CreateServiceRequest(this, new LoginInfo { Email = CloudStandIn.User, Password = password }));
    }

    public void Dispose() => Container.Dispose();

    private sealed class ListLoggerProvider(List<string> log) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new ListLogger(log);
        public void Dispose() { }
    }

    private sealed class ListLogger(List<string> log) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (log) log.Add(formatter(state, exception) + (exception is null ? "" : " " + exception.Message));
        }
    }
}

/// <summary>
/// A service of a part that is not in this build yet: every call does nothing and answers the
/// empty value (a finished task where a task is expected).
/// </summary>
public class AbsentPart : DispatchProxy
{
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var returnType = targetMethod!.ReturnType;
        if (returnType == typeof(Task)) return Task.CompletedTask;
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = returnType.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
        return returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
    }
}

/// <summary>
/// Supplies an <see cref="AbsentPart"/> for any unregistered interface of the shared contracts
/// (modules excepted: the module manager loads only registered modules).
/// </summary>
internal sealed class AbsentPartSource : IRegistrationSource
{
    public bool IsAdapterForIndividualComponents => false;

    public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
    {
        if (service is not IServiceWithType typed || !typed.ServiceType.IsInterface ||
            typed.ServiceType.Namespace?.StartsWith("Sytetor.Backup.Desktop.Interoperability") != true ||
            typeof(Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module.IModule).IsAssignableFrom(typed.ServiceType) || registrationAccessor(service).Any())
            return [];

        var type = typed.ServiceType;
        var create = typeof(DispatchProxy).GetMethods().Single(method => method.Name == nameof(DispatchProxy.Create) && method.IsGenericMethod)
            .MakeGenericMethod(type, typeof(AbsentPart));
        return [RegistrationBuilder.ForDelegate(type, (_, _) => create.Invoke(null, null)!).As(service).SingleInstance().CreateRegistration()];
    }
}
