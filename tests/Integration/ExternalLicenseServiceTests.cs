/*
 * Checks the external license service on a bare agent container. A licensing query with no licence
 * set up succeeds with an empty result. Setting owner details for a provider is refused, with an
 * exact message, when no licence from that provider waits for activation. The class shares the
 * "Agent container" collection, so it does not run in parallel with the other tests there.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Integration.Model;
using Sytetor.Backup.Desktop.Tests.Share;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Integration;

[Collection("Agent container")]
public class ExternalLicenseServiceTests
{
    [Fact]
    public async Task WithoutALicenceFile_NoExternalLicenceIsFound()
    {
        using var agent = new StartupContainer();
        var service = agent.Resolve<IExternalLicenseService>();

        var response = await service.GetAvailableLicensingDataAsync(service.Context.MessageFactory.CreateServiceRequest(this, new LicensingQuery()));

        Assert.True(response.IsSuccessful);
        Assert.Empty(response.Data);
    }

    [Fact]
    public async Task OwnerDetails_AreRefusedWhenNoLicenceWaitsForActivation()
    {
        using var agent = new StartupContainer();
        var service = agent.Resolve<IExternalLicenseService>();

        // The provider named in the query appears in the expected error message.
        var response = await service.SetLicenseOwnerDetailsAsync(service.Context.MessageFactory.CreateServiceRequest(this, new LicensingQuery { LicenseProvider = LicenseProvider.Logo }));

        Assert.False(response.IsSuccessful);
        Assert.Equal("No activation waiting Logo license found!", response.Exception.Message);
    }
}
