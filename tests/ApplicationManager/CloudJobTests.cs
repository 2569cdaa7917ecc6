using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

/// <summary>The application manager's jobs, with the agent started as Startup starts it against the cloud stand-in.</summary>
[Collection("Agent container")]
public class CloudJobTests
{
    [Fact]
    public async Task Start_CreatesTheWorkspaceDatabase_AndRunsTheServices_BeforeAnySignIn()
    {
        using var agent = await AgentStart.StartAsync();
        var runtime = agent.Resolve<IRuntimeService>().Context.Runtime;

        Assert.True(System.IO.File.Exists(Path.Join(runtime.WorkspacePath, "Data", "CloudBackup.App.db")));
        Assert.Equal(ModuleStatus.Running, agent.Resolve<IApplicationManagerModule>().Status);
        Assert.Equal(ComponentStatus.Running, agent.Resolve<IRuntimeService>().Status);
        Assert.Equal(ComponentStatus.Running, agent.Resolve<IManagementService>().Status);
        Assert.Equal(CloudServiceStatus.Online, runtime.CloudServiceStatus);
        Assert.Equal(CloudServiceAuthenticationStatus.NotAuthenticated, runtime.AuthenticationStatus);
    }

    [Fact]
    public async Task SignIn_IsAcceptedWithTheAccountPassword_AndRefusedWithAnother()
    {
        using var agent = await AgentStart.InitializeAsync();
        var runtime = agent.Resolve<IRuntimeService>().Context.Runtime;

        var refused = await agent.SignInAsync("wrong");
        Assert.False(refused.IsSuccessful && refused.Data.ResultCode == AuthenticationResult.Success);
        Assert.NotEqual(CloudStandIn.User, runtime.CurrentAccountUser);

        var signedIn = await agent.SignInAsync();
        Assert.True(signedIn.IsSuccessful, signedIn.Exception?.ToString());
        Assert.Equal(AuthenticationResult.Success, signedIn.Data.ResultCode);
        Assert.Equal(CloudStandIn.User, runtime.CurrentAccountUser);
    }

    [Fact]
    public async Task StatusRefresh_ReadsTheCloud_AndRequiresALicenceWhileTheLicenceServiceRefuses()
    {
        using var agent = await AgentStart.InitializeAsync();
        (await agent.SignInAsync()).ThrowIfFailed();
        var statusManager = agent.Resolve<IStatusManager>();

        Assert.True(await statusManager.RefreshStatusAsync(true));

        var runtime = statusManager.Context.Runtime;
        Assert.Equal(CloudServiceStatus.Online, runtime.CloudServiceStatus);
        Assert.Equal(CloudServiceAuthenticationStatus.Authenticated, runtime.AuthenticationStatus);
        Assert.False(runtime.HasValidLicense);
        Assert.Equal(ApplicationStatus.RequiresLicense, runtime.Application.Status);
    }

    [Fact]
    public async Task ConfigurationRefresh_ReadsTheCloudConfiguration_AndKeepsThePersistedOneWhileTheLicenceIsRefused()
    {
        using var agent = await AgentStart.InitializeAsync();
        (await agent.SignInAsync()).ThrowIfFailed();
        var configurationManager = agent.Resolve<IConfigurationManager>();

        Assert.True(await configurationManager.RefreshConfigurationAsync());

        // The licence is the last part read: the heartbeat, settings, policy, features and policy folders came before it.
        Assert.Contains(agent.Log, line => line.Contains("Unable to apply cloud configuration!") && line.Contains("Unable to read cloud data: ServiceLicense"));
        Assert.Equal(ConfigurationSource.Persisted, configurationManager.Context.Configuration.Source);
    }

    [Fact]
    public async Task KnownUserProfiles_AreStoredReadAndDeleted()
    {
        using var agent = await AgentStart.InitializeAsync();
        var runtimeService = agent.Resolve<IRuntimeService>();
        var messages = runtimeService.Context.MessageFactory;

        var stored = (await runtimeService.CreateOrUpdateKnownUserProfileAsync(messages.CreateServiceRequest(this, new KnownUserProfile { UserName = "alice", DesktopPath = "/home/alice/Desktop" }))).ThrowIfFailed().Data;
        Assert.Equal("alice", Assert.Single((await runtimeService.GetKnownUserProfilesAsync(messages.CreateServiceRequest(this))).Data).UserName);

        Assert.True((await runtimeService.DeleteKnownUserProfileAsync(messages.CreateServiceRequest(this, stored.Id))).Data);
        Assert.Empty((await runtimeService.GetKnownUserProfilesAsync(messages.CreateServiceRequest(this))).Data);
    }

    [Fact]
    public async Task ExternalLicenceStatus_IsRefusedByTheLicenceService()
    {
        using var agent = await AgentStart.InitializeAsync();
        (await agent.SignInAsync()).ThrowIfFailed();
        var service = agent.Resolve<IExternalLicenseService>();

        var response = await service.GetLicensingStatusAsync(service.Context.MessageFactory.CreateServiceRequest(this, new LicensingQuery { LicenseProvider = LicenseProvider.Logo }));

        Assert.False(response.IsSuccessful);
    }
}
