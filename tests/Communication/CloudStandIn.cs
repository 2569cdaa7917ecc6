using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Autofac;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Sytetor.Backup.Desktop.Communication;
using Sytetor.Backup.Desktop.Communication.ApiClients;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Factory;
using Sytetor.Backup.Desktop.Communication.Service;
using Sytetor.Backup.Desktop.Communication.TypeMapping;
using Sytetor.Backup.Desktop.Configuration.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Models;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Synchronization.Configurations;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Communication;

[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudStandIn>;

/// <summary>
/// Starts stubs/CloudService on a free port of 127.0.0.1, points SYTETOR_CLOUD_BASE_URL at it
/// (once per test run: the base addresses are read once) and builds the communication module's
/// container with the registrations the agent's Startup.RegisterCommunicationModule makes.
/// </summary>
public class CloudStandIn : IDisposable
{
    public const string User = "agent@example.local", Password = "s3cret";
    // One stand-in for the whole test run, shared with the other parts' cloud tests: the base
    // addresses are read once per process.
    public static readonly int SharedPort = FreePort();
    public readonly int Port = SharedPort;
    private static Process? _process;

    public CloudStandIn()
    {
        Environment.SetEnvironmentVariable("SYTETOR_CLOUD_BASE_URL", $"http://127.0.0.1:{Port}/");
        if (_process is not { HasExited: false }) Start();
    }

    /// <summary>Starts the stand-in (stopping a running one), with the token lifetime given in seconds.</summary>
    public void Start(int tokenTtl = 3600)
    {
        Stop();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Sytetor.Backup.Desktop.sln"))) root = Path.GetDirectoryName(root)!;
        var dll = Path.Combine(root, "stubs/CloudService/bin/Debug/net10.0/CloudService.dll");
        if (!File.Exists(dll))
            Process.Start("dotnet", $"build \"{Path.Combine(root, "stubs/CloudService/CloudService.csproj")}\"")!.WaitForExit();
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --user {User} --password {Password} --port {Port} --token-ttl {tokenTtl}") { RedirectStandardOutput = true })!;
        _process.BeginOutputReadLine(); // its log is not needed; reading it keeps the pipe from filling
        var started = _process;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (!started.HasExited) started.Kill(); };
        for (var waited = 0; waited < 200; waited++, Thread.Sleep(50))
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { }
        throw new InvalidOperationException("The cloud stand-in did not start.");
    }

    public void Stop()
    {
        if (_process is not { HasExited: false }) return;
        _process.Kill();
        _process.WaitForExit();
    }

    // The stand-in is shared by the whole run and stopped when the test host exits.
    public void Dispose() { }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The communication module as the agent's Startup registers it, over the shared services it
    /// resolves (runtime, mapper, factories). The event bus and the configuration service of the
    /// other modules are replaced by in-memory doubles.
    /// </summary>
    public static IContainer BuildContainer()
    {
        var builder = new ContainerBuilder();

        // Startup.RegisterCommunicationModule
        builder.RegisterType<CommunicationModule>().As<ICommunicationModule>().SingleInstance();
        builder.RegisterType<CommunicationContext>().As<ICommunicationContext>().SingleInstance();
        builder.RegisterType<CommunicationObjectFactory>().As<ICommunicationObjectFactory>().SingleInstance();
        builder.RegisterType<CommunicationMessageFactory>().As<ICommunicationMessageFactory>().SingleInstance();
        builder.RegisterType<CommunicationEventFactory>().As<ICommunicationEventFactory>().SingleInstance();
        builder.RegisterType<CommunicationService>().As<ICommunicationService>().SingleInstance();
        builder.RegisterType<Desktop.Communication.Component.TokenManager.TokenManager>()
            .As<Desktop.Communication.Component.TokenManager.ITokenManager>().SingleInstance();
        builder.RegisterType<ArchiveApiClient>().As<IArchiveApiClient>().SingleInstance();
        builder.RegisterType<AuthenticationApiClient>().As<IAuthenticationApiClient>().SingleInstance();
        builder.RegisterType<FileApiClient>().As<IFileApiClient>().SingleInstance();
        builder.RegisterType<FolderApiClient>().As<IFolderApiClient>().SingleInstance();
        builder.RegisterType<HeartBeatApiClient>().As<IHeartBeatApiClient>().SingleInstance();
        builder.RegisterType<InstallationApiClient>().As<IInstallationApiClient>().SingleInstance();
        builder.RegisterType<PolicyApiClient>().As<IPolicyApiClient>().SingleInstance();
        builder.RegisterType<PstFileApiClient>().As<IPstFileApiClient>().SingleInstance();
        builder.RegisterType<RansomWareApiClient>().As<IRansomWareApiClient>().SingleInstance();
        builder.RegisterType<ShareApiClient>().As<IShareApiClient>().SingleInstance();
        builder.RegisterType<OrganizationApiClient>().As<IOrganizationApiClient>().SingleInstance();
        builder.RegisterType<DatabaseBackupFileApiClient>().As<IDatabaseBackupFileApiClient>().SingleInstance();
        builder.RegisterType<SystemSettingsApiClient>().As<ISystemSettingsApiClient>().SingleInstance();
        builder.RegisterType<FileVersionApiClient>().As<IFileVersionApiClient>().SingleInstance();
        builder.RegisterType<UsersApiClient>().As<IUsersApiClient>().SingleInstance();
        builder.RegisterType<StreamApiClient>().As<IStreamApiClient>().SingleInstance();
        builder.RegisterType<DatabaseBackupApiClient>().As<IDatabaseBackupApiClient>().SingleInstance();
        builder.RegisterType<LicenseApiClient>().As<ILicenseApiClient>().SingleInstance();
        builder.RegisterType<LogApiClient>().As<ILogApiClient>().SingleInstance();
        builder.RegisterType<DMSApiClient>().As<IDMSApiClient>().SingleInstance();
        builder.RegisterType<LogoLicenseApiClient>().As<ILogoLicenseApiClient>().SingleInstance();
        builder.RegisterType<GenericApiClient>().As<IGenericApiClient>().SingleInstance();
        builder.RegisterType<TaskBaseApiClient>().As<ITaskBaseApiClient>().SingleInstance();
        builder.RegisterType<ManagementTaskApiClient>().As<IManagementTaskApiClient>().SingleInstance();
        builder.RegisterType<HelpApiClient>().As<IHelpApiClient>().SingleInstance();
        builder.RegisterType<UsnStreamApiClient>().As<IUsnStreamApiClient>().SingleInstance();
        builder.RegisterType<UsnFileApiClient>().As<IUsnFileApiClient>().SingleInstance();
        builder.RegisterType<UsnVersionApiClient>().As<IUsnVersionApiClient>().SingleInstance();
        builder.RegisterType<FileExceptionLogApiClient>().As<IFileExceptionLogApiClient>().SingleInstance();
        builder.RegisterType<FileExceptionLogApiClientV2>().As<IFileExceptionLogApiClientV2>().SingleInstance();
        builder.RegisterType<UnfollowFolderApiClient>().As<IUnfollowFolderApiClient>().SingleInstance();
        builder.RegisterType<ApiClient>().As<IApiClient>().InstancePerDependency();
        builder.RegisterInstance(new ApiRequestOptions
        {
            SendContentChunked = false, UseDataWrapper = true, AllowDataFromFailedResponses = false,
            ExceptionsHandledExternally = false, HasSecurityCriticalContent = false, NumberOfRetries = 2,
            RetryDelay = TimeSpan.FromMilliseconds(100) /* 3 s in the agent: shortened to keep the tests fast */, PublishExceptions = true, RequestTimeout = TimeSpan.FromSeconds(90),
        }).SingleInstance().AsSelf();

        // the shared services (Startup.RegisterInteroperabilityModule, RegisterSynchronizationModule)
        builder.RegisterType<GlobalConfiguration>().As<IGlobalConfiguration>().SingleInstance();
        builder.RegisterType<RuntimeInfo>().As<IRuntimeInfo>().SingleInstance();
        builder.RegisterType<ServiceStore>().As<IServiceStore>().SingleInstance();
        builder.Register(_ => new DataCollection(null!)).As<IDataCollection>().SingleInstance();
        builder.RegisterType<DefaultStreamCompressor>().As<IStreamCompressor>().SingleInstance();
        builder.RegisterInstance(new SynchronizationConfiguration()).As<ISynchronizationConfiguration>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.Register(c => new MapperConfiguration(config =>
        {
            config.AddProfile<InteroperabilityTypeMappingProfile>();
            config.AddProfile(new CloudApiTypeMappingProfile(() => null!));
            config.AddProfile<CommunicationTypeMappingProfile>();
        }).CreateMapper()).As<IMapper>().SingleInstance();
        builder.RegisterInstance(DispatchProxy.Create<ICommonContext, Answers>()).As<ICommonContext>();
        builder.RegisterInstance(DispatchProxy.Create<IPublisher, Answers>()).As<IPublisher>();
        builder.RegisterInstance(DispatchProxy.Create<IConsumer<ApplicationExceptionEvent>, Answers>()).As<IConsumer<ApplicationExceptionEvent>>();
        builder.RegisterInstance(DispatchProxy.Create<IConfigurationService, ConfigurationStore>()).As<IConfigurationService>();

        var container = builder.Build();
        StaticContext.AutofacServiceProvider = container;
        return container;
    }

    /// <summary>Answers every call with a finished task or the default value.</summary>
    public class Answers : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask
            : method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [null])
                : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
    }

    /// <summary>
    /// The configuration service (022) as far as the token manager uses it: configurations kept
    /// in memory by type, and the configuration object factory.
    /// </summary>
    public class ConfigurationStore : DispatchProxy
    {
        private static readonly Dictionary<Type, object?> Stored = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.IsGenericMethod ? method.GetGenericArguments()[0] : typeof(object);
            switch (method.Name)
            {
                case "get_Context": return Create<IConfigurationContext, ConfigurationStore>();
                case "get_ObjectFactory": return new ConfigurationObjectFactory();
                case "CreateOrUpdateConfigurationAsync": Stored[type] = args![0]!.GetType().GetProperty("Data")!.GetValue(args[0]); return Reply(typeof(bool), true);
                case "DeleteConfigurationAsync": return Reply(typeof(bool), Stored.Remove(type));
                case "GetConfigurationAsync": return Reply(type, Stored.GetValueOrDefault(type));
                default: throw new NotSupportedException(method.Name);
            }
        }

        private static object Reply(Type type, object? data)
        {
            var factory = StaticContext.AutofacServiceProvider!.Resolve<ICommunicationMessageFactory>();
            var response = typeof(IServiceMessageFactory).GetMethod(nameof(IServiceMessageFactory.CreateServiceResponse))!
                .MakeGenericMethod(type).Invoke(factory, [factory, data, null, null, null]);
            return typeof(Task).GetMethod(nameof(Task.FromResult))!
                .MakeGenericMethod(typeof(IServiceResponse<>).MakeGenericType(type)).Invoke(null, [response])!;
        }
    }
}
