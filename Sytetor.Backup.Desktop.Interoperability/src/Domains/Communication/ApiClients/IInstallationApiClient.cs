using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Installation;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using FeatureList = Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model.FeatureList;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;

/// <summary>
/// Contract for installation records held by the service, covering both reading installations and
/// reporting this one.
/// </summary>
public interface IInstallationApiClient : IServiceClient, IComponent<ICommunicationContext>
{
    /// <summary>
    /// Retrieves all available installations.
    /// </summary>
    Task<IEnumerable<InstallationInfo>> GetInstallationsAsync();

    /// <summary>
    /// Returns a single installation, the active one, unlike the other getters, which return sets
    /// or look up an installation by cloud ID.
    /// </summary>
    Task<InstallationInfo> GetActiveInstallationAsync();

    /// <summary>
    /// Retrieves user's installations.
    /// </summary>
    Task<IEnumerable<InstallationInfo>> GetMyInstallationsAsync();

    /// <summary>
    /// Get installation info.
    /// </summary>
    Task<InstallationInfo> GetInstallationAsync(long installationCloudId);

    /// <summary>
    /// Updates installation info.
    /// </summary>
    /// <param name="installation">An installation entity.</param>
    /// <returns>Installation information received.</returns>
    Task<InstallationInfo> ReportInstallationAsync(DataAccess.Model.Installation installation);

    /// <summary>
    /// Gets Feature List
    /// </summary>
    Task<FeatureList> GetFeatureListAsync();

    /// <summary>
    /// GetLatestProductVersionAsync
    /// </summary>
    Task<string> GetLatestProductVersionAsync();
}
