using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using DataInstallation = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Tests.ApplicationManager;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Installation;

[Collection("Agent container")]
public class InstallationServiceTests
{
    [Fact]
    public async Task InstallationOptions_AreRefusedWhileSignedOut()
    {
        using var agent = new AgentContainer();
        var service = agent.Resolve<IInstallationService>();
        service.Context.Runtime.AuthenticationStatus = CloudServiceAuthenticationStatus.NotAuthenticated;

        var response = await service.GetInstallationsAsync(service.Context.MessageFactory.CreateServiceRequest(this));

        Assert.False(response.IsSuccessful);
        Assert.Equal("Not authenticated!", response.Exception.Message);
    }

    [Fact]
    public async Task InstallationModule_StartsItsServiceWhenInitialized()
    {
        using var agent = new AgentContainer();
        var module = agent.Resolve<IInstallationModule>();

        Assert.True(await module.InitializeAsync(this));

        Assert.Equal(ModuleStatus.Initialized, module.Status);
        Assert.Equal(ComponentStatus.Running, agent.Resolve<IInstallationService>().Status);
    }
}

[Collection("Agent container")]
public class ActiveInstallationTests
{
    [Fact]
    public async Task LocalUserName_IsSavedOnTheActiveInstallation_AndBecomesTheRuntimeUser()
    {
        using var agent = await AgentContainer.WithCloudAsync();
        var service = agent.Resolve<IInstallationService>();
        var installations = agent.Resolve<IDataEntityRepository<DataInstallation, long>>();
        var installation = await installations.CreateAsync(new DataInstallation { CloudId = 7, User = "agent@example.local", SaveAsFolder = "", LocalUserName = "" });
        service.Context.Configuration.ClientPolicy.ActiveInstallationId = installation.Id;

        var response = await service.SetLocalUserNameForActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this, "alice"));

        Assert.True(response.IsSuccessful, response.Exception?.ToString());
        Assert.Equal("alice", service.Context.Runtime.CurrentOsUser);
        Assert.Equal("alice", (await installations.FirstOrDefaultAsync(stored => stored.Id == installation.Id)).LocalUserName);
    }
}
