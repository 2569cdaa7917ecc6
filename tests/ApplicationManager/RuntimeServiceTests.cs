/*
 * Checks that a locked user interface stays locked until an unlock request carries the password
 * set in the account policy. The runtime's lock flag is read after each call, and like the other
 * agent-container tests this runs one at a time.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.ApplicationManager;

[Collection("Agent container")]
public class RuntimeServiceTests
{
    [Fact]
    public async Task LockedUserInterface_OpensOnlyWithTheAccountPolicyPassword()
    {
        using var agent = new StartupContainer();
        var runtimeService = agent.Resolve<IRuntimeService>();
        ((AccountPolicy)runtimeService.Context.Configuration.AccountPolicy).UserInterfacePassword = "open sesame";
        var messages = runtimeService.Context.MessageFactory;

        Assert.True((await runtimeService.LockUserInterfaceAsync(messages.CreateServiceRequest(this))).Data);
        Assert.True(runtimeService.Context.Runtime.IsUserInterfaceLocked);

        // The unlock answer's Data is true while the interface stays locked, so a wrong password
        // returns true and leaves the flag set.
        Assert.True((await runtimeService.UnlockUserInterfaceAsync(messages.CreateServiceRequest(this, "wrong"))).Data);
        Assert.True(runtimeService.Context.Runtime.IsUserInterfaceLocked);

        Assert.False((await runtimeService.UnlockUserInterfaceAsync(messages.CreateServiceRequest(this, "open sesame"))).Data);
        Assert.False(runtimeService.Context.Runtime.IsUserInterfaceLocked);
    }
}
