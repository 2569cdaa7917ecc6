using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Autofac;
using AutoMapper;
using Sytetor.Backup.Desktop.Communication.ApiClients;
using Sytetor.Backup.Desktop.Communication.Component.ApiClient;
using Sytetor.Backup.Desktop.Communication.Context;
using Sytetor.Backup.Desktop.Communication.Factory;
using Sytetor.Backup.Desktop.Communication.TypeMapping;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract;
using Sytetor.Backup.Desktop.Interoperability.TypeMappings;
using Sytetor.Backup.Desktop.Tests.TaskScheduling;

namespace Sytetor.Backup.Desktop.Tests.Share;

/// <summary>
/// One cloud stand-in (stubs/CloudService) per test run, on a free port; SYTETOR_CLOUD_BASE_URL
/// points the API clients' base addresses at it, as the agent reads them.
/// </summary>
public static class CloudStandIn
{
    public const string User = "agent@example.local";
    public const string Password = "s3cret";

    private static readonly Lazy<string> BaseUrlValue = new(Start);

    public static string BaseUrl => BaseUrlValue.Value;

    private static readonly List<Communication.CloudStandIn> Running = new();

    private static string Start()
    {
        Running.Add(new Communication.CloudStandIn());
        return Environment.GetEnvironmentVariable("SYTETOR_CLOUD_BASE_URL")!;
    }
}

/// <summary>
/// The communication registrations of the agent's Startup.RegisterCommunicationModule that the
/// API clients under test need, and a sign-in to the stand-in that leaves the token in the runtime.
/// </summary>
public static class CloudHost
{
    public static void RegisterCommunication(ContainerBuilder builder)
    {
        _ = CloudStandIn.BaseUrl;
        builder.RegisterType<CommunicationContext>().As<ICommunicationContext>().SingleInstance();
        builder.RegisterType<CommunicationObjectFactory>().As<ICommunicationObjectFactory>().SingleInstance();
        builder.RegisterType<CommunicationMessageFactory>().As<ICommunicationMessageFactory>().SingleInstance();
        builder.RegisterType<CommunicationEventFactory>().As<ICommunicationEventFactory>().SingleInstance();
        builder.RegisterType<AuthenticationApiClient>().As<IAuthenticationApiClient>().SingleInstance();
        builder.RegisterType<OrganizationApiClient>().As<IOrganizationApiClient>().SingleInstance();
        builder.RegisterType<ShareApiClient>().As<IShareApiClient>().SingleInstance();
        builder.RegisterType<ArchiveApiClient>().As<IArchiveApiClient>().SingleInstance();
        builder.RegisterType<PstFileApiClient>().As<IPstFileApiClient>().SingleInstance();
        builder.RegisterType<ApiClient>().As<IApiClient>().InstancePerDependency();
        builder.RegisterInstance(new ApiRequestOptions
        {
            SendContentChunked = false, UseDataWrapper = true, AllowDataFromFailedResponses = false,
            ExceptionsHandledExternally = false, HasSecurityCriticalContent = false, NumberOfRetries = 2,
            RetryDelay = TimeSpan.FromSeconds(3), PublishExceptions = true, RequestTimeout = TimeSpan.FromSeconds(90),
        }).SingleInstance().AsSelf();
        builder.RegisterType<CommonContext>().As<ICommonContext>().SingleInstance();
        builder.RegisterType<CommonObjectFactory>().As<ICommonObjectFactory>().SingleInstance();
        builder.RegisterType<CommonEventFactory>().As<ICommonEventFactory>().SingleInstance();
        builder.RegisterType<CommonMessageFactory>().As<ICommonMessageFactory>().SingleInstance();
        builder.RegisterType<DefaultStreamCompressor>().As<IStreamCompressor>().SingleInstance();
        builder.Register(_ => new MapperConfiguration(config =>
        {
            config.AddProfile<InteroperabilityTypeMappingProfile>();
            config.AddProfile<CommunicationTypeMappingProfile>();
        }).CreateMapper()).As<IMapper>().SingleInstance();
    }

    public static async Task SignInAsync(IContainer container)
    {
        var login = await container.Resolve<IAuthenticationApiClient>().LoginAsync(new LoginInfo { Email = CloudStandIn.User, Password = CloudStandIn.Password });
        container.Resolve<IRuntimeInfo>().CloudServiceToken = login.Data.AccessToken;
    }
}
