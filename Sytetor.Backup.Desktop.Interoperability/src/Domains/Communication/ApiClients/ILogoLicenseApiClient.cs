using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for checking licensing status and setting licence owner details. Both calls take the
/// same query type and return the same licensing info.
/// </summary>
public interface ILogoLicenseApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Check current user's licensing status.
    /// </summary>
    /// <returns>User's licensing status.</returns>
    Task<LicensingInfo> GetLicensingStatusAsync(LicensingQuery licensingQuery);

    /// <summary>
    /// Set current user's license owner detail.
    /// </summary>
    /// <param name="licensingDetails">licensing owner details</param>
    /// <returns>User's licensing details.</returns>
    Task<LicensingInfo> SetLicenseOwnerDetailsAsync(LicensingQuery licensingDetails);
}
