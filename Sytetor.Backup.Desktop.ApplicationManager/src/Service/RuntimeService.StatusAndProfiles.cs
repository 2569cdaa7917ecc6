/*
 * Recomputes the application's runtime status and manages stored known user profiles for the
 * runtime service. A status refresh starts from the current status in Context.Runtime. It may
 * expire a user pause, or take the work-schedule status, refresh the status manager and walk a
 * fixed chain of checks. It then writes the result into the shared _applicationStatusChangeRequest
 * and passes it to _statusManager. The profile methods wrap calls to _knownUserProfileRepository
 * in TryServiceResponse/TryServiceResponseAsync, so callers receive an IServiceResponse.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Migrations;
using Sytetor.Backup.Desktop.ApplicationManager.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Repository;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.ApplicationManager.Service
{
public partial class RuntimeService : Interoperability.Base.Encapsulation.Service.ServiceBase<IApplicationManagerContext>,
                                      IRuntimeService
{
    /// <summary>
    /// Returns true on every path that completes; the computed status is delivered through
    /// _statusManager, not through the return value.
    /// </summary>
    private async Task<bool> RefreshApplicationStatusInternalAsync(bool deepRefresh)
    {
        var updatedStatus = Context.Runtime.Application.Status;

        // While the current status is in the maintenance or configuration-update sets,
        // updatedStatus keeps that status and is re-submitted unchanged.
        if (!_statusManager.ServiceMaintenanceApplicationStatus.Contains(Context.Runtime.Application.Status) &&
            !_configurationManager.ConfigurationUpdateApplicationStatus.Contains(Context.Runtime.Application.Status))
        {
            // A pause only expires when permanent stop is not allowed and it has lasted longer
            // than pause_days since the last status change; otherwise StoppedDueUserRequest stays.
            if (Context.Runtime.Application.Status == ApplicationStatus.StoppedDueUserRequest)
            {
                // Example: if the status changed five days ago and pause_days amounts to three
                // days, the difference exceeds it and the status becomes Running.
                if (!Context.Configuration.AccountPolicy.AllowPermanentStop &&
                    DateTime.Now - Context.Runtime.Application.StatusChangeDate >
                    Context.Configuration.SystemSettings.pause_days)
                    updatedStatus = ApplicationStatus.Running;
            }
            else
            {
                // The schedule-applied status is taken before the status manager refresh, so a
                // work-schedule stop survives and skips every check below.
                updatedStatus = Context.Runtime.GetWorkScheduleAppliedApplicationStatusAsync();
                
                await _statusManager.RefreshStatusAsync(deepRefresh);

                if (updatedStatus != ApplicationStatus.StoppedDueAccountPolicyWorkSchedule)
                {
                    // The checks run in priority order and the first match wins, so an offline
                    // cloud service is reported before a missing license, quota or disk space.
                    if (Context.Runtime.CloudServiceStatus == CloudServiceStatus.Offline)
                        updatedStatus = ApplicationStatus.RequiresCloudServiceConnection;
                    else if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.NotAuthenticated ||
                             Context.Runtime.ActiveInstallation == null && !HasAuthenticationData())
                    {
                        // A license that still needs activation gives the external-license
                        // variant; otherwise AnotherInstallationDetected chooses between
                        // InstallationDeactivated and RequiresAuthentication.
                        if (Context.Runtime.LicensingStatus.Any(licensingInfo =>
                                licensingInfo.LicensingStatus == LicensingStatus.HasActivationRequiredLicense))
                            updatedStatus = ApplicationStatus.RequiresAuthenticationWithHavingExternalLicense;
                        else if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.NotAuthenticated ||
                                 Context.Runtime.ActiveInstallation == null && !HasAuthenticationData())
                            updatedStatus = Context.Configuration.ClientPolicy.AnotherInstallationDetected
                                                ? ApplicationStatus.InstallationDeactivated
                                                : ApplicationStatus.RequiresAuthentication;
                    }
                    else if (!Context.Runtime.HasValidLicense)
                        updatedStatus = ApplicationStatus.RequiresLicense;
                    else if (Context.Runtime.ActiveInstallation == null)
                        updatedStatus = ApplicationStatus.RequiresInstallation;
                    else if (!Context.Runtime.HasCloudConfiguration)
                        updatedStatus = ApplicationStatus.RequiresCloudConfiguration;
                    else if (Context.Runtime.QuotaStatus == CloudServiceQuotaStatus.NoQuota)
                        updatedStatus = ApplicationStatus.RequiresAvailableQuota;
                    else if ((Context.Runtime.ResourcesStatus & LocalResourcesStatus.NoEnoughFreeSpaceOnDisk) != 0)
                        updatedStatus = ApplicationStatus.RequiresFreeDiskSpace;
                    else if (Context.Runtime.HasActiveFileSynchronization)
                        updatedStatus = ApplicationStatus.FileSynchronizationInProgress;
                    else
                        updatedStatus = ApplicationStatus.Running;
                }
            }
        }

        // The same request object is reused for every refresh; both fields are overwritten before
        // each submission.
        _applicationStatusChangeRequest.NewStatus = updatedStatus;
        _applicationStatusChangeRequest.NewStatusMode = ApplicationStatusMode.Determined;
        
        // The request is sent even when the status did not change, always with mode Determined.
        await _statusManager.SetApplicationStatusAsync(_applicationStatusChangeRequest);

        return true;
    }

    private async Task<bool> SendHeartBeatAsync()
    {
        // Wraps a constant true in a completed task; no work is done.
        return await Task.FromResult(true);
    }

    private bool HasAuthenticationData()
    {
        // Credentials count as present when email and password are both non-blank, or when the
        // auto-authentication username and token are both non-blank.
        return !string.IsNullOrWhiteSpace(_authenticationData.Email) &&
               !string.IsNullOrWhiteSpace(_authenticationData.Password) ||
               !string.IsNullOrWhiteSpace(_authenticationData.AutoAuthenticationUsername) &&
               !string.IsNullOrWhiteSpace(_authenticationData.AutoAuthenticationToken);
    }

    public async Task<IServiceResponse<string>> GetCloudServiceTokenAsync(IServiceRequest request)
    {
        // Returns an empty string wrapped in a service response.
        return await TryServiceResponse(delegate { return string.Empty; }).AsTaskResult();
    }

    public async Task<IServiceResponse<DashboardData>> GetDashboardDataAsync(IServiceRequest request)
    {
        return await TryServiceResponseAsync(async delegate
                                             {
                                                 // Returns a new, unpopulated DashboardData.
                                                 return new DashboardData();
                                             });
    }

    public Task<IServiceResponse<KnownUserProfile>> CreateOrUpdateKnownUserProfileAsync(
        IServiceRequest<KnownUserProfile> request)
    {
        // C# does not allow await inside a lock, so the response is waited on synchronously.
        // Creates and updates are therefore serialized with other code that takes
        // _knownFolderActivityLock.
        lock (_knownFolderActivityLock)
        {
            return Task.FromResult(TryServiceResponseAsync(delegate
                                           {
                                               // Id 0 marks a new profile and is created; any other
                                               // Id updates the existing record.
                                               return
 request.Data.Id == 0 ? _knownUserProfileRepository.CreateAsync(request.Data) : _knownUserProfileRepository.UpdateAsync(request.Data);
                                           }).ConfigureAwait(false).GetAwaiter().GetResult());
        }
    }

    public async Task<IServiceResponse<IEnumerable<KnownUserProfile>>> GetKnownUserProfilesAsync(
        IServiceRequest request)
    {
        return await TryServiceResponseAsync(async delegate
                                             {
                                                 // ToList materializes the repository results before
                                                 // they are placed in the response.
                                                 return
 (await _knownUserProfileRepository.GetAllAsync()).ToList().AsEnumerable();
                                             });
    }

    public async Task<IServiceResponse<bool>> DeleteKnownUserProfileAsync(IServiceRequest<long> request)
    {
        return await TryServiceResponseAsync(async delegate
                                             {
                                                 // request.Data carries the identifier of the profile
                                                 // to delete; the repository's boolean result is
                                                 // returned as is.
                                                 return
 await _knownUserProfileRepository.DeleteAsync(request.Data);
                                             });
    }
    
    private ApplicationStatus GetCurrentApplicationStatus()
    {
        // Reads the stored status as is, without triggering a refresh.
        return Context.Runtime.Application.Status;
    }
}
}
