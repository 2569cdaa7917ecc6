/*
 * Declares a license client that returns the signed-in user's license items as a collection and a
 * single service license for a sub-product.
 */
using System.Collections.Generic;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Like most clients here, it is both a service client and a component bound to
/// ICommunicationContext.
/// </summary>
public interface ILicenseApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Get user's licenses.
    /// </summary>
    /// <returns>User's licenses.</returns>
    Task<IEnumerable<LicenseItem>> GetMyLicensesAsync();

    /// <summary>
    /// Gets sub-product service license.
    /// </summary>
    Task<License> GetServiceLicenseAsync();
}
