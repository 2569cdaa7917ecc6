/*
 * Declares a context-bound component that exposes maintenance statuses and an in-progress flag. It
 * refreshes status overall or per area, sets a status from a request, and sends a heartbeat.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

public interface IStatusManager : IComponent<IApplicationManagerContext>
{
    IEnumerable<ApplicationStatus> ServiceMaintenanceApplicationStatus { get; }
    bool StatusUpdateInProgress { get; }

    /// <summary>
    /// The caller must pass deepRefresh here. Four per-area refreshes default it to true, and the
    /// authentication, resource and synchronization refreshes take no flag.
    /// </summary>
    Task<bool> RefreshStatusAsync(bool deepRefresh);

    Task<bool> RefreshInstallationStatusAsync(bool deepRefresh = true);

    Task<bool> RefreshCloudServiceStatusAsync(bool deepRefresh = true);

    Task<bool> RefreshAuthenticationStatusAsync();

    Task<bool> RefreshLicenseStatusAsync(bool deepRefresh = true);

    Task<bool> RefreshQuotaStatusAsync(bool deepRefresh = true);

    Task<bool> RefreshResourceStatusAsync();

    Task<bool> RefreshSynchronizationStatusAsync();

    Task<bool> SetApplicationStatusAsync(ApplicationStatusChangeRequest request);

    /// <summary>
    /// The response type is nullable, so callers must handle a null result.
    /// </summary>
    Task<HeartBeatSendResponseInfo?> SendHeartBeatAsync(bool ghostHeartbeat);
}
