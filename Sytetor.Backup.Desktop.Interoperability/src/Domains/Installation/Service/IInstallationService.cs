/*
 * Declares the service contract for managing installations. It lists installations and reads,
 * sets, updates and deletes the active one, and it can set the local user name of the active
 * installation. It can also verify the current installation and check for an active cloud
 * installation. An automatic-installation path checks for auto-installation data, authenticates by
 * token and runs a full installation when possible. Each call is async and returns an
 * IServiceResponse, and every command yields a bool.
 */
using System.Threading.Tasks;

using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;

public interface IInstallationService : IService<IInstallationContext>, IDisposable
{
    /// <summary>
    /// Installation is fully qualified throughout, since here the bare name binds to the
    /// Domains.Installation namespace.
    /// </summary>
    Task<IServiceResponse<IEnumerable<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation>>> GetInstallationsAsync(IServiceRequest request);

    Task<IServiceResponse<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation>> GetActiveInstallationAsync(IServiceRequest request);
    Task<IServiceResponse<bool>> SetActiveInstallationAsync(IServiceRequest<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation> request);
    Task<IServiceResponse<bool>> SetLocalUserNameForActiveInstallationAsync(IServiceRequest<string> request);
    /// <summary>
    /// Deletion takes its options as an InstallationDeleteOptions request rather than the record
    /// itself.
    /// </summary>
    Task<IServiceResponse<bool>> DeleteActiveInstallationAsync(IServiceRequest<InstallationDeleteOptions> request);
    Task<IServiceResponse<bool>> UpdateInstallationAsync(IServiceRequest<Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model.Installation> request);
    Task<IServiceResponse<bool>> VerifyCurrentInstallationAsync(IServiceRequest request);
    Task<IServiceResponse<bool>> HasAutoInstallationDataAsync(IServiceRequest request);
    Task<IServiceResponse<bool>> AuthenticateByAutoInstallationTokenAsync(IServiceRequest<AutoInstallationRequestData> request);
    Task<IServiceResponse<bool>> PerformFullAutomaticInstallationIfPossibleAsync(IServiceRequest<AutoInstallationRequestData> request);
    Task<IServiceResponse<bool>> HasActiveCloudInstallationAsync(IServiceRequest request);
}
