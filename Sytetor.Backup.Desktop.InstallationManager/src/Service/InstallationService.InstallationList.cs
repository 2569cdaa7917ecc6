/*
 * Builds the installation options offered for the current platform: at most one reinstall entry
 * based on the most recently created existing installation, followed by a from-scratch entry. The
 * request is validated, and authentication and cloud-service checks run before any API call, so
 * neither API is reached when offline or signed out. The work runs inside TryServiceResponseAsync,
 * which produces the service response.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.InstallationManager.Service;

public partial class InstallationService : ServiceBase<IInstallationContext>, IInstallationService
{
    public async Task<IServiceResponse<IEnumerable<Installation>>> GetInstallationsAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync<IEnumerable<Installation>>(async () =>
        {
            ValidateInstallationRequest(request);

            //Is authenticated
            if (Context.Runtime.AuthenticationStatus != CloudServiceAuthenticationStatus.Authenticated)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Not authenticated!");
            }

            //Cloud service is online
            if (Context.Runtime.CloudServiceStatus != CloudServiceStatus.Online)
            {
                throw Context.MessageFactory.CreateComponentException(this, "Cloud service is inaccessible!");
            }

            //Get installation feature data
            var featureInformation = await _installationApiClient.GetFeatureListAsync();

            // FirstOrDefault yields null when no feature entry matches CurrentPlatform, and that
            // null goes to ThrowIfNull with this message before installations are fetched.
            var installationFeature = featureInformation.InstallationFeatures.FirstOrDefault(installationFeature => installationFeature.Platform == Context.Runtime.CurrentPlatform)
                .ThrowIfNull("No installation information available for current platform!");

            var installations = await _installationApiClient.GetInstallationsAsync();

            // Newest CreatedAt wins: of three existing installations, only the latest becomes a
            // Reinstall entry carrying its Id. An empty result produces no reinstall entry. ToList
            // makes the list mutable for the Add below.
            var latestInstallation = installations.ToList()
                .OrderByDescending(oldInstallation => oldInstallation.CreatedAt)
                .Take(1)
                .Select(oldInstallation =>
                {
                    return Context.ObjectFactory.CreateInstallation(
                        Context.Runtime.CurrentPlatform,
                        InstallationType.Reinstall,
                        oldInstallation.Id,
                        Context.Runtime.CurrentAccountUser,
                        0,
                        InstallationStatus.Ok);
                })
                .ToList();

            // Appended after the optional reinstall entry with id 0 and NoInstallation status, so
            // the result holds one or two items and this entry is last.
            latestInstallation.Add(Context.ObjectFactory.CreateInstallation(
                Context.Runtime.CurrentPlatform,
                InstallationType.FromScratch,
                0,
                Context.Runtime.CurrentAccountUser,
                0,
                InstallationStatus.NoInstallation));

            return latestInstallation;
        });
    }
}
