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
    public const string User = Communication.CloudStandIn.User, Password = Communication.CloudStandIn.Password;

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
/// A sign-in to the stand-in that leaves the token in the runtime.
/// </summary>
public static class CloudHost
{
    public static async Task SignInAsync(IContainer container)
    {
        var login = await container.Resolve<IAuthenticationApiClient>().LoginAsync(new LoginInfo { Email = CloudStandIn.User, Password = CloudStandIn.Password });
        container.Resolve<IRuntimeInfo>().CloudServiceToken = login.Data.AccessToken;
    }

    /// <summary>Removes the signed-in account's installations and the agent key they registered, so the shared stand-in's account has none for later tests.</summary>
    public static async Task DeleteInstallationsAsync(IContainer container)
    {
        using var http = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", container.Resolve<IRuntimeInfo>().CloudServiceToken) } };
        await http.DeleteAsync($"{CloudStandIn.BaseUrl}/security/v1/agent/secret");
        foreach (var installation in await container.Resolve<IInstallationApiClient>().GetMyInstallationsAsync())
            (await http.DeleteAsync($"{CloudStandIn.BaseUrl}/product/v1/installations/{installation.Id}")).EnsureSuccessStatusCode();
    }
}
