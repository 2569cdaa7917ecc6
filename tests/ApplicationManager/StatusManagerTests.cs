using Autofac;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>A business module that needs a Standard licence.</summary>
public interface ILicensedTestModule : IModule { }

public class LicensedTestModule : ModuleBase<IApplicationManagerContext>, ILicensedTestModule
{
    public LicensedTestModule(ILifetimeScope lifetimeScope) : base(lifetimeScope)
    {
        Name = "Licensed Test Module";
        RequiredLicense = LicenseType.Standard;
    }
}

[Collection("Agent container")]
public class StatusManagerTests
{
    private static AgentContainer CreateAgent() =>
        new(builder => builder.RegisterType<LicensedTestModule>().As<ILicensedTestModule>().SingleInstance());

    private static async Task<bool> ChangeStatusAsync(AgentContainer agent, ApplicationStatus status, ApplicationStatusMode mode = ApplicationStatusMode.Determined, object? requester = null)
    {
        var statusManager = agent.Resolve<IStatusManager>();
        var request = statusManager.Context.MessageFactory.CreateApplicationStatusChangeRequestMessage(requester ?? statusManager, status, mode, "test", false, false);
        return await statusManager.SetApplicationStatusAsync(request);
    }

    [Fact]
    public async Task Running_StartsModulesWithoutLicence_AndKeepsLicensedModulesInactive()
    {
        using var agent = CreateAgent();
        var moduleManager = agent.Resolve<IModuleManager>();
        moduleManager.LoadModules();
        await moduleManager.InitializeModulesAsync();

        Assert.True(await ChangeStatusAsync(agent, ApplicationStatus.Running));

        Assert.Equal(ApplicationStatus.Running, agent.Resolve<IStatusManager>().Context.Runtime.Application.Status);
        Assert.Equal(ModuleStatus.Running, agent.Resolve<IIntegrationModule>().Status);
        Assert.Equal(ModuleStatus.DisabledByRuntime, agent.Resolve<ILicensedTestModule>().Status);
        Assert.Contains(agent.Log, line => line.Contains("Licensed Test Module") && line.Contains("Required license not found!"));
    }

    [Fact]
    public async Task StopStatus_StopsRunningModules()
    {
        using var agent = CreateAgent();
        var moduleManager = agent.Resolve<IModuleManager>();
        moduleManager.LoadModules();
        await ChangeStatusAsync(agent, ApplicationStatus.Running);

        Assert.True(await ChangeStatusAsync(agent, ApplicationStatus.RequiresLicense));

        Assert.Equal(ModuleStatus.Stopped, agent.Resolve<IIntegrationModule>().Status);
        Assert.Equal(ApplicationStatus.RequiresLicense, agent.Resolve<IStatusManager>().Context.Runtime.Application.Status);
    }

    [Fact]
    public async Task StatusChange_IsDeclinedDuringAConfigurationUpdate_UnlessTheConfigurationManagerAsks()
    {
        using var agent = CreateAgent();
        agent.Resolve<IModuleManager>().LoadModules();
        var runtime = agent.Resolve<IStatusManager>().Context.Runtime;
        await ChangeStatusAsync(agent, ApplicationStatus.StoppedDueConfigurationUpdate, requester: agent.Resolve<IConfigurationManager>());

        Assert.False(await ChangeStatusAsync(agent, ApplicationStatus.Running));
        Assert.Equal(ApplicationStatus.StoppedDueConfigurationUpdate, runtime.Application.Status);

        Assert.True(await ChangeStatusAsync(agent, ApplicationStatus.Running, requester: agent.Resolve<IConfigurationManager>()));
        Assert.Equal(ApplicationStatus.Running, runtime.Application.Status);
    }

    [Fact]
    public async Task AdministratorRequest_IsDeclinedWhileTheApplicationEnforcesItsMode()
    {
        using var agent = CreateAgent();
        agent.Resolve<IModuleManager>().LoadModules();
        var runtime = agent.Resolve<IStatusManager>().Context.Runtime;
        await ChangeStatusAsync(agent, ApplicationStatus.StoppedDueUserRequest, ApplicationStatusMode.EnforcedByApplication);

        Assert.False(await ChangeStatusAsync(agent, ApplicationStatus.Running, ApplicationStatusMode.AdministratorDefined));
        Assert.Equal(ApplicationStatus.StoppedDueUserRequest, runtime.Application.Status);
    }
}
