using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Logging;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>
/// The agent's container started from a new workspace database as Startup's build callback starts it
/// (logging, then the application manager's initialisation and start), and the sign-in screen's call.
/// </summary>
internal static class AgentStart
{
    public static async Task<StartupContainer> StartAsync()
    {
        var agent = await CreateAsync();
        // The start retries a failed initialisation every minute; a test fails instead of waiting.
        Assert.True(await agent.Resolve<IApplicationManagerModule>().StartAsync("App Startup").WaitAsync(TimeSpan.FromSeconds(60)));
        return agent;
    }

    /// <summary>
    /// The start's initialisation alone (workspace, database, cloud access, sign-in state, installation,
    /// configuration, runtime, modules), without the runtime loop that the start then runs, so that a
    /// test's status changes are its own. A restart keeps the workspace database of the agent before it.
    /// </summary>
    public static async Task<StartupContainer> InitializeAsync(bool restart = false)
    {
        var agent = await CreateAsync(restart);
        var initializationService = agent.Resolve<IInitializationService>();
        (await initializationService.InitializeAsync(initializationService.Context.MessageFactory.CreateServiceRequest(agent, InitializationContext.Operation)))
            .ThrowIfFailedOrNot(true, "initialization failed");
        return agent;
    }

    private static async Task<StartupContainer> CreateAsync(bool restart = false)
    {
        if (!restart) CoreContainer.DeleteDatabases();
        var agent = new StartupContainer();
        await agent.Resolve<ILoggingModule>().StartAsync("App Startup");
        Assert.True(await agent.Resolve<IApplicationManagerModule>().InitializeAsync("App Startup"));
        return agent;
    }

    public static async Task<IServiceResponse<LoginResult>> SignInAsync(this StartupContainer agent, string password = CloudStandIn.Password)
    {
        var runtimeService = agent.Resolve<IRuntimeService>();
        return await runtimeService.AuthenticateAsync(runtimeService.Context.MessageFactory.CreateServiceRequest(agent, new LoginInfo { Email = CloudStandIn.User, Password = password }));
    }
}
