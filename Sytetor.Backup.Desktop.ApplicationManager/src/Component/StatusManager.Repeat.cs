/*
 * Refreshes the application's runtime status: cloud service reachability, authentication, license,
 * installation, quota, disk space and synchronization. Results are written into the shared
 * Context.Runtime and Context.Configuration, and each refresher publishes a change event through
 * Context.Publisher when its value changed and ShouldPublishEvents allows it. RefreshStatusAsync
 * runs the refreshers in a fixed order; authentication (which also refreshes cloud service status)
 * comes first, so the license and installation checks read current authentication and cloud
 * values. SetApplicationStatusAsync guards status transitions with StatusUpdateInProgress and
 * switches module activation only when the action mapped to the status changes. SendHeartBeatAsync
 * posts a heartbeat only while authenticated.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Utility;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Application.Model.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.ApiClients;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.HeartBeat;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.Organization;
using Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.DataAccess.Base;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Model;
using Sytetor.Backup.Desktop.Interoperability.Domains.Installation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.Synchronization.Services;
using Sytetor.Backup.Desktop.Interoperability.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sytetor.Backup.Desktop.ApplicationManager.Component;

/// <summary>
/// Keeps state between refresh cycles: lazily resolved services, the cloud-check skip counter, a
/// cached drive handle and the time of the last token recovery attempt.
/// </summary>
public class StatusManager : ComponentBase<IApplicationManagerContext>, IStatusManager
{
    /// <summary>
    /// Holds a single value, ApplicationStatus.Updating; the array is built once per instance.
    /// </summary>
    public IEnumerable<ApplicationStatus> ServiceMaintenanceApplicationStatus { get; } =
        new[] { ApplicationStatus.Updating };

    private readonly ICommunicationService _communicationService;
    private readonly IFileUploadService _fileUploadService;
    private readonly IFolderBackupService _folderBackupService;
    /// <summary>
    /// Resolved from the service scope on the first deep installation refresh and reused
    /// afterwards.
    /// </summary>
    private IInstallationService _installationService;
    /// <summary>
    /// Starts five minutes in the past, so the first deep installation refresh may attempt token
    /// recovery at once. The later check needs a value strictly earlier than DateTime.Now minus
    /// five minutes, and Now has moved on by then.
    /// </summary>
    private DateTime _tokenRecoveryAttemptedAt = DateTime.Now.AddMinutes(-5);
    /// <summary>
    /// Stays null until TryResolve succeeds in RefreshLicenseStatusAsync or
    /// SetApplicationStatusAsync; both methods skip their work while it cannot be resolved.
    /// </summary>
    private IConfigurationManager _configurationManager;
    private readonly IModuleManager _moduleManager;
    private readonly IServiceRequest _serviceRequest;
    /// <summary>
    /// Created from the workspace path on the first resource refresh and reused, so a later change
    /// to WorkspacePath is not picked up.
    /// </summary>
    private DriveInfo _driveInfo;
    private readonly IHeartBeatApiClient _heartBeatApiClient;
    private readonly IInstallationApiClient _installationApiClient;
    private readonly IOrganizationApiClient _organizationApiClient;
    /// <summary>
    /// Counts consecutive skipped non-deep cloud checks; reset to 0 whenever a real check runs.
    /// </summary>
    private short _statusRefreshCycleIgnoranceCloudService;
    private short _statusRefreshCycleIgnoranceQuota;

    public StatusManager(
        ICommunicationService communicationService,
        IFileUploadService fileUploadService,
        IFolderBackupService folderBackupService,
        ILifetimeScope lifetimeScope,
        IModuleManager moduleManager,
        IHeartBeatApiClient heartBeatApiClient,
        IInstallationApiClient installationApiClient,
        IOrganizationApiClient organizationApiClient
    ) : base(lifetimeScope)
    {
        _communicationService = communicationService;
        _moduleManager = moduleManager;
        _folderBackupService = folderBackupService;
        _fileUploadService = fileUploadService;
        _heartBeatApiClient = heartBeatApiClient;
        _installationApiClient = installationApiClient;
        // One request object is built here and reused by the cloud status, installation and login
        // calls below.
        _serviceRequest = Context.MessageFactory.CreateServiceRequest(this);
        _organizationApiClient = organizationApiClient;
    }

    /// <summary>
    /// Re-entry guard for SetApplicationStatusAsync: while true, any further status change request
    /// is declined with false.
    /// </summary>
    public bool StatusUpdateInProgress { get; private set; }

    public async Task<bool> RefreshStatusAsync(bool deepRefresh)
    {
        // True when the stored license is older than the deep refresh interval. For example, with
        // a one-hour interval and a last refresh 90 minutes ago, license and quota get a deep
        // refresh even if the caller passed false.
        var licenseDeepRefresh = Context.Configuration.ServiceLicense.LastRefreshDate <
                                 (DateTime.Now -
                                  Context.Configuration.GlobalPolicy.ApplicationStatusDeepRefreshInterval);

        // Must run first: it updates CloudServiceStatus and AuthenticationStatus, which the
        // license and installation refreshers check before contacting the cloud.
        await RefreshAuthenticationStatusAsync();
        await RefreshLicenseStatusAsync(deepRefresh || licenseDeepRefresh);
        // Installation is also fetched from the service while the application status is at or
        // below AppUpdateChecking in the enum order.
        await RefreshInstallationStatusAsync(deepRefresh || Context.Runtime.Application.Status <= ApplicationStatus.AppUpdateChecking);
        await RefreshQuotaStatusAsync(deepRefresh || licenseDeepRefresh);
        await RefreshResourceStatusAsync();
        await RefreshSynchronizationStatusAsync();
        // StatusRefreshDate moves on every call. StatusDeepRefreshDate moves only when the caller
        // asked for a deep refresh, not when the license age forced one.
        Context.Runtime.Application.StatusRefreshDate = DateTime.Now;
        Context.Runtime.Application.StatusDeepRefreshDate =
            deepRefresh ? DateTime.Now : Context.Runtime.Application.StatusDeepRefreshDate;

        // Always true on completion; a ThrowIfFailed inside the refreshers propagates out of this
        // method and stops the later steps.
        return true;
    }

    public async Task<bool> RefreshCloudServiceStatusAsync(bool deepRefresh = true)
    {
        // While the application status is above PreparingService, a non-deep call is skipped twice
        // (counter 0→1, 1→2) and performs the check on the third call, which resets the counter.
        // At or below PreparingService, every non-deep call checks, and the counter is left as it
        // is.
        if (deepRefresh || _statusRefreshCycleIgnoranceCloudService >= 2)
        {
            _statusRefreshCycleIgnoranceCloudService = 0;
        }
        else if (Context.Runtime.Application.Status > ApplicationStatus.PreparingService)
        {
            // The incremented counter is never 0 here, so a skipped cycle still reports true.
            return (_statusRefreshCycleIgnoranceCloudService += 1) != 0;
        }

        var response = await _communicationService.GetCloudServiceStatusAsync(_serviceRequest);
        // A failed response throws before CloudServiceStatus is touched, so the previous value
        // stays in place.
        response.ThrowIfFailed("Unable to check cloud service status!");

        var previousValue = Context.Runtime.CloudServiceStatus;
        // The new status is stored before the event is published, so subscribers already read the
        // updated runtime value.
        var newValue = Context.Runtime.CloudServiceStatus = response.Data;

        if (previousValue != newValue && ShouldPublishEvents())
        {
            var @event = Context.EventFactory.CreateCloudServiceStatusChangedEvent(this, previousValue, newValue);
            await Context.Publisher.PublishAsync(@event, @event.Topic);
        }

        return true;
    }

    public async Task<bool> RefreshAuthenticationStatusAsync()
    {
        // Non-deep, so under the skip counter the cloud status may stay unchanged on this call.
        await RefreshCloudServiceStatusAsync(false);

        var previousValue = Context.Runtime.AuthenticationStatus;
        // Authentication is derived only from whether a token is present; the token is not
        // validated here.
        var newValue = !string.IsNullOrWhiteSpace(Context.Runtime.CloudServiceToken)
            ? CloudServiceAuthenticationStatus.Authenticated
            : CloudServiceAuthenticationStatus.Unauthenticated;

        Context.Runtime.AuthenticationStatus = newValue;

        if (previousValue != newValue && ShouldPublishEvents())
        {
            var @event = Context.EventFactory.CreateAuthenticationStatusChangedEvent(this, previousValue, newValue);
            await Context.Publisher.PublishAsync(@event, @event.Topic);
        }

        return true;
    }

    public async Task<bool> RefreshLicenseStatusAsync(bool deepRefresh = true)
    {
        // The only false result: without authentication or a reachable service, license data and
        // HasValidLicense are left unchanged.
        if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Unauthenticated ||
            Context.Runtime.CloudServiceStatus == CloudServiceStatus.NotResolvedNotReachableNotAvailable)
        {
            return false;
        }

        // Until the configuration manager can be resolved, the license is neither read nor
        // updated, yet the method reports true.
        if (_configurationManager is null && !Context.Services.ServiceScope.TryResolve(out _configurationManager))
        {
            return true;
        }

        var currentStatus = Context.Configuration.ServiceLicense;

        License updatedLicense = null;

        // The cloud is queried only on a deep refresh while the service is fully Available; a
        // failed read is logged and the stored license is reused.
        if (deepRefresh && Context.Runtime.CloudServiceStatus == CloudServiceStatus.Available)
        {
            try
            {
                updatedLicense = await _configurationManager.ReadCloudConfigurationPartAsync<License>(
                    ConfigurationCategory.License,
                    Context.Configuration.ServiceLicense.UpdateDate
                );
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "License retrieval failed!");
            }
        }

        // When no update arrived, newStatus is the same object as currentStatus, so every
        // comparison below matches and no event is raised.
        var newStatus = updatedLicense ?? Context.Configuration.ServiceLicense;

        // An event is needed when bucket status or expiry, any of the File, Pst or Sql feature
        // flags, the set or count of license CloudIds, or any license status differs. For example,
        // current licenses {A, B} and new {A, B, C} differ in count, so the flag becomes true.
        var applyStatusChangedEvent = currentStatus.BucketStatus != newStatus.BucketStatus ||
                                      currentStatus.BucketExpireDate != newStatus.BucketExpireDate ||
                                      currentStatus.Features?.File.Enabled != newStatus.Features?.File.Enabled ||
                                      currentStatus.Features?.Pst.Enabled != newStatus.Features?.Pst.Enabled ||
                                      currentStatus.Features?.Sql.Enabled != newStatus.Features?.Sql.Enabled ||
                                      !currentStatus.Licenses.All(current => newStatus.Licenses.Any(@new =>
                                          @new.CloudId == current.CloudId)
                                          && currentStatus.Licenses.Count() == newStatus.Licenses.Count()) ||
                                      newStatus.Licenses.Any(license =>
                                          license.Status !=
                                          currentStatus?.Licenses
                                              ?.FirstOrDefault(currentLicense =>
                                                  currentLicense.CloudId == license.CloudId)?.Status);

        // A valid license needs both HasLicense and a Normal bucket; any other bucket status
        // clears it even when licenses exist.
        Context.Runtime.HasValidLicense =
            newStatus.HasLicense && newStatus.BucketStatus == BucketStatus.Normal;
        Context.Configuration.ServiceLicense = newStatus;

        if (applyStatusChangedEvent && ShouldPublishEvents())
        {
            var @event =
                Context.EventFactory.CreateLicenseStatusChangedEvent(this, currentStatus, newStatus);
            await Context.Publisher.PublishAsync(@event, @event.Topic);
        }

        return true;
    }

    public async Task<bool> RefreshInstallationStatusAsync(bool deepRefresh = true)
    {
        // Both start equal, so a non-deep call keeps the status and never raises an event.
        var currentStatus = Context.Runtime.InstallationStatus;
        var newStatus = Context.Runtime.InstallationStatus;

        if (deepRefresh)
        {
            _installationService ??= Context.Services.ServiceScope.Resolve<IInstallationService>();

            var getActiveInstallationResponse = await _installationService.GetActiveInstallationAsync(_serviceRequest);
            getActiveInstallationResponse.ThrowIfFailed("Unable to check installation status!");

            // Token recovery runs only when the installation names a user, no token is held and
            // the last attempt is more than five minutes old.
            if (!string.IsNullOrEmpty(getActiveInstallationResponse.Data?.User) &&
                string.IsNullOrEmpty(Context.Runtime.CloudServiceToken) &&
                _tokenRecoveryAttemptedAt < DateTime.Now.AddMinutes(-5))
            {
                try
                {
                    Logger.LogWarning("Attempting to recover the token..");
                    var loginRequest = _serviceRequest.Reuse(new LoginInfo
                    {
                        Email = getActiveInstallationResponse.Data.User
                    });
                    (await _communicationService.LoginBlindToCloudServiceAsync(loginRequest)).ThrowIfFailedOrNull(
                        "Unable to recover the token!"
                    );
                    Logger.LogWarning("The token has been recovered.");
                    // Cleared unauthorized-call records and refreshed authentication let the steps
                    // below see the recovered token as Authenticated.
                    Context.Runtime.UnauthorizedBackendCalls.Clear();
                    await RefreshAuthenticationStatusAsync();
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(exception.Message);
                }

                // Set whether recovery succeeded or failed, which limits attempts to one per five
                // minutes.
                _tokenRecoveryAttemptedAt = DateTime.Now;
            }

            // The runtime installation and its user are replaced only when the installation id
            // changed.
            if (getActiveInstallationResponse.Data is not null
                && Context.Runtime.ActiveInstallation?.Id != getActiveInstallationResponse.Data?.Id)
            {
                Context.Runtime.ActiveInstallation = getActiveInstallationResponse.Data;
                Context.Runtime.CurrentAccountUser = getActiveInstallationResponse.Data.User;
            }

            // When not authenticated this is null, and the next check then clears
            // CurrentAccountUser, overriding the user set from the installation just above.
            CurrentUserInfo currentAccountUser =
                Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated
                    ? await _organizationApiClient.GetCurrentUserAsync()
                    : null;

            if (Context.Runtime.CurrentAccountUser != currentAccountUser?.Email)
            {
                Context.Runtime.CurrentAccountUser = currentAccountUser?.Email;
            }

            // A missing installation counts as Deleted.
            newStatus = getActiveInstallationResponse.Data?.InstallationStatus ?? InstallationStatus.Deleted;

            if (newStatus == InstallationStatus.Active
                && Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Authenticated
                && Context.Runtime.CloudServiceStatus == CloudServiceStatus.Available)
            {
                try
                {
                    Context.Runtime.LatestProductVersion = await _installationApiClient.GetLatestProductVersionAsync();
                }
                catch (Exception exception)
                {
                    // The token is cleared only for an UnauthorizedAccess ActivityException from
                    // AutomationKernel while a token is held and unauthorized calls have been
                    // recorded. Any other exception is swallowed, leaving LatestProductVersion as
                    // it was.
                    if (!string.IsNullOrWhiteSpace(Context.Runtime.CloudServiceToken) &&
                        exception is ActivityException
                        {
                            Origin: ActivityOrigin.AutomationKernel,
                            Type: ActivityExceptionType.UnauthorizedAccess
                        } activityException &&
                        Context.Runtime.UnauthorizedBackendCalls.Any())
                    {
                        // Ascending order makes this the earliest recorded unauthorized call.
                        var lastUnauthorizedAccess = Context.Runtime.UnauthorizedBackendCalls.Keys
                            .OrderBy(key => key).FirstOrDefault();

                        // For example, if the earliest unauthorized call was five hours ago, the
                        // token is cleared; at three hours it is kept and the records stay.
                        if (lastUnauthorizedAccess < DateTime.Now.AddHours(-4))
                        {
                            await _communicationService.ClearTokenAsync(
                                Context.MessageFactory.CreateServiceRequest(this,
                                    "Installed version inquiry ended up an unauthorized access exception! " +
                                    "Re-login suggested as the token needs to be refreshed!"
                                ));
                            Context.Runtime.UnauthorizedBackendCalls.Clear();
                            await RefreshAuthenticationStatusAsync();
                        }
                    }
                }
            }
        }

        Context.Runtime.InstallationStatus = newStatus;

        if (currentStatus != newStatus && ShouldPublishEvents())
        {
            var @event = Context.EventFactory.CreateInstallationStatusChangedEvent(this, currentStatus, newStatus);
            await Context.Publisher.PublishAsync(@event, @event.Topic);
        }

        return true;
    }

    public async Task<bool> RefreshQuotaStatusAsync(bool deepRefresh = true)
    {
        // Without configuration, quota is treated as AllBackupsAllowed and no event is raised.
        if (Context.Configuration == null)
        {
            Logger.LogDebug("Skipping the quota status check. The configuration data(this.Context.Configuration) is null.");

            Context.Runtime.QuotaStatus = CloudServiceQuotaStatus.AllBackupsAllowed;

            return true;
        };

        // A non-deep call leaves QuotaStatus as it is.
        if (!deepRefresh)
        {
            return true;
        }

        var remainingQuota = Context?.Configuration?.ServiceLicense?.RemainingQuota ?? 0;
        var currentStatus = Context.Runtime.QuotaStatus;
        // BackupsAllowed false or missing gives BackupsBlocked. Otherwise, remaining quota below
        // the notification limit gives QuotaCheckPassed, else AllBackupsAllowed. For example, with
        // a limit of 100 and 40 remaining, the result is QuotaCheckPassed. Missing remaining quota
        // counts as 0.
        var newStatus = Context?.Configuration?.ServiceLicense?.BackupsAllowed != true
            ? CloudServiceQuotaStatus.BackupsBlocked
            : remainingQuota < Context.Configuration.SystemSettings.remaining_quota_limit_for_notification
                ? CloudServiceQuotaStatus.QuotaCheckPassed
                : CloudServiceQuotaStatus.AllBackupsAllowed;

        Context.Runtime.QuotaStatus = newStatus;

        if (currentStatus != newStatus && ShouldPublishEvents())
        {
            var @event = Context.EventFactory.CreateCloudServiceQuotaStatusChangedEvent(this, currentStatus, newStatus);
            await Context.Publisher.PublishAsync(@event, @event.Topic);
        }

        return true;
    }

    public async Task<bool> RefreshResourceStatusAsync()
    {
        if (_driveInfo == null)
        {
            _driveInfo = new DriveInfo(Context.Configuration.GlobalPolicy.WorkspacePath);
        }

        var currentStatus = Context.Runtime.ResourcesStatus;

        // Rebuilt from Unspecified on each call, so the disk flag drops again once enough space is
        // free.
        var newStatus = LocalResourcesStatus.Unspecified;

        if (_driveInfo.AvailableFreeSpace < Context.Configuration.SystemSettings.storage_exceed_limit)
        {
            newStatus |= LocalResourcesStatus.DiskSpaceInsufficient;
        }

        Context.Runtime.ResourcesStatus = newStatus;

        if (currentStatus != newStatus && ShouldPublishEvents())
        {
            var @event = Context.EventFactory.CreateLocalResourcesStatusChangedEvent(this, currentStatus, newStatus);
            await Context.Publisher.PublishAsync(@event, @event.Topic);
        }

        return true;
    }

    public async Task<bool> RefreshSynchronizationStatusAsync()
    {
        // OR-ed with the previous value, so once true it stays true. The upload list is only
        // queried while the upload service is Up, and any item below full progress counts. A
        // deleted or CoBackup installation also sets the flag.
        Context.Runtime.HasActiveFileSynchronization =
            Context.Runtime.HasActiveFileSynchronization ||
            _folderBackupService.HasOngoingSync ||
            (_fileUploadService.Status == ComponentStatus.Up &&
             (await _fileUploadService.GetSynchronizationListAsync()).Data.Any(item => item.Progress < 1)) ||
             Context.Runtime.ActiveInstallation?.InstallationStatus == InstallationStatus.Deleted ||
             Context.Runtime.ActiveInstallation?.InstallationType == InstallationType.CoBackup;

        return true;
    }

    public async Task<bool> SetApplicationStatusAsync(
        ApplicationStatusChangeRequest request)
    {
        // When the configuration manager cannot be resolved, the whole block is skipped and the
        // method returns true without changing status.
        if (_configurationManager != null ||
            Context.Services.ServiceScope.TryResolve(out _configurationManager))
        {
            // A request for the current status is a no-op unless it reports a license or module
            // change.
            if (Context.Runtime.Application.Status == request.NewStatus && !request.LicenseStatusChanged &&
                !request.ModuleStatusChanged)
            {
                return true;
            }


            // While an Enforced status mode is active, requests in Normal mode are declined.
            if (request.NewStatusMode == ApplicationStatusMode.Normal &&
                Context.Runtime.Application.StatusMode == ApplicationStatusMode.Enforced)
            {
                Logger.LogWarning(
                    "Application status change declined! The application is in an enforced status mode: {Status} / {StatusDescription}",
                    Context.Runtime.Application.Status, Context.Runtime.Application.StatusDescription
                );

                return false;
            }

            // During a configuration update status, only a ConfigurationManager requester may
            // change the status.
            if (_configurationManager.ConfigurationUpdateApplicationStatus.Contains(
                    Context.Runtime.Application.Status
                )
                && request.Requester is not ConfigurationManager)
            {
                Logger.LogWarning(
                    "Application status change declined! A configuration update is in progress!"
                );

                return false;
            }

            if (StatusUpdateInProgress)
            {
                Logger.LogWarning(
                    "Application status change declined! Another status change request is already in progress!"
                );

                return false;
            }

            // Local vars to prevent concurrency problems
            var currentStatus = Context.Runtime.Application.Status;
            // Captured before any await, so the transition and the event use the values from the
            // moment of the request.
            var newStatus = request.NewStatus;
            // Set before the first await so that overlapping calls hit the guard above.
            StatusUpdateInProgress = true;
            bool appStatusChangeResult;
            try
            {
            appStatusChangeResult = await Context.Runtime.Application.ChangeStatusAsync(
                request,
                async () =>
                {
                    Logger.LogDebug(newStatus <= ApplicationStatus.Idle
                        ? "{NewStatus}"
                        : "============================== App is in status transition. Target status: {NewStatus} ==============================",
                        newStatus);

                    // When the old and new statuses map to the same action, modules are left alone
                    // and the transition counts as successful.
                    var appStatusResult =
                        Context.Runtime.Application.ApplicationStatusActions[currentStatus] ==
                        Context.Runtime.Application.ApplicationStatusActions[newStatus];

                    if (!appStatusResult)
                    {
                        // Otherwise module activation follows the action of the new status, and
                        // its result decides the transition.
                        appStatusResult =
                            await _moduleManager.SetModuleActivationStatusAsync(
                                Context.Runtime.Application.ApplicationStatusActions[newStatus],
                                $"App status changing to '{newStatus}'"
                            );
                    }

                    return appStatusResult;
                }
            );
            }
            catch
            {
                // Released before rethrowing, so a failed transition does not block later
                // requests.
                StatusUpdateInProgress = false;
                throw;
            }

            // A failed transition is only logged; the method still returns true, as only the
            // declines above return false.
            if (!appStatusChangeResult)
            {
                Logger.LogWarning(
                    "============================== App status change failed. Current status: {Status} ==============================\nReason: {StatusDescription}",
                    Context.Runtime.Application.Status, Context.Runtime.Application.StatusDescription
                );
            }
            else if (Context.Runtime.Application.Status > ApplicationStatus.Idle)
            {
                // The checks below run only after a successful transition to a status above Idle.
                if (Context.Runtime.Application.ApplicationStatusActions[currentStatus] ==
                    Context.Runtime.Application.ApplicationStatusActions[newStatus])
                {
                    Logger.LogDebug("[direct transition between behaviour-like statuses: {CurrentStatus} > {NewStatus}]",
                        currentStatus, newStatus);
                }
                else if (Context.Runtime.Application.ApplicationStatusActions[newStatus] ==
                         ApplicationAction.Activate)
                {
                    // Entering an Activate status from one with a different action starts upload
                    // recovery.
                    await _fileUploadService.StartUploadRecoveryAsync(
                        Context.MessageFactory.CreateServiceRequest(this));
                }

                Logger.LogDebug(
                    "============================== App status changed: {Status} ==============================\nReason: {StatusDescription}\nVersion: {ProductVersion}\nUser: {CurrentAccountUser}",
                    Context.Runtime.Application.Status, Context.Runtime.Application.StatusDescription,
                    Context.Runtime.Configuration.ProductVersion,
                    !string.IsNullOrWhiteSpace(Context.Runtime.CurrentAccountUser)
                        ? Context.Runtime.CurrentAccountUser
                        : "n/a"
                );
            }

            // The event is published only after a successful transition to a different status,
            // when the request allows it and ShouldPublishEvents permits it.
            if (appStatusChangeResult && currentStatus != newStatus && request.PublishStatusChangeEvent &&
                ShouldPublishEvents())
            {
                var @event = Context.EventFactory
                    .CreateChangeEvent<ApplicationStatus, ApplicationStatusChangedEvent, ApplicationTopic>(
                        this, currentStatus, newStatus
                    );
                await Context.Publisher.PublishAsync(@event, @event.Topic);
            }
        }


        // The flag is always released here. It also runs on the early decline paths. If an exception
        // escapes ChangeStatusAsync, the flag is released before it propagates.
        StatusUpdateInProgress = false;

        return true;
    }

    public async Task<HeartBeatSendResponseInfo> SendHeartBeatAsync(bool ghostHeartbeat)
    {
        // Without authentication, nothing is sent and null is returned.
        if (Context.Runtime.AuthenticationStatus == CloudServiceAuthenticationStatus.Unauthenticated)
        {
            return null;
        }

        var heartBeatInfo = await Context.MessageFactory.CreateHeartBeatAsync(
            Context.Runtime.Configuration.ProductVersionShort,
            Context.Runtime.CurrentPlatform
        );
        var response = await _heartBeatApiClient.SendHeartBeatAsync(heartBeatInfo);

        // Ghost heartbeats and null responses leave HeartBeatSendDate and the unauthorized-call
        // records untouched.
        if (!ghostHeartbeat && response is not null)
        {
            Context.Runtime.HeartBeatSendDate = DateTime.Now;
            Context.Runtime.UnauthorizedBackendCalls.Clear();
        }

        // Always overwritten, including with null when the client returns no response.
        Context.Runtime.LastHeartBeatResponse = response;

        return response;
    }
}
