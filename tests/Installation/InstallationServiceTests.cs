/*
 * Tests the installation service and module in the agent container. Some tests use a bare
 * StartupContainer, while others start the agent through AgentStart and sign in to the cloud host.
 * ActiveInstallationTests installs from scratch, checks the stored and cloud active installation
 * and its key, and sets a local user name. It also deletes the active installation and runs the
 * automatic installation check. Both classes share the "Agent container" collection, so xUnit runs
 * them one after another and never in parallel.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using DataInstallation = Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Module;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Authentication;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using Sytetor.Backup.Desktop.Tests.ApplicationManager;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Installation;

[Collection("Agent container")]
public class InstallationServiceTests
{
    [Fact]
    public async Task InstallationOptions_AreRefusedWhileSignedOut()
    {
        using var agent = new StartupContainer();
        var service = agent.Resolve<IInstallationService>();
        // The status is forced to NotAuthenticated so the call is refused whatever state the
        // container started in.
        service.Context.Runtime.AuthenticationStatus = CloudServiceAuthenticationStatus.NotAuthenticated;

        var response = await service.GetInstallationsAsync(service.Context.MessageFactory.CreateServiceRequest(this));

        Assert.False(response.IsSuccessful);
        Assert.Equal("Not authenticated!", response.Exception.Message);
    }

    [Fact]
    public async Task InstallationOptions_OfferANewInstallationForThisPlatform_WhenTheAccountHasNone()
    {
        using var agent = await AgentStart.InitializeAsync();
        (await agent.SignInAsync()).ThrowIfFailed();
        var service = agent.Resolve<IInstallationService>();

        var response = await service.GetInstallationsAsync(service.Context.MessageFactory.CreateServiceRequest(this));

        Assert.True(response.IsSuccessful, response.Exception?.ToString());
        // The account has no installations yet, so the only option is a FromScratch one for the
        // current platform and the signed-in user.
        var option = Assert.Single(response.Data);
        Assert.Equal(InstallationType.FromScratch, option.InstallationType);
        Assert.Equal(service.Context.Runtime.CurrentPlatform, option.Platform);
        Assert.Equal(CloudStandIn.User, option.User);
    }

    [Fact]
    public async Task InstallationModule_StartsItsServiceWhenInitialized()
    {
        using var agent = new StartupContainer();
        var module = agent.Resolve<IInstallationModule>();

        // Initializing the module must also leave its installation service in the Running state.
        Assert.True(await module.InitializeAsync(this));

        Assert.Equal(ModuleStatus.Initialized, module.Status);
        Assert.Equal(ComponentStatus.Running, agent.Resolve<IInstallationService>().Status);
    }
}

[Collection("Agent container")]
public class ActiveInstallationTests
{
    /// <summary>
    /// Stores an installation record directly in the repository with a fixed CloudId and the test
    /// user, then marks it active through the client policy's ActiveInstallationId without any
    /// cloud call.
    /// </summary>
    private static async Task<(IInstallationService Service, IDataEntityRepository<DataInstallation, long> Installations, DataInstallation Active)> ActivateStoredInstallationAsync(StartupContainer agent)
    {
        var service = agent.Resolve<IInstallationService>();
        var installations = agent.Resolve<IDataEntityRepository<DataInstallation, long>>();
        var installation = await installations.CreateAsync(new DataInstallation { CloudId = 7, User = CloudStandIn.User, SaveAsFolder = "", LocalUserName = "" });
        service.Context.Configuration.ClientPolicy.ActiveInstallationId = installation.Id;
        return (service, installations, installation);
    }

    /// <summary>
    /// Signs in, reads the options, selects the FromScratch one (Single throws unless there is
    /// exactly one), and sets it as the active installation.
    /// </summary>
    private static async Task<(IInstallationService Service, IServiceResponse<bool> Response)> InstallFromScratchAsync(StartupContainer agent)
    {
        (await agent.SignInAsync()).ThrowIfFailed();
        var service = agent.Resolve<IInstallationService>();
        var options = await service.GetInstallationsAsync(service.Context.MessageFactory.CreateServiceRequest(agent));
        return (service, await service.SetActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(agent, options.Data.Single(option => option.InstallationType == InstallationType.FromScratch))));
    }

    [Fact]
    public async Task TheNewInstallationOption_IsReportedStoredAndVerifiedAsTheActiveInstallation_WithAKeyThatLetsTheNextStartSignIn()
    {
        // No using here, because the agent is disposed partway through and the variable is then
        // reassigned to the restarted agent.
        var agent = await AgentStart.InitializeAsync();
        var (service, response) = await InstallFromScratchAsync(agent);
        var hasKey = service.Context.Runtime.HasEncryptionKey;
        var active = await service.GetActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this));
        var verified = await service.VerifyCurrentInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this));
        var cloudActive = await agent.Resolve<IInstallationApiClient>().GetActiveInstallationAsync();
        // A raw HttpClient with the runtime's bearer token deletes the agent secret on the cloud
        // host, so the cloud holds no key for the next step.
        using var http = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", service.Context.Runtime.CloudServiceToken) } };
        // The next start's installation step, on a cloud that holds no encryption key yet, registers one.
        await http.DeleteAsync($"{CloudStandIn.BaseUrl}/security/v1/agent/secret");
        var initialization = agent.Resolve<IInitializationService>();
        var nextStart = await initialization.EnsureInstallationAsync(initialization.Context.MessageFactory.CreateServiceRequest(this));
        // A restart on the same workspace holds no token; the sign-in recovers the installation's key.
        agent.Dispose();
        IServiceResponse<LoginResult> signIn;
        using (agent = await AgentStart.InitializeAsync(restart: true))
        {
            signIn = await agent.SignInAsync();
            // Installations are removed while the restarted agent is still signed in, before any
            // assertion can fail.
            await CloudHost.DeleteInstallationsAsync(agent.Container);
        }

        // Every assertion runs after the cloud clean-up, so a failing check does not leave
        // installations behind for later tests.
        Assert.True(response.Data, response.Exception?.ToString());
        Assert.True(hasKey);
        Assert.Equal(AuthenticationResult.Success, signIn.Data?.ResultCode);
        // The local active record's CloudId must equal the id the cloud reports as active.
        Assert.Equal(cloudActive.Id, active.Data.CloudId);
        Assert.True(verified.Data, verified.Exception?.ToString());
        Assert.True(nextStart.Data, nextStart.Exception?.ToString());
    }

    [Fact]
    public async Task LocalUserName_IsSavedOnTheActiveInstallation_AndBecomesTheRuntimeUser()
    {
        using var agent = await AgentStart.InitializeAsync();
        var (service, installations, installation) = await ActivateStoredInstallationAsync(agent);

        var response = await service.SetLocalUserNameForActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this, "alice"));

        Assert.True(response.IsSuccessful, response.Exception?.ToString());
        Assert.Equal("alice", service.Context.Runtime.CurrentOsUser);
        // The record is read back by id to prove the name was saved, not only set in the runtime.
        Assert.Equal("alice", (await installations.FirstOrDefaultAsync(stored => stored.Id == installation.Id)).LocalUserName);
    }

    [Fact]
    public async Task DeletingTheActiveInstallation_DeactivatesIt_AndLeavesNoneActive()
    {
        using var agent = await AgentStart.InitializeAsync();
        var (service, installed) = await InstallFromScratchAsync(agent);
        // Checked before going on, because the steps that follow need an active installation.
        installed.ThrowIfFailedOrNot(true, "installation failed");
        var installation = (await service.GetActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this))).Data;

        var response = await service.DeleteActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this, new InstallationDeleteOptions()));
        var active = await service.GetActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this));
        // A second delete with nothing active must fail with the message asserted below.
        var again = await service.DeleteActiveInstallationAsync(service.Context.MessageFactory.CreateServiceRequest(this, new InstallationDeleteOptions()));
        // The record stays in the repository after the delete and is expected to be Deactivated.
        var stored = await agent.Resolve<IDataEntityRepository<DataInstallation, long>>().FirstOrDefaultAsync(item => item.Id == installation.Id);
        // The delete drops the cloud token; the clean-up signs in again.
        await CloudHost.SignInAsync(agent.Container);
        await CloudHost.DeleteInstallationsAsync(agent.Container);

        Assert.True(response.IsSuccessful, response.Exception?.ToString());
        Assert.Null(active.Data);
        Assert.Equal("There is already no active installation!", again.Exception?.Message);
        Assert.Null(service.Context.Runtime.ActiveInstallation);
        Assert.Equal(InstallationStatus.Deactivated, stored.InstallationStatus);
    }

    [Fact]
    public async Task AutomaticInstallationCheck_CreatesTheKnownProfileOfTheSignedInOsUser()
    {
        using var agent = await AgentStart.InitializeAsync();
        var service = agent.Resolve<IInstallationService>();

        // A VerificationOnly run must succeed and leave exactly one known profile, that of the
        // current OS user.
        var response = await service.PerformFullAutomaticInstallationIfPossibleAsync(service.Context.MessageFactory.CreateServiceRequest(this, new AutoInstallationRequestData { Type = FullInstallationExecutionType.VerificationOnly }));

        Assert.True(response.Data, response.Exception?.ToString());
        var runtimeService = agent.Resolve<IRuntimeService>();
        var profile = Assert.Single((await runtimeService.GetKnownUserProfilesAsync(runtimeService.Context.MessageFactory.CreateServiceRequest(this))).Data);
        Assert.Equal(Environment.UserName, profile.UserName);
    }
}
