/*
 * Drives the application status through the status manager of a freshly started or initialised
 * agent, each test over a new workspace database, and checks which changes the manager takes. A
 * change's result is true when the manager takes it. In the declined cases here, the runtime's
 * status stays as it was. Both who asks (the requester) and the request's mode decide whether a
 * change is taken.
 */
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>The status transitions of the initialised agent (no runtime loop: the status changes are the test's own).</summary>
[Collection("Agent container")]
public class StatusManagerTests
{
    /// <summary>
    /// Builds a status change request and hands it to the manager. Without a requester, the status
    /// manager itself is named as the one asking, and the configuration-update test relies on that
    /// to see a refusal.
    /// </summary>
    private static async Task<bool> ChangeStatusAsync(StartupContainer agent, ApplicationStatus status, ApplicationStatusMode mode = ApplicationStatusMode.Determined, object? requester = null)
    {
        var statusManager = agent.Resolve<IStatusManager>();
        var request = statusManager.Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(requester ?? statusManager, status, mode, "test", false, false);
        return await statusManager.SetApplicationStatusAsync(request);
    }

    [Fact]
    public async Task Start_KeepsTheModulesThatNeedALicenceInactive_AndReadiesTheOthers()
    {
        // Runs the full start, including its runtime loop, so the modules' status lines reach the
        // container's log. A module that needs a licence is left disabled, while the integration
        // module is readied.
        using var agent = await AgentStart.StartAsync();

        Assert.Contains(agent.Log, line => line.Contains("'Folder Backup Module /Business' is DisabledByRuntime : Required license not found!"));
        Assert.Contains(agent.Log, line => line.Contains("'Integration Module /Business' is Initialized : App status changing to 'Initialized'"));
        Assert.DoesNotContain(agent.Log, line => line.Contains("'Integration Module /Business' is DisabledByRuntime"));
    }

    [Fact]
    public async Task StopStatus_StopsTheBusinessModules()
    {
        using var agent = await AgentStart.InitializeAsync();
        Assert.Equal(ModuleStatus.Initialized, agent.Resolve<IIntegrationModule>().Status);

        // Entering RequiresLicense moves the integration module from Initialized to Stopped.
        Assert.True(await ChangeStatusAsync(agent, ApplicationStatus.RequiresLicense));

        Assert.Equal(ModuleStatus.Stopped, agent.Resolve<IIntegrationModule>().Status);
        Assert.Equal(ApplicationStatus.RequiresLicense, agent.Resolve<IStatusManager>().Context.Runtime.Application.Status);
    }

    [Fact]
    public async Task StatusChange_IsDeclinedDuringAConfigurationUpdate_UnlessTheConfigurationManagerAsks()
    {
        using var agent = await AgentStart.InitializeAsync();
        var runtime = agent.Resolve<IStatusManager>().Context.Runtime;
        // The configuration manager puts the application into the configuration-update stop. From
        // then on, only a request from the configuration manager moves the status on.
        await ChangeStatusAsync(agent, ApplicationStatus.StoppedDueConfigurationUpdate, requester: agent.Resolve<IConfigurationManager>());

        Assert.False(await ChangeStatusAsync(agent, ApplicationStatus.Running));
        Assert.Equal(ApplicationStatus.StoppedDueConfigurationUpdate, runtime.Application.Status);

        Assert.True(await ChangeStatusAsync(agent, ApplicationStatus.Running, requester: agent.Resolve<IConfigurationManager>()));
        Assert.Equal(ApplicationStatus.Running, runtime.Application.Status);
    }

    [Fact]
    public async Task AdministratorRequest_IsDeclinedWhileTheApplicationEnforcesItsMode()
    {
        using var agent = await AgentStart.InitializeAsync();
        var runtime = agent.Resolve<IStatusManager>().Context.Runtime;
        // The stop is enforced by the application, so the administrator-defined request below is
        // refused and the stop stays.
        await ChangeStatusAsync(agent, ApplicationStatus.StoppedDueUserRequest, ApplicationStatusMode.EnforcedByApplication);

        Assert.False(await ChangeStatusAsync(agent, ApplicationStatus.Running, ApplicationStatusMode.AdministratorDefined));
        Assert.Equal(ApplicationStatus.StoppedDueUserRequest, runtime.Application.Status);
    }
}
